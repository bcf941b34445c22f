/*
 * One suggestion of an SEO audit, with its category, message and severity stored as strings.
 */
namespace MiroRix.Domain.Entities;

public class SeoSuggestion : BaseEntity
{
    public int SeoAuditId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
}
