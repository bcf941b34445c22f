/*
 * Builds the orders screen in code. InitializeComponent stacks a header, reconnect banners, a body
 * and a footer status line in a four-row grid, and each Build method places its control in its row
 * or column of the parent grid before returning it. All changing content comes from bindings with
 * relative paths, which resolve against the DataContext the view inherits, so the view keeps no
 * state of its own beyond a shared icon font. Localized text goes through SetLoc, which runs the
 * localization extension by hand against a small service provider. Each order card comes from
 * OrderTemplates, with the view passed as the root object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class OrdersView : UserControl
{
    /// <summary>
    /// One static font shared by every summary card glyph, so it is created once rather than per
    /// card.
    /// </summary>
    private static readonly FontFamily IconFont = new FontFamily("Segoe Fluent Icons");

    /// <summary>
    /// Children are added in any order because each builder sets its own row. The footer status
    /// shows only while not busy, and the body's busy status shows only while busy, so
    /// StatusMessage appears in exactly one place at a time.
    /// </summary>
    private void InitializeComponent()
    {
        Classes.Add("module");

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(24, 20, 24, 20)
        };

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildReconnectBanners());
        root.Children.Add(BuildBody());

        var footerStatus = new TextBlock
        {
            Foreground = Brush(0xFF000000),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        Grid.SetRow(footerStatus, 3);
        footerStatus.Bind(TextBlock.TextProperty, new Binding("StatusMessage") { Converter = UiTextConverter.Instance });
        Bind(footerStatus, Visual.IsVisibleProperty, "!IsBusy");
        root.Children.Add(footerStatus);

        Content = root;
    }

    /// <summary>
    /// The "*,Auto" columns let the titles take the leftover width while the sync button keeps its
    /// natural size on the right.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 14)
        };

        var titles = new StackPanel { Spacing = 4 };

        var title = new TextBlock();
        title.Classes.Add("moduleTitle");
        SetLoc(title, TextBlock.TextProperty, "m0e3118a24b9ff7bd");
        titles.Children.Add(title);

        var subtitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush(0xFF000000),
            FontSize = 12
        };
        SetLoc(subtitle, TextBlock.TextProperty, "me42b4d5a60e1b2aa");
        titles.Children.Add(subtitle);

        header.Children.Add(titles);

        // The "!IsBusy" path negates the bound flag, so the button is disabled while a
        // synchronisation or other busy operation runs.
        var syncButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(syncButton, 1);
        syncButton.Classes.Add("primary");
        SetLoc(syncButton, ContentControl.ContentProperty, "m23cdf6afcb767c7c");
        Bind(syncButton, Button.CommandProperty, "SynchronizeCommand");
        Bind(syncButton, InputElement.IsEnabledProperty, "!IsBusy");
        header.Children.Add(syncButton);

        return header;
    }

    /// <summary>
    /// The two banners are independent: each is hidden unless its own boolean path is true, so both
    /// can show at once, stacked 8 apart.
    /// </summary>
    private Control BuildReconnectBanners()
    {
        var banners = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(banners, 1);

        banners.Children.Add(BuildReconnectBanner(0xFFFEFBF8, 0xFFF6AA78, "NeedsReconnect", "m26fad11941064d14"));
        banners.Children.Add(BuildReconnectBanner(0xFFFFF8E8, 0xFFE4B854, "NeedsWriteReconnect", "orders_reconnect_write"));

        return banners;
    }

    /// <summary>
    /// visibilityPath must name a boolean property. The banner's button binds the same
    /// GoToSynchronisationCommand whichever banner it sits in.
    /// </summary>
    private Control BuildReconnectBanner(uint backgroundColor, uint borderColor, string visibilityPath, string messageKey)
    {
        var banner = new Border
        {
            Background = Brush(backgroundColor),
            BorderBrush = Brush(borderColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12)
        };
        Bind(banner, Visual.IsVisibleProperty, visibilityPath);

        var content = new StackPanel { Spacing = 8 };

        var message = new TextBlock
        {
            Foreground = Brush(0xFF000000),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        SetLoc(message, TextBlock.TextProperty, messageKey);
        content.Children.Add(message);

        var reconnectButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        SetLoc(reconnectButton, ContentControl.ContentProperty, "mce02206e1d2e991a");
        Bind(reconnectButton, Button.CommandProperty, "GoToSynchronisationCommand");
        content.Children.Add(reconnectButton);

        banner.Child = content;
        return banner;
    }

    /// <summary>
    /// The main grid has six rows: filters in 0, summary cards in 1, toolbar in 2, messages in 3,
    /// the order list in 4 (the only star row, taking the remaining height) and paging in 5.
    /// BuildSummaryCards and BuildToolbar set rows 1 and 2 themselves.
    /// </summary>
    private Control BuildBody()
    {
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*") };
        Grid.SetRow(body, 2);

        var main = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            RowSpacing = 11,
            Margin = new Thickness(0, 0, 12, 0)
        };

        // All four buttons share one command. Each passes its status string as the parameter, so
        // clicking the second one sends "PREPARE".
        var statusFilters = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetRow(statusFilters, 0);
        statusFilters.Children.Add(BuildStatusFilterButton("ALL", "IsFilterAll", "☷", "orders_status_all", "OrdersTotal"));
        statusFilters.Children.Add(BuildStatusFilterButton("PREPARE", "IsFilterPrepare", "□", "orders_status_prepare", "OrdersToPrepare"));
        statusFilters.Children.Add(BuildStatusFilterButton("SHIPPED", "IsFilterShipped", "✓", "orders_status_shipped", "OrdersShipped"));
        statusFilters.Children.Add(BuildStatusFilterButton("CANCELLED", "IsFilterCancelled", "⊗", "orders_status_cancelled", "OrdersCancelled"));
        main.Children.Add(statusFilters);

        main.Children.Add(BuildSummaryCards());
        main.Children.Add(BuildToolbar());

        var messages = new StackPanel { Spacing = 4 };
        Grid.SetRow(messages, 3);

        // This is the busy half of the status pair. See the footer in InitializeComponent.
        var busyStatus = new TextBlock
        {
            Foreground = Brush(0xFF000000),
            TextWrapping = TextWrapping.Wrap
        };
        busyStatus.Bind(TextBlock.TextProperty, new Binding("StatusMessage") { Converter = UiTextConverter.Instance });
        Bind(busyStatus, Visual.IsVisibleProperty, "IsBusy");
        messages.Children.Add(busyStatus);

        var emptyText = new TextBlock { Foreground = Brush(0xFF000000) };
        SetLoc(emptyText, TextBlock.TextProperty, "mc40607c06ad1e068");
        Bind(emptyText, Visual.IsVisibleProperty, "!HasOrders");
        messages.Children.Add(emptyText);

        main.Children.Add(messages);

        // Horizontal scrolling is disabled, so the items panel is measured against the viewport
        // width instead of an unbounded one.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroller, 4);

        // The ItemsControl makes each OrderRowVm the DataContext of its generated card, so
        // bindings inside the card template resolve against that order.
        var ordersList = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildOrdersItemsPanel()),
            ItemTemplate = new FuncDataTemplate<OrderRowVm>((row, _) => BuildOrderRow(row))
        };
        Bind(ordersList, ItemsControl.ItemsSourceProperty, "VisibleOrders");
        scroller.Content = ordersList;
        main.Children.Add(scroller);

        var paging = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10
        };
        Grid.SetRow(paging, 5);
        // The paging row, with its count label and load-more button, appears only while
        // HasMoreOrders is true.
        Bind(paging, Visual.IsVisibleProperty, "HasMoreOrders");

        var pagingText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush(0xFF52616B),
            FontSize = 11
        };
        Bind(pagingText, TextBlock.TextProperty, "VisibleOrdersLabel");
        paging.Children.Add(pagingText);

        var loadMoreButton = new Button();
        Bind(loadMoreButton, ContentControl.ContentProperty, "LoadMoreOrdersLabel");
        Bind(loadMoreButton, Button.CommandProperty, "LoadMoreOrdersCommand");
        paging.Children.Add(loadMoreButton);

        main.Children.Add(paging);

        body.Children.Add(main);
        return body;
    }

    /// <summary>
    /// activePath drives the "primary" class through BindClass. For example, the "PREPARE" button
    /// is highlighted while IsFilterPrepare is true, and the others stay plain.
    /// </summary>
    private Control BuildStatusFilterButton(string status, string activePath, string glyph, string labelKey, string countPath)
    {
        var button = new Button
        {
            CommandParameter = status,
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 6, 0)
        };
        Bind(button, Button.CommandProperty, "SetStatusFilterCommand");
        button.BindClass("primary", new Binding(activePath), null);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        content.Children.Add(new TextBlock { Text = glyph });

        var label = new TextBlock();
        SetLoc(label, TextBlock.TextProperty, labelKey);
        content.Children.Add(label);

        // The bold count sits after the label, bound to the view model total for this status.
        var count = new TextBlock { FontWeight = FontWeight.Bold };
        Bind(count, TextBlock.TextProperty, countPath);
        content.Children.Add(count);

        button.Content = content;
        return button;
    }

    /// <summary>
    /// The five star columns share the width equally with 9 spacing, and each card is told its
    /// column index. The first three captions are bound labels from the view model, and the last
    /// two reuse the status label keys of the filter buttons.
    /// </summary>
    private Control BuildSummaryCards()
    {
        var cards = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
            ColumnSpacing = 9
        };
        Grid.SetRow(cards, 1);

        cards.Children.Add(BuildSummaryCard(0, 0xFFDDF4E7, "\uE7BF", 0xFF16864B, "OrdersInRange", 22, BoundCaption("OrdersInRangeLabel")));
        cards.Children.Add(BuildSummaryCard(1, 0xFFFFF1D6, "\uE7B8", 0xFFC07800, "ItemsSoldInRange", 22, BoundCaption("ItemsInRangeLabel")));
        cards.Children.Add(BuildSummaryCard(2, 0xFFDDF4E7, "\uE8C7", 0xFF16864B, "RevenueInRangeDisplay", 18, BoundCaption("RevenueInRangeLabel")));
        cards.Children.Add(BuildSummaryCard(3, 0xFFFCE6DB, "\uE823", 0xFFD46A38, "OrdersToPrepare", 22, LocalizedCaption("orders_status_prepare")));
        cards.Children.Add(BuildSummaryCard(4, 0xFFE3EFFF, "\uE7C1", 0xFF246BC2, "OrdersShipped", 22, LocalizedCaption("orders_status_shipped")));

        return cards;
    }

    /// <summary>
    /// valueFontSize lets the revenue card use 18 instead of 22, which leaves room for its longer
    /// formatted text. The caption control is built by the caller, so the card does not care
    /// whether it is bound or localized.
    /// </summary>
    private Control BuildSummaryCard(int column, uint iconBackground, string glyph, uint glyphForeground, string valuePath, double valueFontSize, TextBlock caption)
    {
        var card = new Border
        {
            Padding = new Thickness(11),
            MinHeight = 82
        };
        Grid.SetColumn(card, column);
        card.Classes.Add("moduleCard");

        var content = new StackPanel { Spacing = 5 };

        var valueRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };

        // A 34 by 34 border with corner radius 17 (half the size) draws the glyph inside a circle.
        var icon = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = Brush(iconBackground),
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 18,
                Foreground = Brush(glyphForeground),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        valueRow.Children.Add(icon);

        var value = new TextBlock
        {
            FontSize = valueFontSize,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Bind(value, TextBlock.TextProperty, valuePath);
        valueRow.Children.Add(value);

        content.Children.Add(valueRow);
        content.Children.Add(caption);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// Unlike LocalizedCaption, this sets wrapping and an explicit foreground, because its text
    /// comes from a view model property.
    /// </summary>
    private static TextBlock BoundCaption(string path)
    {
        var caption = new TextBlock
        {
            FontSize = 10,
            Foreground = Brush(0xFF000000),
            TextWrapping = TextWrapping.Wrap
        };
        Bind(caption, TextBlock.TextProperty, path);
        return caption;
    }

    /// <summary>
    /// Only the font size is set here, so the colour and wrapping come from inherited styles.
    /// </summary>
    private static TextBlock LocalizedCaption(string key)
    {
        var caption = new TextBlock { FontSize = 10 };
        SetLoc(caption, TextBlock.TextProperty, key);
        return caption;
    }

    /// <summary>
    /// A WrapPanel lets the controls flow onto a second line when the window is too narrow for the
    /// combos, search box and selection controls.
    /// </summary>
    private Control BuildToolbar()
    {
        var toolbar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(toolbar, 2);

        toolbar.Children.Add(BuildFilterCombo(190, "orders_sort_filter", "SortOptions", "SelectedSort", new Thickness(0, 0, 8, 0)));
        toolbar.Children.Add(BuildFilterCombo(190, "orders_date_filter", "DateRanges", "SelectedDateRange", new Thickness(0, 0, 8, 0)));

        var search = new TextBox
        {
            Width = 280,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Bind(search, TextBox.TextProperty, "SearchText");
        SetLoc(search, TextBox.PlaceholderTextProperty, "orders_search");
        toolbar.Children.Add(search);

        var selectAll = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // The checkbox binds to IsAllOrdersSelected, so selecting all visible orders is handled by
        // that property's setter and getter rather than here.
        Bind(selectAll, ToggleButton.IsCheckedProperty, "IsAllOrdersSelected");
        toolbar.Children.Add(selectAll);

        var selectAllLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        SetLoc(selectAllLabel, TextBlock.TextProperty, "orders_select_visible");
        toolbar.Children.Add(selectAllLabel);

        var selectedCount = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold
        };
        Bind(selectedCount, TextBlock.TextProperty, "SelectedOrdersCount");
        toolbar.Children.Add(selectedCount);

        // The bulk action combo reuses the filter combo builder but has a left margin, and it is
        // disabled while busy like the sync button.
        var bulkActions = BuildFilterCombo(170, "orders_action_sync", "BulkActions", "SelectedBulkAction", new Thickness(8, 0, 0, 0));
        Bind(bulkActions, InputElement.IsEnabledProperty, "!IsBusy");
        toolbar.Children.Add(bulkActions);

        return toolbar;
    }

    /// <summary>
    /// Only SelectedItem is bound two-way, so a user's choice writes back to the view model.
    /// ItemsSource uses the default mode.
    /// </summary>
    private static ComboBox BuildFilterCombo(double width, string placeholderKey, string itemsPath, string selectedPath, Thickness margin)
    {
        var combo = new ComboBox
        {
            Width = width,
            Margin = margin
        };
        SetLoc(combo, ComboBox.PlaceholderTextProperty, placeholderKey);
        Bind(combo, ItemsControl.ItemsSourceProperty, itemsPath);
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        return combo;
    }

    /// <summary>
    /// The item panel comes from WrapItemsPanel.Build, the same way every time the template runs.
    /// </summary>
    private static Panel? BuildOrdersItemsPanel() => WrapItemsPanel.Build();

    // The card template builds against the view as its root object (its buttons open the details and shipment dialogs).
    private Control BuildOrderRow(OrderRowVm row) => (Control)OrderTemplates.OrderCard(new CardTemplateContext(this));

    /// <summary>
    /// Each call makes a new immutable brush from a packed ARGB value.
    /// </summary>
    private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// A thin helper that binds with a default Binding. Paths keep Avalonia syntax, so a leading
    /// "!" negates a boolean.
    /// </summary>
    private static void Bind(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        target.Bind(property, new Binding(path));
    }

    /// <summary>
    /// ProvideValue may return either a binding or a plain value. A binding must be attached with
    /// Bind so it keeps updating, while a plain value is set once. Passing a binding to SetValue
    /// would try to store the binding object itself as the property value.
    /// </summary>
    private static void SetLoc(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocExtension(key).ProvideValue(new LocTarget(target, property));
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// Stands in for the XAML loader's context so the extension can see which object and property
    /// it is filling.
    /// </summary>
    private sealed class LocTarget : IServiceProvider, IProvideValueTarget
    {
        public LocTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        /// <summary>
        /// Returns itself for any requested type it implements (IServiceProvider,
        /// IProvideValueTarget or a base type), and null for anything else.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    /// <summary>
    /// Gives the card template the view as both its root and intermediate root object, with the
    /// same self-returning GetService as LocTarget.
    /// </summary>
    private sealed class CardTemplateContext(OrdersView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;

        public object IntermediateRootObject => view;

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
