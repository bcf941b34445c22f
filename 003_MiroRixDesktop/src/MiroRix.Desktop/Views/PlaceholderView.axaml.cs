/*
 * Avalonia user control that builds its content from its paired markup.
 */
using Avalonia.Controls;

#pragma warning disable CA1515
namespace MiroRix.Desktop.Views;
public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        // Without this call, the markup's content never loads and the control stays empty.
        InitializeComponent();
    }
}
