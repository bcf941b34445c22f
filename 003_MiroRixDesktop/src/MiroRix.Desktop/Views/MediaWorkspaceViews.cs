/*
 * Defines the shared media list UI. PhotosView and VideosView each host a new MediaWorkspaceView,
 * which calls InitializeComponent and exposes two static templates built in code.
 * LocalizedTextTemplate shows any item as converted text. MediaItemTemplate lays out one media row
 * with a checkbox, a thumbnail and three text lines bound to the item. The templates are created
 * once and shared, but each build call makes fresh controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AsyncImageLoader;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Views;

public sealed class PhotosView : UserControl
{
    /// <summary>
    /// Each construction creates a separate workspace instance, so the two views never share one
    /// control.
    /// </summary>
    public PhotosView() => Content = new MediaWorkspaceView();
}

public sealed class VideosView : UserControl
{
    public VideosView() => Content = new MediaWorkspaceView();
}

public partial class MediaWorkspaceView : UserControl
{
    public MediaWorkspaceView() => InitializeComponent();

    /// <summary>
    /// A Binding with no path binds to the whole item, which UiTextConverter turns into text.
    /// </summary>
    public static IDataTemplate LocalizedTextTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = UiTextConverter.Instance }
        });

    public static IDataTemplate MediaItemTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        // The 46 px column fits the 42 px thumbnail plus a small gap, and the star column gives
        // the text all the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,46,*")
        };

        grid.Children.Add(new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("IsChecked") { Mode = BindingMode.TwoWay },
            MinWidth = 20,
            MinHeight = 24,
            VerticalAlignment = VerticalAlignment.Center
        });

        var thumbnail = new Image
        {
            [!ImageLoader.SourceProperty] = new Binding("OriginalPreview"),
            Stretch = Stretch.UniformToFill
        };

        // UniformToFill can overflow the 42x42 box, so ClipToBounds crops it to the rounded
        // border.
        grid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 1,
            Background = new ImmutableSolidColorBrush(0xFFFBF3EC),
            CornerRadius = new CornerRadius(6),
            Height = 42,
            Width = 42,
            ClipToBounds = true,
            Child = thumbnail
        });

        var details = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Margin = new Thickness(8, 0, 0, 0),
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };

        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });

        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new MultiBinding { StringFormat = "{0} · {1}", Bindings = { new Binding("Source.DimensionsDisplay"), new Binding("Source.SizeDisplay") } },
            Classes = { "muted" },
            FontSize = 10
        });

        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Status") { Converter = UiTextConverter.Instance },
            Foreground = new ImmutableSolidColorBrush(0xFF000000),
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });

        grid.Children.Add(details);
        return grid;
    });
}
