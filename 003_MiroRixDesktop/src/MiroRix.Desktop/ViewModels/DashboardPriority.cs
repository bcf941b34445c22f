/*
 * Plain text record for one dashboard priority entry, with the score kept as preformatted text.
 */
namespace MiroRix.Desktop.ViewModels;

public sealed class DashboardPriority
{
    public string Title { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string Score { get; set; } = string.Empty;
}
