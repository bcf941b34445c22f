
/*
 * Avalonia user control code-behind whose constructor builds its XAML-defined layout.
 */
namespace MiroRix.Desktop.Views;

public partial class ShopConnectionView : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Passing true makes the generated initializer load the markup.
    /// </summary>
    public ShopConnectionView() => InitializeComponent(true);
}
