/*
 * Builds, in code, a rounded card for one suggestion item and returns its root border. A title
 * line sits above a two-column grid: a severity glyph on the left and the wrapping message on the
 * right. The title, message and glyph visibility are bound to the DataContext the card inherits
 * where it is placed, through the Title, Message, IsError, IsWarning and IsInfo paths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Desktop.Localization;
using Controls = Avalonia.Controls.Controls;

namespace MiroRix.Desktop.Views;

public partial class ListingEditorView : UserControl
{
    private partial class EditorTemplates
    {
        public static object? SuggestionCard(global::System.IServiceProvider _)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(10, 10, 10, 10),
                Padding = new Thickness(12, 12, 12, 12),
                Margin = new Thickness(0, 4, 0, 4)
            };
            // Both brushes are resource observables, so they are looked up from the border's place
            // in the tree and follow any change to those resources.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceWhiteBrush"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderLightBrush"));

            var stackPanel = new StackPanel { Spacing = 6 };
            border.Child = stackPanel;

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.Black,
                FontSize = 11
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title") { Converter = UiTextConverter.Instance });
            stackPanel.Children.Add(titleText);

            // The Auto column fits the glyph, and the star column gives the message the remaining
            // width so it can wrap.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            stackPanel.Children.Add(grid);

            // Each mark goes into column 0 and shows only while its bound flag is true. All three
            // share that cell, so two true flags draw overlapping glyphs.
            TextBlock CreateMark(string glyph, string visibilityPath)
            {
                var mark = new TextBlock
                {
                    Text = glyph,
                    Foreground = Brushes.Black,
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(mark, 0);
                mark.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
                return mark;
            }

            grid.Children.Add(CreateMark("✕", "IsError"));
            grid.Children.Add(CreateMark("⚠", "IsWarning"));
            grid.Children.Add(CreateMark("ⓘ", "IsInfo"));

            var messageText = new TextBlock
            {
                FontSize = 12,
                Foreground = Brushes.Black,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(messageText, 1);
            // The message is placed in column 1.
            messageText.Bind(TextBlock.TextProperty, new Binding("Message") { Converter = UiTextConverter.Instance });
            grid.Children.Add(messageText);

            // No binding here sets a Source, so all of them resolve against the DataContext the
            // card inherits.
            return border;
        }
    }
}
