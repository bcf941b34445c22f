/*
 * License entity whose defaults describe a trial plan for one shop, with all four feature flags
 * off and no expiry date set.
 */
namespace MiroRix.Domain.Entities;

public class License : BaseEntity
{
    public string LicenseKey { get; set; } = string.Empty;
    public string Plan { get; set; } = "trial";
    public int MaxShops { get; set; } = 1;
    public bool AiEnabled { get; set; }
    public bool BulkEditingEnabled { get; set; }
    public bool CompetitorTrackingEnabled { get; set; }
    public bool AdvancedFinanceEnabled { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}
