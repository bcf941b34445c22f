/*
 * Avalonia user control that shows its markup-defined content when constructed.
 */
using Avalonia.Controls;

namespace MiroRix.Desktop.Views;

public partial class ShopPlannerView : UserControl
{
    public ShopPlannerView()
    {
        // Without this call the control has no content.
        InitializeComponent();
    }
}
