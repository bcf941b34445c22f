/*
 * Plain text record for one dashboard activity entry, with the date kept as preformatted text.
 */
namespace MiroRix.Desktop.ViewModels;

public sealed class DashboardActivity
{
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
}
