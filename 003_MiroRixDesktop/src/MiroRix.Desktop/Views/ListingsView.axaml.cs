/*
 * Builds the listings page's templates in code and steers arrow keys in its horizontal card
 * carousel. The constructor loads the markup, attaches a tunnel-phase key handler to the carousel,
 * then calls AssignTemplates. AssignTemplates fills the grid headers and cells, the carousel panel
 * and cards, and the item templates of the checklist, indicator, tag and filter lists. Each card
 * is assembled by BuildListingCard from helpers for status dots and score badges. Plain bindings
 * read the listing item, while ViewModelBinding reaches the page view model through the enclosing
 * UserControl.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using AsyncImageLoader;
using Serilog;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class ListingsView : UserControl
{
    public ListingsView()
    {
        InitializeComponent();
        // Tunnel routing runs this handler before the carousel's children see the key, so arrow
        // presses can be claimed before the panel inside reacts to them.
        ColumnsCarousel.AddHandler(KeyDownEvent, OnColumnsCarouselKeyDown, RoutingStrategies.Tunnel);
        // Runs after InitializeComponent because it writes to named controls and grid columns that
        // only exist once the markup is loaded.
        AssignTemplates();
    }

    /// <summary>
    /// Modèles de la page : en-têtes et cellules de la grille, cartes du carrousel,
    /// checklists, indicateurs, tags et libellés des filtres.
    /// </summary>
    private void AssignTemplates()
    {
        // One root service provider is created here and shared by every template built below.
        var serviceProvider = XamlIlRuntimeHelpers.CreateRootServiceProviderV2();
        // Wraps a ListingTemplates factory as a data template that ignores the item and name
        // scope. The item reaches the built control through its inherited DataContext instead.
        IDataTemplate TemplateFrom(Func<IServiceProvider, object?> build) => new FuncDataTemplate<object>((_, _) => (Control)build(serviceProvider)!);

        // Every column first gets the localized-text header. The next line then replaces column
        // 0's header, so this order must be kept.
        foreach (var column in ListingsGrid.Columns)
            column.HeaderTemplate = CreateUiTextHeaderTemplate();
        ListingsGrid.Columns[0].HeaderTemplate = CreateSelectAllHeaderTemplate();
        // These six cell templates are paired by position with the grid's template columns in
        // declaration order: selection, thumbnail, stock, SEO score, quality score, actions. There
        // must be at least six template columns, or indexing templateColumns throws.
        IDataTemplate[] cells = [CreateRowSelectionTemplate(), CreateThumbnailTemplate(), TemplateFrom(ListingTemplates.StockBadges),
            TemplateFrom(ListingTemplates.SeoScoreBadges), TemplateFrom(ListingTemplates.QualityScoreBadges), TemplateFrom(ListingTemplates.CardActions)];
        var templateColumns = ListingsGrid.Columns.OfType<DataGridTemplateColumn>().ToList();
        for (var i = 0; i < cells.Length; i++)
            templateColumns[i].CellTemplate = cells[i];

        // The carousel's item panel comes from ListingTemplates.CardsPanel, while each item is a
        // card built by BuildListingCard.
        ColumnsCarousel.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ListingTemplates.CardsPanel(serviceProvider));
        ColumnsCarousel.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildListingCard());
        // The SEO and quality lists share one template instance per kind, since chained assignment
        // stores the same object in both.
        SeoChecklistList.ItemTemplate = QualityChecklistList.ItemTemplate = TemplateFrom(ListingTemplates.ChecklistItem);
        SeoIndicatorList.ItemTemplate = QualityIndicatorList.ItemTemplate = TemplateFrom(ListingTemplates.IndicatorItem);
        TagList.ItemTemplate = CreateTagTemplate();
        // The four filter boxes share one header template instance.
        StatusBox.ItemTemplate = StockBox.ItemTemplate = SortBox.ItemTemplate = PeriodBox.ItemTemplate = CreateUiTextHeaderTemplate();
        SectionBox.ItemTemplate = CreateSectionHeaderTemplate();
        ScoreBox.ItemTemplate = CreateScoreFilterHeaderTemplate();
    }

    /// <summary>
    /// Carrousel horizontal → seulement ←/→. Sans cette branche, le WrapPanel intercepte
    /// toutes les touches (dont ↓) et les cartes sont zoomées malgré <see cref="UserControl.IsKeyboardFocusWithinProperty"/>.
    /// </summary>
    private void OnColumnsCarouselKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Left and Right are claimed; every other key is left for the carousel's normal
        // handling.
        if (e.Key is not (Key.Left or Key.Right))
            return;

        // While PresentationHotkeys reports the capture hotkey as held, arrows are left unhandled.
        if (PresentationHotkeys.IsCaptureHotkeyHeld())
            return;

        // Right moves to the next page when one exists and the command allows it, instead of
        // scrolling. Left never changes page.
        if (e.Key == Key.Right && DataContext is ListingsViewModel vm && vm.CurrentPage < vm.TotalPages && vm.NextPageCommand.CanExecute(null))
        {
            vm.NextPageCommand.Execute(null);
            e.Handled = true;
            return;
        }

        var sv = ColumnsScrollViewer;
        if (sv is null)
            return;

        // Scrolls by a fixed 300 pixels per press.
        var delta = e.Key == Key.Left ? -300 : 300;
        // The clamp keeps the offset inside the scrollable range. For example, offset 100 with
        // Left gives -200, which is clamped to 0.
        var nextX = Math.Clamp(sv.Offset.X + delta, 0, sv.Extent.Width - sv.Viewport.Width);
        sv.Offset = new Vector(nextX, sv.Offset.Y);
        e.Handled = true;
    }

    /// <summary>
    /// Carte d'une annonce : vignette avec pastilles d'état, titre, badges de score,
    /// actions et statistiques Etsy.
    /// </summary>
    private Control BuildListingCard()
    {
        var card = new Border
        {
            Background = ResourceBrush("SurfaceWhiteBrush"),
            BorderBrush = ResourceBrush("BorderLightBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            ClipToBounds = true,
        };
        // The tooltip shows the full title, which the title text below may trim to two lines.
        card.Bind(ToolTip.TipProperty, new Binding("Title"));

        // The first row holds a fixed 158-pixel thumbnail area; the details take the rest of the
        // height.
        var layout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(new GridLength(158, GridUnitType.Pixel)),
                new RowDefinition(new GridLength(1, GridUnitType.Star)),
            },
        };
        card.Child = layout;

        var thumbnail = new Grid();
        // This placeholder glyph sits under the image and shows while no image is drawn.
        thumbnail.Children.Add(new TextBlock
        {
            Text = "▧",
            FontSize = 30,
            Foreground = ResourceBrush("TextMutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var image = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // AsyncImageLoader loads the image from the item's ImageUrl.
        image.Bind(ImageLoader.SourceProperty, new Binding("ImageUrl"));
        thumbnail.Children.Add(image);

        // All four dots share the same top-right spot. Their visibility bindings decide which ones
        // appear; "!IsActiveState" binds to the negation of IsActiveState.
        thumbnail.Children.Add(CreateStatusDot("SuccessBrush", "IsActiveState", "StateLabel"));
        thumbnail.Children.Add(CreateStatusDot("WarningBrush", "!IsActiveState", "StateLabel"));
        thumbnail.Children.Add(CreateStatusDot("SuccessBrush", "IsSyncedActive", "StateLabel"));
        thumbnail.Children.Add(CreateStatusDot("DangerBrush", "IsSyncedOther", "StateLabel"));

        layout.Children.Add(new Border
        {
            Background = ResourceBrush("PageBackgroundBrush"),
            ClipToBounds = true,
            Child = thumbnail,
        });

        var details = new StackPanel
        {
            Margin = new Thickness(9, 7, 9, 7),
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Grid.SetRow(details, 1);
        layout.Children.Add(details);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.Black,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        var badges = new WrapPanel
        {
            ItemSpacing = 4,
            LineSpacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Three badges per score share one text binding. Only the visibility flags pick which
        // colour is shown, so the item's good, warning and bad flags are expected to be exclusive.
        badges.Children.Add(CreateScoreBadge("ListingSuccessBadgeBrush", "IsScoreGood", "Score SEO", "ScoreDisplay"));
        badges.Children.Add(CreateScoreBadge("WarningBgBrush", "IsScoreWarning", "Score SEO", "ScoreDisplay"));
        badges.Children.Add(CreateScoreBadge("DangerBgBrush", "IsScoreBad", "Score SEO", "ScoreDisplay"));
        badges.Children.Add(CreateScoreBadge("ListingSuccessBadgeBrush", "IsQualityScoreGood", "Score qualité", "QualityScoreDisplay"));
        badges.Children.Add(CreateScoreBadge("WarningBgBrush", "IsQualityScoreWarning", "Score qualité", "QualityScoreDisplay"));
        badges.Children.Add(CreateScoreBadge("DangerBgBrush", "IsQualityScoreBad", "Score qualité", "QualityScoreDisplay"));
        details.Children.Add(badges);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 7,
        };

        var onlineButton = new Button
        {
            Width = 34,
            Height = 32,
            Padding = new Thickness(0),
            Content = new TextBlock
            {
                Text = "\uE890",
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        onlineButton.Classes.Add("outline");
        // The view-online button and the stats panel both depend on the item's CanPublishToEtsy.
        onlineButton.Bind(Visual.IsVisibleProperty, new Binding("CanPublishToEtsy"));
        SetLocalized(onlineButton, ToolTip.TipProperty, "listings_view_online");
        SetLocalized(onlineButton, AutomationProperties.NameProperty, "listings_view_online");
        // Commands live on the page view model, so they are bound through the ancestor
        // UserControl. The empty binding passes the card's own listing item as the command
        // parameter.
        onlineButton.Bind(Button.CommandProperty, ViewModelBinding("ViewOnlineListingCommand"));
        onlineButton.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(onlineButton);

        var editButton = new Button
        {
            Padding = new Thickness(9, 4, 9, 4),
            MinHeight = 32,
        };
        editButton.Classes.Add("outline");
        SetLocalized(editButton, ContentControl.ContentProperty, "m42e37604b638b627");
        editButton.Bind(Button.CommandProperty, ViewModelBinding("EditListingCommand"));
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(editButton);

        details.Children.Add(actions);

        var stats = new StackPanel();
        stats.Bind(Visual.IsVisibleProperty, new Binding("CanPublishToEtsy"));

        var views = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.Black,
            Margin = new Thickness(0, 4, 0, 2),
            TextAlignment = TextAlignment.Center,
        };
        views.Bind(TextBlock.TextProperty, new Binding("ViewsDisplay"));
        views.Bind(ToolTip.TipProperty, new Binding("ViewsHelp"));
        AutomationProperties.SetAutomationId(views, "ListingViewsCount");
        stats.Children.Add(views);

        var history = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF0F5FA),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The history box's visibility and loading state come from the page view model. The sales
        // texts inside it come from each item.
        history.Bind(Visual.IsVisibleProperty, ViewModelBinding("SalesInfoVisible"));

        var historyContent = new StackPanel { Spacing = 2 };

        var loading = new TextBlock
        {
            Text = "Chargement de l’historique Etsy…",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.Black,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        loading.Bind(Visual.IsVisibleProperty, ViewModelBinding("IsSalesBusy"));
        historyContent.Children.Add(loading);

        var historyValues = new StackPanel { Spacing = 2 };
        historyValues.Bind(Visual.IsVisibleProperty, ViewModelBinding("SalesCountsVisible"));

        var summary = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.Black,
            TextAlignment = TextAlignment.Center,
        };
        summary.Bind(TextBlock.TextProperty, new Binding("SalesDisplay"));
        historyValues.Children.Add(summary);

        var detail = new TextBlock
        {
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Black,
            TextAlignment = TextAlignment.Center,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("SalesOrdersDisplay"));
        historyValues.Children.Add(detail);

        historyContent.Children.Add(historyValues);
        history.Child = historyContent;
        stats.Children.Add(history);

        details.Children.Add(stats);

        return card;
    }

    /// <summary>
    /// Makes a 12-pixel dot pinned to the top-right corner, with visibility and tooltip bound to
    /// the given item paths.
    /// </summary>
    private Ellipse CreateStatusDot(string fillKey, string visibilityPath, string tooltipPath)
    {
        var dot = new Ellipse
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(0, 6, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Fill = ResourceBrush(fillKey),
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
        };
        dot.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        dot.Bind(ToolTip.TipProperty, new Binding(tooltipPath));
        return dot;
    }

    /// <summary>
    /// Makes a "badge"-styled border whose text and visibility are bound to item paths and whose
    /// tooltip is the fixed string given.
    /// </summary>
    private Border CreateScoreBadge(string backgroundKey, string visibilityPath, string tooltip, string textPath)
    {
        var text = new TextBlock { Foreground = Brushes.Black };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));

        var badge = new Border
        {
            Background = ResourceBrush(backgroundKey),
            Child = text,
        };
        badge.Classes.Add("badge");
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        ToolTip.SetTip(badge, tooltip);
        return badge;
    }

    /// <summary>
    /// Looks the key up through this control's resource scope. It returns null when the key is
    /// missing or the resource is not a brush, which leaves the property unset.
    /// </summary>
    private IBrush? ResourceBrush(string key) =>
        this.TryFindResource(key, out var value) ? value as IBrush : null;

    /// <summary>
    /// Rebinds a path against the DataContext of the nearest UserControl ancestor, which reaches
    /// the page view model from inside item templates whose own DataContext is a listing.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // LocExtension is evaluated without a service provider. A binding result is attached so
        // the text can update, and any other value is set once as a constant.
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
