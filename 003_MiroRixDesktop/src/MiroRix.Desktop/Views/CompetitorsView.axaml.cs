/*
 * A user control whose constructor only calls InitializeComponent(true).
 */
namespace MiroRix.Desktop.Views;

public partial class CompetitorsView : global::Avalonia.Controls.UserControl
{
    public CompetitorsView() => InitializeComponent(true);
}
