/*
 * Avalonia user control code-behind; its constructor loads the control's markup-defined layout.
 */
using Avalonia.Controls;

namespace MiroRix.Desktop.Views;

public partial class TemplatesView : UserControl
{
    public TemplatesView(){
        // Without this call, the markup's child controls are never created.
        InitializeComponent();
    }
}
