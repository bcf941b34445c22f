/*
 * Drives the catalog modes of the listings screen. It switches between list and thumbnail layouts,
 * picks which catalog (CSV or connected Etsy shop) is shown along with the matching header texts,
 * restores a demo workspace, deletes the whole CSV catalog after confirmation, and toggles
 * attention filters. The demo reset and CSV delete commands clear SelectedRow before awaiting
 * ReloadAsync. The header texts are computed properties, refreshed through the change
 * notifications declared on CatalogFilter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Etsy;
using MiroRix.Application.Listings;
using MiroRix.Application.SEO;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using MiroRix.Domain.Interfaces;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;

namespace MiroRix.Desktop.ViewModels;

public partial class ListingsViewModel : ViewModelBase
{
    /// <summary>
    /// Services used across the view model; in this code only _listingRepository and _dialogService
    /// are called.
    /// </summary>
    private readonly IListingRepository _listingRepository;
    private readonly IListingVersionRepository _versionRepository;
    private readonly CsvListingImportService _importService;
    private readonly CsvListingExportService _exportService;
    private readonly ListingEditService _editService;
    private readonly IFilePickerService _filePicker;
    private readonly IDialogService _dialogService;
    private readonly AppNavigator _navigator;
    private readonly IEtsyGateway _gateway;
    private readonly IEtsySessionStore _sessions;
    private readonly IMediaFilePicker _mediaPicker;
    private readonly IAppSettingRepository _settings;
    private readonly IExternalBrowser _externalBrowser;

    [ObservableProperty]
    public partial string? ScoreMethodDisplay { get; set; }

    [ObservableProperty]
    public partial ListingAttentionCards AttentionCards { get; set; }

    private List<ListingRowVm> _allRows = [];

    private bool _updatingChecks;
    private bool _hasSalesSnapshot;

    [ObservableProperty]
    public partial ListingMediaGalleryVm? MediaGallery { get; set; }

    [ObservableProperty]
    public partial string? DetailFocusKeyword { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TableColumnSpan), nameof(ShowDetailPanel))]
    public partial bool IsThumbnailView { get; set; }
    /// <summary>
    /// One column while the detail panel is shown and two otherwise, so the table takes both grid
    /// columns when no detail panel is visible.
    /// </summary>
    public int TableColumnSpan => ShowDetailPanel ? 1 : 2;
    public ObservableCollection<string> EditTags { get; } = new();

    [RelayCommand]
    private void ShowListView()
    {
        IsThumbnailView = false;
    }

    [RelayCommand]
    private void ShowThumbnailView()
    {
        IsThumbnailView = true;
    }

    /// <summary>
    /// Mode démo / entraînement.
    /// </summary>
    [ObservableProperty]
    public partial bool IsDemoMode { get; set; }

    public DemoWorkspace? DemoWorkspace { get; set; }

    public string DemoNotice => "DÉMO · Produits physiques et numériques pour vous entraîner. Enregistrements et médias conservés dans la démo. Réinitialisez pour recommencer.";

    [RelayCommand]
    private async Task ResetDemoAsync()
    {
        // With no demo workspace there is nothing to restore, so the command does nothing even
        // when IsDemoMode is true.
        if (DemoWorkspace is null)
        {
            return;
        }

        // Selection is dropped before the data is reset, so no row from before the reset stays
        // selected.
        SelectedRow = null;
        DemoWorkspace.Reset();
        ResetFilters();

        await ReloadAsync();
        StatusMessage = "Les annonces de démonstration ont été restaurées.";
    }

    /// <summary>
    /// Demo mode takes precedence over the catalog, and a null CatalogFilter falls back to the
    /// generic "Annonces" title.
    /// </summary>
    public string HeaderTitle => IsDemoMode
        ? "Démo / entraînement"
        : CatalogFilter switch
        {
            ListingCatalog.Csv => "Annonces CSV",
            ListingCatalog.Connected => "Annonces Etsy",
            _ => "Annonces"
        };

    /// <summary>
    /// Changing the catalog raises notifications for every property derived from it, so the bound
    /// headers and sales controls refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCsvCatalog), nameof(IsConnectedCatalog), nameof(HeaderTitle), nameof(HeaderSubtitle), nameof(SalesControlsVisible), nameof(SalesInfoVisible))]
    public partial ListingCatalog? CatalogFilter { get; set; }

    public bool IsCsvCatalog => CatalogFilter == ListingCatalog.Csv;
    public bool IsConnectedCatalog => CatalogFilter == ListingCatalog.Connected;

    public string HeaderSubtitle => IsDemoMode
        ? DemoNotice
        : CatalogFilter switch
    {
        ListingCatalog.Csv => "Catalogue local : import CSV et annonces créées à la main. Jamais écrasé par une synchronisation Etsy.",
        ListingCatalog.Connected => "Catalogue lu depuis votre boutique Etsy connectée (lecture seule, mis à jour par Synchroniser).",
        _ => "Gérez vos annonces Etsy et optimisez leur SEO"
    };

    public void ConfigureCatalog(ListingCatalog catalog)
    {
        // The filter is set first so the reload sees the new catalog. The reload is started
        // without awaiting, so this method returns before the listings are loaded.
        CatalogFilter = catalog;
        _ = ReloadAsync();
    }

    [RelayCommand]
    private async Task DeleteCsvCatalogAsync()
    {
        // Only the CSV catalog can be bulk-deleted. In connected or unfiltered mode the command
        // returns without asking.
        if (!IsCsvCatalog)
        {
            return;
        }

        if (!await _dialogService.ConfirmAsync(
                "Supprimer tout le catalogue CSV ?",
                "Toutes les annonces importées par CSV ou créées à la main seront supprimées définitivement de la base locale. Les annonces de votre boutique Etsy connectée ne sont pas concernées. Cette action est irréversible.",
                "Tout supprimer",
                true))
        {
            return;
        }

        // The repository returns how many listings it removed. A count of 0 produces the "already
        // empty" message instead of "0 annonce(s)".
        int count = await _listingRepository.DeleteCsvCatalogAsync();
        SelectedRow = null;
        await ReloadAsync();
        StatusMessage = count > 0
            ? $"{count} annonce(s) du catalogue CSV supprimée(s)."
            : "Le catalogue CSV était déjà vide.";
    }

    public ObservableCollection<ListingRowVm> Listings { get; } = [];
    public ObservableCollection<SeoSuggestionVm> Suggestions { get; } = [];
    public ObservableCollection<SeoChecklistItemVm> SeoChecklist { get; } = [];
    public ObservableCollection<SeoChecklistItemVm> QualityChecklist { get; } = [];
    public ObservableCollection<QualityIndicator> SeoIndicators { get; } = [];
    public ObservableCollection<QualityIndicator> QualityIndicators { get; } = [];
    public ObservableCollection<ListingVersionVm> VersionHistory { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllListingsFilter))]
    public partial ListingAttentionFilter AttentionFilterValue { get; set; } = ListingAttentionFilter.None;

    /// <summary>
    /// True only when neither an attention filter nor a stock filter narrows the list.
    /// </summary>
    public bool IsAllListingsFilter => AttentionFilterValue == ListingAttentionFilter.None && ActiveFilter == StockFilter.All;

    [RelayCommand]
    private void ShowAttention(ListingAttentionFilter filter)
    {
        // Choosing the active filter again turns it off. With AttentionFilterValue = X,
        // ShowAttention(X) leads to None, while ShowAttention(Y) leads to Y.
        ListingAttentionFilter next = AttentionFilterValue == filter ? ListingAttentionFilter.None : filter;
        // The sort order is saved before ResetFilters and written back afterwards, so switching
        // attention filters keeps the chosen sort.
        string sort = SortBy;

        ResetFilters();
        SortBy = sort;
        SelectedRow = null;

        AttentionFilterValue = next;
    }
}
