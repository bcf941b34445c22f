/*
 * Code-behind for a user control whose constructor loads its markup; it also holds one shared
 * template that shows an item's Description as wrapped text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace MiroRix.Desktop.Views;

public partial class PriceCalculatorView : UserControl
{
    private static readonly FuncDataTemplate<object> WrappedTextTemplate = new((_, _) =>
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12d
        };
        // The path resolves against each item's data context.
        text.Bind(TextBlock.TextProperty, new Binding("Description"));
        return text;
    });

    public PriceCalculatorView()
    {
        InitializeComponent();
    }
}
