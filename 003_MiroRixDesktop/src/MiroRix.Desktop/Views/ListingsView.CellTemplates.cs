/*
 * Builds the data templates, in code, that render header and cell content for a listings view:
 * localized header text, select-all and per-row checkboxes, a rounded thumbnail and a tag badge.
 * Header templates turn the bound item into text through a converter. Row templates bind to
 * properties of each item. Badges and the select-all box get localized tooltips through
 * SetLocalizedTip.
 */
using AsyncImageLoader;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using MiroRix.Desktop.Converters;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Views;

public partial class ListingsView : UserControl
{
    private IDataTemplate CreateUiTextHeaderTemplate() =>
        CreateHeaderTemplate(UiTextConverter.Instance);

    private IDataTemplate CreateSectionHeaderTemplate() =>
        CreateHeaderTemplate(SectionLabelConverter.Instance);

    private static IDataTemplate CreateHeaderTemplate(IValueConverter converter) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            // A Binding with no path binds to the template's data item itself, so the converter
            // receives the header object and returns its display text.
            text.Bind(TextBlock.TextProperty, new Binding { Converter = converter });
            return text;
        });

    private IDataTemplate CreateScoreFilterHeaderTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock { FontSize = 12 };
            text.Bind(TextBlock.TextProperty, new Binding { Converter = ScoreFilterLabelConverter.Instance });
            return text;
        });

    private IDataTemplate CreateSelectAllHeaderTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // Three-state lets a null AllPageChecked show as indeterminate.
            var checkBox = new CheckBox { IsThreeState = true };
            // The relative source climbs to the enclosing UserControl so the binding reads its
            // view model rather than the header's data item. TwoWay writes clicks back to
            // AllPageChecked.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("DataContext.AllPageChecked")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                Mode = BindingMode.TwoWay
            });
            SetLocalizedTip(checkBox, "m8c58c8caad13757d");
            return checkBox;
        });

    private IDataTemplate CreateRowSelectionTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var checkBox = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Two-way, so toggling the box updates the row item's IsChecked.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            return checkBox;
        });

    private IDataTemplate CreateThumbnailTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var image = new Image { Stretch = Stretch.UniformToFill };
            // The image is set through the AsyncImageLoader attached property, which loads from
            // the URL.
            image.Bind(ImageLoader.SourceProperty, new Binding("ImageUrl"));

            // UniformToFill can overflow the 40×40 box, so ClipToBounds together with the corner
            // radius crops it to a rounded square.
            return new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Margin = new Thickness(6),
                Background = this.FindResource("PageBackgroundBrush") as IBrush,
                Child = image
            };
        });

    private IDataTemplate CreateTagTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                Foreground = Brushes.Black,
                FontWeight = FontWeight.Bold,
                FontSize = 10.5
            };
            text.Bind(TextBlock.TextProperty, new Binding { Converter = UiTextConverter.Instance });

            var border = new Border
            {
                Background = this.FindResource("TagBackgroundBrush") as IBrush,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = text
            };
            SetLocalizedTip(border, "ma642f4e493847735");
            return border;
        });

    private static void SetLocalizedTip(Control control, string key)
    {
        // A null service provider is passed. If the result is a binding, it is attached so the
        // tooltip follows it. Any other value is set once as a fixed tip.
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
        {
            control.Bind(ToolTip.TipProperty, binding);
        }
        else
        {
            ToolTip.SetTip(control, value);
        }
    }
}
