/*
 * Main window view model that keeps the sidebar list and swaps CurrentPage whenever SelectedItem
 * changes, by calling the selected item's factory. It listens to AppNavigator events raised
 * elsewhere (editor, guided tutorial, bulk edit, back to listings, settings, Etsy connection) and
 * answers each by replacing CurrentPage. Demo mode is read from the selected item's title; while
 * it holds, editors and bulk pages come from a DemoWorkspace created on first use instead of from
 * the service provider. _tutorialReturn links an open editor back to the listings page it should
 * return to. The optional Etsy connection and update checker feed the banner properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Updates;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Enums;
using MiroRix.Infrastructure.Database;

namespace MiroRix.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Passed to every dashboard this class builds, so the dashboard can open its own database
    /// contexts.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Resolves page view models and update services at the moment they are needed, not at
    /// construction.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly AppNavigator _navigator;

    /// <summary>« Retour aux annonces » après un éditeur ouvert : pour l'entraînement
    /// (onglet Démo), on revient sur la liste d'entraînement. Hors démo : null → liste réelle.</summary>
    private ListingsViewModel? _tutorialReturn;

    /// <summary>Espace de travail de la démo, créé à la première utilisation.</summary>
    private DemoWorkspace? _demoWorkspace;

    /// <summary>
    /// Matches the demo entry's title in BuildNavigation as a plain string, so renaming that entry
    /// silently turns off demo routing. It is false while SelectedItem is briefly null during the
    /// reselect steps below.
    /// </summary>
    private bool InDemo => SelectedItem?.Title == "Démo / entraînement";

    /// <summary>Fournit un éditeur de launch : celui de la demo s'il est ouvert,
    /// l'editeur reel sinon (frontiere VM-level).</summary>
    private ListingEditorViewModel NewEditor() => InDemo
        ? (_demoWorkspace ??= new DemoWorkspace(_services, _navigator)).CreateEditor()
        : _services.GetRequiredService<ListingEditorViewModel>();

    /// <summary>Connexion boutique Etsy (live/offline) rendue dans le bandeau haut droite.</summary>
    public ShopConnectionViewModel? EtsyConnection { get; }

    /// <summary>
    /// Falls back to an offline label when no connection object was injected.
    /// </summary>
    public string EtsyStatusDisplay => EtsyConnection?.StatusDisplay ?? "Hors ligne · boutique non connectée";
    public string EtsyActionLabel => EtsyConnection?.IsConnected == true ? "Gérer la boutique" : "Connecter Etsy";
    /// <summary>
    /// Also decides whether the dashboard shortcuts open the Etsy or the CSV listings page.
    /// </summary>
    public bool IsEtsyConnected => EtsyConnection?.IsConnected == true;

    public ObservableCollection<NavigationItem> NavigationItems { get; }

    /// <summary>
    /// Assigning this replaces the displayed page; nothing here disposes the previous one.
    /// </summary>
    [ObservableProperty]
    private ViewModelBase? _currentPage;

    /// <summary>
    /// Assigning a different value runs OnSelectedItemChanged, which builds the page for that item.
    /// </summary>
    [ObservableProperty]
    private NavigationItem? _selectedItem;

    /// <summary>Mise à jour trouvée par la vérification automatique, installable depuis le bandeau.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    private AppUpdateViewModel? _updates;

    /// <summary>
    /// Stays false until the update checker raises UpdateAvailable at least once.
    /// </summary>
    public bool IsUpdateAvailable => Updates is not null;

    /// <summary>
    /// NavigationItems must be built before SelectedItem is set, because the lookup and the change
    /// handler both read it.
    /// </summary>
    public MainViewModel(IDbContextFactory<AppDbContext> dbFactory, IServiceProvider services, AppNavigator navigator, ShopConnectionViewModel? etsyConnection = null)
    {
        _dbFactory = dbFactory;
        _services = services;
        _navigator = navigator;
        EtsyConnection = etsyConnection;
        if (EtsyConnection is not null)
        {
            // Tient la chip du bandeau à jour quand l'état Etsy change (connecté, etc.).
            EtsyConnection.PropertyChanged += (_, _) =>
            {
                // These three properties are computed from EtsyConnection and have no backing
                // fields, so any change on the connection is relayed for all of them.
                OnPropertyChanged(nameof(EtsyStatusDisplay));
                OnPropertyChanged(nameof(EtsyActionLabel));
                OnPropertyChanged(nameof(IsEtsyConnected));
            };
            // Le catalogue a changé (connexion, déconnexion, passage live↔CSV) : on
            // recharge la page courante pour ne pas afficher l'état du catalogue précédent.
            EtsyConnection.CatalogueChanged += () => OnBackToListingsRequested();
        }
        // GetService returns null when no checker is registered, and the update banner then never
        // appears.
        if (_services.GetService<AppUpdateChecker>() is { } updateChecker)
        {
            // Each notification replaces Updates with a new view model built for that release,
            // which also raises IsUpdateAvailable.
            updateChecker.UpdateAvailable += release => Updates = new AppUpdateViewModel(release,
                _services.GetRequiredService<IAppUpdateDownloader>(), _services.GetRequiredService<IUpdateInstallerLauncher>());
        }
        _navigator.EtsyConnectionRequested += OpenEtsyConnection;
        _navigator.SettingsRequested += OpenSettings;
        NavigationItems = BuildNavigation();
        CurrentPage = CreateDashboard();
        // Selecting the dashboard item runs its factory, so CurrentPage is set again to a fresh
        // dashboard after the one assigned just above.
        SelectedItem = NavigationItems.FirstOrDefault(n => n.Title == "Tableau de bord");
        _navigator.GuidedTitleEditorRequested += async id =>
        {
            // The guided handlers record the return page whether or not demo is active; it is null
            // when the current page is not a listings page.
            _tutorialReturn = CurrentPage as ListingsViewModel;
            var editor = NewEditor();
            CurrentPage = editor;
            // The editor is shown before loading ends, and the tutorial opens only after the
            // await, so it starts on the loaded listing.
            await editor.LoadAsync(id);
            editor.OpenTitleTutorialCommand.Execute(null);
        };
        _navigator.GuidedAltTextEditorRequested += async id =>
        {
            _tutorialReturn = CurrentPage as ListingsViewModel;
            var editor = NewEditor();
            CurrentPage = editor;
            await editor.LoadAsync(id);
            editor.OpenAltTextTutorialCommand.Execute(null);
        };
        _navigator.GuidedVideoEditorRequested += async id =>
        {
            _tutorialReturn = CurrentPage as ListingsViewModel;
            var editor = NewEditor();
            CurrentPage = editor;
            await editor.LoadAsync(id);
            editor.OpenVideoTutorialCommand.Execute(null);
        };
        _navigator.GuidedTagsEditorRequested += async id =>
        {
            _tutorialReturn = CurrentPage as ListingsViewModel;
            var editor = NewEditor();
            CurrentPage = editor;
            await editor.LoadAsync(id);
            editor.OpenTagsTutorialCommand.Execute(null);
        };
        _navigator.ListingEditorRequested += OnListingEditorRequested;
        _navigator.BackToListingsRequested += OnBackToListingsRequested;
        _navigator.BulkEditorRequested += ids =>
        {
            // When demo is selected, its factory ConfigureDemo has already created _demoWorkspace,
            // which the null-forgiving operator relies on.
            var bulk = InDemo ? _demoWorkspace!.CreateBulk() : _services.GetRequiredService<BulkEditorViewModel>();
            bulk.SelectListings(ids);
            CurrentPage = bulk;
        };
    }

    private DashboardViewModel CreateDashboard()
    {
        return new DashboardViewModel(
            _dbFactory,
            page =>
            {
                // The low-stock shortcut first clears SelectedItem so choosing the same listings
                // entry again still counts as a change and builds a fresh page; the low-stock
                // filter is then applied to that new page.
                if (page == "stock-faible")
                {
                    SelectedItem = null;
                    SelectedItem = NavigationItems.First(n => n.Title == (IsEtsyConnected ? "Annonces Etsy" : "Annonces CSV"));
                    if (CurrentPage is ListingsViewModel listingsVm) listingsVm.ShowLowStockCommand.Execute(null);
                }
                else
                {
                    // Any other key is taken as a sidebar title; an unknown title gives null, and
                    // the current page stays as it is.
                    SelectedItem = NavigationItems.FirstOrDefault(n => n.Title == page);
                }
            },
            id => _navigator.OpenListingEditor(id),
            filter =>
            {
                // Ouvre la liste des annonces filtrée sur le point à surveiller choisi.
                SelectedItem = null;
                SelectedItem = NavigationItems.First(n => n.Title == (IsEtsyConnected ? "Annonces Etsy" : "Annonces CSV"));
                if (CurrentPage is ListingsViewModel listingsVm) listingsVm.ShowAttentionCommand.Execute(filter);
            });
    }

    private void OnListingEditorRequested(int listingId)
    {
        // Outside demo the return target is cleared, so going back rebuilds the real listings page
        // instead of reusing an old one.
        _tutorialReturn = InDemo ? CurrentPage as ListingsViewModel : null;
        var editor = NewEditor();
        CurrentPage = editor;
        // Loading runs without being awaited so the editor appears at once.
        _ = editor.LoadAsync(listingId);
    }

    /// <summary>
    /// Also called when the Etsy catalogue changes, so the current page is rebuilt against the new
    /// catalogue.
    /// </summary>
    private void OnBackToListingsRequested()
    {
        if (_tutorialReturn is { } backTo)
        {
            // Retour en entraînement : l'éditeur a pu modifier l'annonce — rafraîchir
            // la liste pour qu'elle reflète les changements immédiatement.
            _tutorialReturn = null;
            // The same demo listings instance is restored, keeping its state, and then refreshed
            // to show what the editor changed.
            CurrentPage = backTo;
            _ = backTo.RefreshTutorialResultsAsync();
        }
        else
        {
            var current = SelectedItem;
            // With nothing selected, the CSV listings entry is used as the fallback.
            current ??= NavigationItems.FirstOrDefault(n => n.Title == "Annonces CSV");
            // Clearing then reassigning the same item forces a change, so its factory builds a
            // fresh page.
            SelectedItem = null;
            SelectedItem = current;
        }
    }

    /// <summary>
    /// Lets a factory lambda configure the resolved page and return it in one expression.
    /// </summary>
    private static ListingsViewModel Configured(ListingsViewModel vm, ListingCatalog catalog)
    {
        vm.ConfigureCatalog(catalog);
        return vm;
    }

    private ListingsViewModel ConfigureDemo()
    {
        // The workspace is created once and reused each time demo is selected or an editor is
        // needed.
        _demoWorkspace ??= new DemoWorkspace(_services, _navigator);
        var vm = _demoWorkspace.CreateListings();
        vm.ConfigureCatalog(ListingCatalog.Connected);
        return vm;
    }

    /// <summary>
    /// Uses an in-memory SQLite database and an empty service provider; with that provider any
    /// GetRequiredService call throws, and no update checker is found.
    /// </summary>
    public MainViewModel()
        : this(new DelegateDbContextFactory(() => new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite("Data Source=:memory:").Options)),
               new ServiceCollection().BuildServiceProvider(),
               new AppNavigator())
    {
    }

    [RelayCommand]
    private void OpenEtsyConnection()
    {
        // Reached both through the generated command and through the navigator's Etsy connection
        // event; the synchronisation page holds the connection screen.
        SelectedItem = NavigationItems.FirstOrDefault(n => n.Title == "Synchronisation");
    }

    private void OpenSettings()
    {
        SelectedItem = NavigationItems.FirstOrDefault(n => n.Title == "Paramètres");
    }

    [RelayCommand]
    private void NavigateToDashboard() => CurrentPage = CreateDashboard();

    /// <summary>
    /// Titles here are also the lookup keys used by InDemo, the dashboard callbacks, back
    /// navigation and the Etsy and settings handlers. Group headers have no factory, so selecting
    /// one leaves the page unchanged.
    /// </summary>
    private ObservableCollection<NavigationItem> BuildNavigation()
    {
        return new ObservableCollection<NavigationItem>
        {
            new() { Title = "Tableau de bord", CreateViewModel = () => CreateDashboard() },
            new() { Title = "Démo / entraînement", CreateViewModel = () => ConfigureDemo() },
            // « Boutique » : l'espace de travail annonces/commandes. Mots-clés et
            // outils prospectifs sortent dans des groupes à part.
            new() { Title = "BOUTIQUE", IsGroupHeader = true },
            new() { Title = "Annonces CSV", CreateViewModel = () => Configured(_services.GetRequiredService<ListingsViewModel>(), ListingCatalog.Csv) },
            new() { Title = "Annonces Etsy", CreateViewModel = () => Configured(_services.GetRequiredService<ListingsViewModel>(), ListingCatalog.Connected) },
            new() { Title = "Commandes", CreateViewModel = () => _services.GetRequiredService<OrdersViewModel>() },
            new() { Title = "Clients", CreateViewModel = () => _services.GetRequiredService<CustomersViewModel>() },
            new() { Title = "SEO", IsGroupHeader = true },
            new() { Title = "Mots-clés et tags", CreateViewModel = () => _services.GetRequiredService<KeywordLibraryViewModel>() },
            new() { Title = "Templates", CreateViewModel = () => _services.GetRequiredService<TemplatesViewModel>() },
            new() { Title = "Concurrents", CreateViewModel = () => _services.GetRequiredService<CompetitorsViewModel>() },
            new() { Title = "Assistant IA", CreateViewModel = () => _services.GetRequiredService<AiAssistantViewModel>() },
            new() { Title = "OUTILS", IsGroupHeader = true },
            new() { Title = "Planificateur", CreateViewModel = () => _services.GetRequiredService<ShopPlannerViewModel>() },
            new() { Title = "Calculateur de prix", CreateViewModel = () => _services.GetRequiredService<PriceCalculatorViewModel>() },
            new() { Title = "Rentabilité", CreateViewModel = () => _services.GetRequiredService<ProfitabilityViewModel>() },
            new() { Title = "Tests A/B", CreateViewModel = () => _services.GetRequiredService<VariantTrackingViewModel>() },
            new() { Title = "Photos", CreateViewModel = () => _services.GetRequiredService<PhotosViewModel>() },
            new() { Title = "Vidéos", CreateViewModel = () => _services.GetRequiredService<VideosViewModel>() },
            new() { Title = "SYSTÈME", IsGroupHeader = true },
            new() { Title = "Synchronisation", CreateViewModel = () => _services.GetRequiredService<ShopConnectionViewModel>() },
            new() { Title = "Historique", CreateViewModel = () => _services.GetRequiredService<HistoryViewModel>() },
            new() { Title = "Paramètres", CreateViewModel = () => _services.GetRequiredService<SettingsViewModel>() }
        };
    }

    partial void OnSelectedItemChanged(NavigationItem? value)
    {
        // The toolkit calls this only when the value actually changes, which is why callers set
        // null first to rebuild the same entry.
        if (value?.CreateViewModel is not null)
        {
            CurrentPage = value.CreateViewModel();
        }
    }
}
