/*
 * Builds two item templates in code, one for checklist rows and one for indicator cards, for
 * showing score details in the listings view. Each method creates a new control tree per call. Its
 * bindings resolve against whatever DataContext the hosting items control gives the returned root.
 * Label and Help text go through UiTextConverter.Instance before display, while Value is bound as
 * supplied. Brushes looked up by resource key follow the resource tree, and the remaining colours
 * are fixed in the code.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Views
{
    public partial class ListingsView : UserControl
    {
        private partial class ListingTemplates
        {
            /// <summary>
            /// Returns a new grid for each item, so no controls are shared between rows. Column 0
            /// holds the status marker, column 1 the label and column 2 the info glyph.
            /// </summary>
            public static object? ChecklistItem(IServiceProvider sp)
            {
                // Auto, Star, Auto: the label takes whatever width the two side columns leave and
                // wraps inside it.
                var topLevelGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Margin = new Thickness(0d, 2d, 0d, 2d)
                };

                // MaxWidth of 360 makes long help text wrap inside the tooltip instead of
                // producing one wide line.
                var tipText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 360d,
                    Foreground = new ImmutableSolidColorBrush(0xFF000000)
                };
                tipText.Bind(TextBlock.TextProperty, new Binding("Help") { Converter = UiTextConverter.Instance });
                // The tooltip is attached to the whole row, so hovering the marker, label or glyph
                // shows the same Help text.
                ToolTip.SetTip(topLevelGrid, tipText);

                var passedBorder = new Border
                {
                    Width = 18d,
                    Height = 18d,
                    CornerRadius = new CornerRadius(9d),
                    Margin = new Thickness(0d, 0d, 8d, 0d),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(passedBorder, 0);
                // GetResourceObservable resolves the key from the border's place in the logical
                // tree, so the brush follows changes to that resource rather than being copied
                // once.
                passedBorder.Bind(Border.BackgroundProperty, passedBorder.GetResourceObservable("ChecklistPassedBrush"));
                // All three markers sit in column 0 on top of each other. The Passed, IsFailed and
                // IsUnknown flags decide which are drawn, and if none is true the Auto column
                // shrinks to zero width.
                passedBorder.Bind(Visual.IsVisibleProperty, new Binding("Passed"));
                // Stretch.Uniform scales the path data, whose points span 2 to 11 by 2 to 9, into
                // the 11 by 9 box centred in the marker.
                passedBorder.Child = new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("M 2,6 L 5,9 L 11,2"),
                    Stroke = Brushes.White,
                    StrokeThickness = 2d,
                    Width = 11d,
                    Height = 9d,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                topLevelGrid.Children.Add(passedBorder);

                // Uses the same 18 by 18 size and right margin of 8 as the other markers, so the
                // label starts at the same offset whichever marker is visible.
                var failedEllipse = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 18d,
                    Height = 18d,
                    Stroke = new ImmutableSolidColorBrush(0xFFF6A36C),
                    StrokeThickness = 1.5d,
                    Margin = new Thickness(0d, 0d, 8d, 0d),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(failedEllipse, 0);
                failedEllipse.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
                topLevelGrid.Children.Add(failedEllipse);

                // The background is set directly here, unlike the passed marker's brush, which
                // comes from a resource.
                var unknownBorder = new Border
                {
                    Width = 18d,
                    Height = 18d,
                    CornerRadius = new CornerRadius(9d),
                    Background = new ImmutableSolidColorBrush(0xFFEEE5DE),
                    Margin = new Thickness(0d, 0d, 8d, 0d),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(unknownBorder, 0);
                unknownBorder.Bind(Visual.IsVisibleProperty, new Binding("IsUnknown"));
                unknownBorder.Child = new TextBlock
                {
                    Text = "?",
                    Foreground = new ImmutableSolidColorBrush(0xFF000000),
                    FontSize = 11d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                topLevelGrid.Children.Add(unknownBorder);

                var labelText = new TextBlock
                {
                    FontSize = 12d,
                    Foreground = new ImmutableSolidColorBrush(0xFF000000),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(labelText, 1);
                // The Label binding goes through UiTextConverter, the same as the tooltip's Help
                // binding.
                labelText.Bind(TextBlock.TextProperty, new Binding("Label") { Converter = UiTextConverter.Instance });
                topLevelGrid.Children.Add(labelText);

                // The glyph has no binding, so it appears on every row even when Help yields empty
                // text.
                var infoText = new TextBlock
                {
                    Text = "ⓘ",
                    Margin = new Thickness(8d, 0d, 0d, 0d),
                    Foreground = new ImmutableSolidColorBrush(0xFF000000)
                };
                Grid.SetColumn(infoText, 2);
                topLevelGrid.Children.Add(infoText);

                return topLevelGrid;
            }

            /// <summary>
            /// Builds a padded, rounded card in which a caption sits above a bold value. The 6-unit
            /// bottom margin spaces consecutive cards apart.
            /// </summary>
            public static object? IndicatorItem(IServiceProvider sp)
            {
                var indicatorBorder = new Border
                {
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(8d),
                    Padding = new Thickness(10d),
                    Margin = new Thickness(0d, 0d, 0d, 6d)
                };
                // Background and border brushes come from resources, so they follow the resource
                // tree like the checklist marker's brush.
                indicatorBorder.Bind(Border.BackgroundProperty, indicatorBorder.GetResourceObservable("PageBackgroundBrush"));
                indicatorBorder.Bind(Border.BorderBrushProperty, indicatorBorder.GetResourceObservable("BorderLightBrush"));

                var tipText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 360d,
                    Foreground = new ImmutableSolidColorBrush(0xFF000000)
                };
                tipText.Bind(TextBlock.TextProperty, new Binding("Help") { Converter = UiTextConverter.Instance });
                // The tooltip is attached to the card border, so hovering anywhere in the padding
                // shows it too.
                ToolTip.SetTip(indicatorBorder, tipText);

                var stackPanel = new StackPanel
                {
                    Spacing = 3d
                };
                indicatorBorder.Child = stackPanel;

                var captionText = new TextBlock
                {
                    Foreground = new ImmutableSolidColorBrush(0xFF000000),
                    FontSize = 11d,
                    TextWrapping = TextWrapping.Wrap
                };
                captionText.Bind(TextBlock.TextProperty, new Binding("Label") { Converter = UiTextConverter.Instance });
                stackPanel.Children.Add(captionText);

                var valueText = new TextBlock
                {
                    Foreground = new ImmutableSolidColorBrush(0xFF000000),
                    FontWeight = FontWeight.Bold,
                    FontSize = 12d,
                    TextWrapping = TextWrapping.Wrap
                };
                // Unlike Label and Help, Value bypasses UiTextConverter, so it is shown as the
                // bound object's text form without translation.
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                stackPanel.Children.Add(valueText);

                return indicatorBorder;
            }
        }
    }
}
