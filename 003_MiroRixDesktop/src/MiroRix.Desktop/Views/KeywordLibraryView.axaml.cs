/*
 * Avalonia user control whose constructor loads the layout declared in its paired markup.
 */
using Avalonia.Controls;

namespace MiroRix.Desktop.Views;

public partial class KeywordLibraryView : UserControl
{
    public KeywordLibraryView()
    {
        // Without this call the control would render empty.
        InitializeComponent();
    }
}
