/*
 * Gives OrdersView one shared items-panel template that lays items out in a right-aligned wrapping
 * panel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class OrdersView : UserControl
{
    /// <summary>
    /// Each build runs the lambda, so every items control gets its own new WrapPanel.
    /// </summary>
    private static readonly ITemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel
    {
        HorizontalAlignment = HorizontalAlignment.Right
    });
}
