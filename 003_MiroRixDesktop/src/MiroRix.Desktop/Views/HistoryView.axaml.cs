/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace MiroRix.Desktop.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        // Without this call, none of the markup-defined children are created.
        InitializeComponent();
    }
}
