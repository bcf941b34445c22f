/*
 * Builds the dashboard's list rows in code rather than markup: two shared data templates create a
 * priority row and an activity row, and the constructor attaches them to the named lists once the
 * markup has loaded. Each row binds to properties of its own item: Title, Reason and Score for
 * priorities, and Title, Detail and Date for activities. A priority row is a button whose command
 * comes from the view's DataContext, with the row's item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using System;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Static and shared by every DashboardView. The factory ignores its data argument; the list
    /// sets each built control's DataContext to its item, so the relative bindings inside resolve
    /// against that item.
    /// </summary>
    internal static readonly IDataTemplate PriorityItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildPriorityItem());

    internal static readonly IDataTemplate ActivityItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildActivityItem());

    public DashboardView()
    {
        // Must run first because PriorityList and ActivityList are created by the loaded markup;
        // assigning ItemTemplate before this would dereference null.
        InitializeComponent();
        PriorityList.ItemTemplate = PriorityItemTemplate;
        ActivityList.ItemTemplate = ActivityItemTemplate;
    }

    private static Control BuildPriorityItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(0, 10, 0, 10),
            BorderBrush = new ImmutableSolidColorBrush(0xFFF8EFE8u),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // FindAncestor with AncestorType UserControl climbs to the nearest UserControl, normally
        // this view, so the command is read from the view model rather than from the row's item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenPriorityCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty-path binding passes the row's item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // ProvideValue is called with a null service provider. If the result is a BindingBase it
        // is bound so the tip can update; any other value is set once as a fixed tip.
        var tip = new LocExtension("m38552e17ee41a9d8").ProvideValue(null!);
        if (tip is BindingBase tipBinding)
        {
            button.Bind(ToolTip.TipProperty, tipBinding);
        }
        else
        {
            ToolTip.SetTip(button, tip);
        }

        // The star column gives the texts all remaining width, and the Auto column sizes to the
        // score badge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        button.Content = grid;

        var texts = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 0)
        };
        grid.Children.Add(texts);

        // MaxLines 1 with CharacterEllipsis keeps a long title on one line and cuts it with an
        // ellipsis.
        var name = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(name);

        var summary = new TextBlock
        {
            FontSize = 10
        };
        summary.Classes.Add("muted");
        // Reason passes through UiTextConverter before display instead of being shown raw.
        summary.Bind(TextBlock.TextProperty, new Binding("Reason")
        {
            Converter = UiTextConverter.Instance
        });
        texts.Children.Add(summary);

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFDF4ECu),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 5, 9, 5),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Places the badge in the Auto column so it sits at the right edge.
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);

        var score = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF000000u),
            FontSize = 11,
            FontWeight = FontWeight.Bold
        };
        score.Bind(TextBlock.TextProperty, new Binding("Score"));
        badge.Child = score;

        return button;
    }

    private static Control BuildActivityItem()
    {
        // The fixed 12-unit first column holds the dot, and the text takes the rest of the width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("12,*"),
            Margin = new Thickness(0, 8, 0, 8)
        };

        var dot = new Ellipse
        {
            Fill = new ImmutableSolidColorBrush(0xFFF4985Au),
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0)
        };
        grid.Children.Add(dot);

        var texts = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var message = new TextBlock
        {
            FontSize = 11
        };
        message.Classes.Add("muted");
        // Detail goes through the same UiTextConverter as a priority row's Reason.
        message.Bind(TextBlock.TextProperty, new Binding("Detail")
        {
            Converter = UiTextConverter.Instance
        });
        texts.Children.Add(message);

        var time = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF000000u),
            FontSize = 10
        };
        // Date has no converter or format string, so it shows the value's default text form.
        time.Bind(TextBlock.TextProperty, new Binding("Date"));
        texts.Children.Add(time);

        return grid;
    }
}
