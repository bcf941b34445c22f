/*
 * Code-behind for an Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace MiroRix.Desktop.Views;

public partial class VariantTrackingView : UserControl
{
    public VariantTrackingView()
    {
        // Builds the control's content from the XAML, so it must run in the constructor.
        InitializeComponent();
    }
}
