/*
 * Holds the paging, sorting and filter-choice state for the listings grid, along with the commands
 * that act on single rows or on the checked rows. The page commands change CurrentPage and then
 * call ApplyFilter(false). The display properties are worked out from FilteredCount, PageSize and
 * CurrentPage. Row commands open editors through the navigator, create a draft listing, open the
 * online page, or push one listing's text, tags, price and quantity to Etsy. Publishing first asks
 * for confirmation and then needs a stored session that grants the listings_w scope.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Etsy;
using MiroRix.Application.Listings;
using MiroRix.Application.Content;
using MiroRix.Application.SEO;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;

namespace MiroRix.Desktop.ViewModels;

public partial class ListingsViewModel : ViewModelBase
{
    [ObservablePropertyAttribute]
    public partial int OutOfStockCount { get; set; }
    [ObservablePropertyAttribute]
    public partial string AverageScoreDisplay { get; set; } = "—";
    /// <summary>
    /// A page size of 0 turns paging off: TotalPages becomes 1 and RangeDisplay shows every
    /// filtered listing.
    /// </summary>
    public List<int> PageSizes { get; } = [10, 25, 50, 0];
    /// <summary>
    /// ResetFilters takes index 0 of each option list as its default, so the "all" or default entry
    /// must stay first.
    /// </summary>
    public List<string> SortOptions { get; } = ["Plus récentes", "Titre A → Z", "Titre Z → A", "Prix croissant", "Prix décroissant", "Score SEO décroissant", "Stock croissant"];
    public List<string> PeriodOptions { get; } = ["Toutes les dates", "7 derniers jours", "30 derniers jours", "90 derniers jours", "Personnalisée"];
    public List<string> StatusOptions { get; } = ["Tous les statuts", "Importée", "Brouillon", "Active", "Expirée", "Inactive", "Vendue"];
    [ObservablePropertyAttribute]
    public partial string StatusSelection { get; set; } = "Tous les statuts";
    public List<string> StockOptions { get; } = ["Tous les stocks", "En stock", "Stock bas (1–4)", "En rupture"];
    /// <summary>
    /// Observable because entries can be added after construction; the first entry is the reset
    /// value.
    /// </summary>
    public ObservableCollection<string> SectionOptions { get; } = ["Toutes les catégories"];
    [ObservablePropertyAttribute]
    public partial int PageSize { get; set; }
    [ObservablePropertyAttribute]
    public partial int CurrentPage { get; set; } = 1;
    [ObservablePropertyAttribute]
    public partial int FilteredCount { get; set; }
    [ObservablePropertyAttribute]
    public partial string SortBy { get; set; } = "Plus récentes";
    [ObservablePropertyAttribute]
    public partial string Period { get; set; } = "Toutes les dates";
    [ObservablePropertyAttribute]
    public partial string StockSelection { get; set; } = "Tous les stocks";
    [ObservablePropertyAttribute]
    public partial string SectionSelection { get; set; } = "Toutes les catégories";
    /// <summary>
    /// With EndDate set to today, this default start makes the custom range cover 30 calendar days,
    /// counting both ends.
    /// </summary>
    [ObservablePropertyAttribute]
    public partial DateTimeOffset? StartDate { get; set; } = DateTimeOffset.Now.Date.AddDays(-29);
    [ObservablePropertyAttribute]
    public partial DateTimeOffset? EndDate { get; set; } = DateTimeOffset.Now.Date;
    [ObservablePropertyAttribute]
    public partial bool? AllPageChecked { get; set; } = false;
    /// <summary>
    /// Counts checked rows across all loaded rows, not only the current page.
    /// </summary>
    public int SelectedCount => _allRows.Count(r => r.IsChecked);
    public string SelectionDisplay => $"{SelectedCount} sélectionnée(s)";
    /// <summary>
    /// Ceiling division: 51 listings at 25 per page gives (51 + 24) / 25 = 3 pages. Math.Max keeps
    /// the result at 1 when nothing matches.
    /// </summary>
    public int TotalPages => PageSize > 0 ? Math.Max(1, (FilteredCount + PageSize - 1) / PageSize) : 1;
    public string PageDisplay => $"{CurrentPage} / {TotalPages}";
    /// <summary>
    /// Example: page 3 at 25 per page with 51 matches gives start 2*25+1 = 51 and end Math.Min(75,
    /// 51) = 51, so the text reads "51 – 51 sur 51 annonces".
    /// </summary>
    public string RangeDisplay => FilteredCount == 0
        ? "0 annonce"
        : PageSize > 0 ? $"{(CurrentPage - 1) * PageSize + 1} – {Math.Min(CurrentPage * PageSize, FilteredCount)} sur {FilteredCount} annonces" : $"{FilteredCount} sur {FilteredCount} annonces";

    /// <summary>
    /// Every period except the first shows the StartDate and EndDate values, whichever preset was
    /// picked.
    /// </summary>
    public string DateRangeDisplay => Period == "Toutes les dates" ? "Toutes les dates" : $"du {StartDate:dd MMM yyyy} au {EndDate:dd MMM yyyy}";
    private void UpdateChecks()
    {
        // The flag is true only while AllPageChecked is reassigned here.
        _updatingChecks = true;
        // Tri-state header box: an empty page or a page with no checked rows gives false, a fully
        // checked page gives true, and a mixed page gives null (indeterminate).
        AllPageChecked = Listings.Count == 0 ? false : Listings.All(r => r.IsChecked) ? true : Listings.All(r => !r.IsChecked)? false : null;
        _updatingChecks = false;
        // These are computed properties, so their change notices must be raised by hand after row
        // checks change.
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionDisplay));
    }
    [RelayCommandAttribute]
    private void FirstPage() { CurrentPage = 1; ApplyFilter(false); }
    [RelayCommandAttribute]
    private void PreviousPage() { CurrentPage = Math.Max(1, CurrentPage - 1); ApplyFilter(false); }
    [RelayCommandAttribute]
    private void NextPage() { CurrentPage = Math.Min(TotalPages, CurrentPage + 1); ApplyFilter(false); }
    [RelayCommandAttribute]
    private void LastPage() { CurrentPage = TotalPages; ApplyFilter(false); }

    [RelayCommandAttribute]
    private void OpenBulkEditor()
    {
        // Sends the ids of every checked row, including rows on other pages.
        _navigator.OpenBulkEditor([.. _allRows.Where(r => r.IsChecked).Select(r => r.Id)]);
    }

    [RelayCommandAttribute]
    private async Task NewListingAsync()
    {
        // In demo mode, creation is refused once the loaded row count reaches the workspace limit.
        if (IsDemoMode && DemoWorkspace is { } demo && _allRows.Count >= demo.ListingLimit) { StatusMessage = $"La démo contient au maximum {demo.ListingLimit} annonces. Réinitialisez-la pour recommencer."; return; }
        var shop = await _listingRepository.GetOrCreateDefaultShopAsync();
        // Falls back to "EUR" when the shop has no currency.
        var listing = new Listing { Title = "Nouvelle annonce", State = "draft", Currency = shop.Currency ?? "EUR" };
        // Stored through the import path with empty companion collections, so the new draft starts
        // with none of them.
        await _listingRepository.ImportAsync(shop, [new ListingImportItem(listing, [], [], [])]);
        _navigator.OpenListingEditor(listing.Id);
    }
    public ListingsViewModel(IListingRepository listingRepository, IListingVersionRepository versionRepository, CsvListingImportService importService, CsvListingExportService exportService, ListingEditService editService, IFilePickerService filePicker, IDialogService dialogService, AppNavigator navigator, IEtsyGateway? gateway = null, IEtsySessionStore? sessions = null, IAppSettingRepository? settings = null, IMediaFilePicker? mediaPicker = null, IExternalBrowser? externalBrowser = null)
    {
        _listingRepository = listingRepository;
        _versionRepository = versionRepository;
        _importService = importService;
        _exportService = exportService;
        _editService = editService;
        _filePicker = filePicker;
        _gateway = gateway;
        _sessions = sessions;
        _mediaPicker = mediaPicker;
        _dialogService = dialogService;
        _navigator = navigator;
        _settings = settings;
        _externalBrowser = externalBrowser;
        // TagOccurrences is derived from EditTags, so any change to the collection raises its
        // change notice.
        EditTags.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TagOccurrences));
        // Loading starts without being awaited, because a constructor cannot await.
        _ = ReloadAsync();
    }
    [RelayCommandAttribute]
    private void ShowLowStock()
    {
        // ResetFilters puts SortBy back to the first option, so the current sort is saved first
        // and restored afterwards.
        var sort = SortBy;
        ResetFilters();
        SortBy = sort;
        SelectedRow = null;
        ActiveFilter = StockFilter.LowStock;
        StatusMessage = $"{LowStockCount} annonce(s) avec 1 à 4 unités en stock.";
    }
    [RelayCommandAttribute]
    private void ResetFilters() { BestSellersOnly = false; AttentionFilterValue = ListingAttentionFilter.None; SearchText = string.Empty; ActiveFilter = StockFilter.All; ScoreFilterValue = ScoreFilter.All; MinPrice = null; MaxPrice = null; NoVideoOnly = false; SortBy = SortOptions[0]; Period = PeriodOptions[0]; SectionSelection = SectionOptions[0]; StockSelection = StockOptions[0]; StatusSelection = StatusOptions[0]; }

    [RelayCommandAttribute]
    private void CloseDetail()
    {
        SelectedRow = null;
    }

    [RelayCommandAttribute]
private void ViewOnlineListing(ListingRowVm? row)
{
    // Does nothing unless the row has a remote id and a browser service was supplied.
    if (row?.RemoteId is not { } remoteId || _externalBrowser is null) return;
    _externalBrowser.Open(new Uri($"https://www.etsy.com/listing/{remoteId}"));
}

    [RelayCommandAttribute]
    private void EditListing(ListingRowVm? row)
    {
        // Uses the row passed to the command, or the selected row when no row is given; if neither
        // has an id, it stops.
        if ((row?.Id ?? SelectedRow?.Id) is not { } id) return;
        // The active attention filter decides which guided editor opens; any other filter value
        // falls through to the general listing editor.
        if (AttentionFilterValue == ListingAttentionFilter.RepeatedTitles)
        {
            _navigator.OpenGuidedTitleEditor(id);
            return;
        }
        if (AttentionFilterValue == ListingAttentionFilter.MissingAltText)
        {
            _navigator.OpenGuidedAltTextEditor(id);
            return;
        }
        if (AttentionFilterValue == ListingAttentionFilter.MissingVideos)
        {
            _navigator.OpenGuidedVideoEditor(id);
            return;
        }
        if (AttentionFilterValue == ListingAttentionFilter.MissingTags)
        {
            _navigator.OpenGuidedTagsEditor(id);
            return;
        }
        _navigator.OpenListingEditor(id);
    }
/// <summary>
/// Returns null when no usable session exists. Every null path except a missing session store also
/// sets StatusMessage to tell the user why.
/// </summary>
private async Task<EtsySession?> LoadWritableSessionAsync()
{
    if (_sessions is null) return null;
    // When a gateway is available, LoadValidAsync is used and is given the gateway; otherwise the
    // stored session is loaded as it is.
    var session = _gateway is null ? await _sessions.LoadAsync() : await _sessions.LoadValidAsync(_gateway);
    if (session?.Shop is null) { StatusMessage = "Connectez votre boutique Etsy avant de publier."; return null; }
    // Scopes is a space-separated list, and it must contain the exact token listings_w for
    // publishing to go ahead.
    if (string.IsNullOrEmpty(session.Scopes) || !session.Scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("listings_w")) { StatusMessage = "Déconnectez puis reconnectez votre boutique Etsy pour autoriser la publication (droit d'écriture non accordé lors de la connexion actuelle)."; return null; }
    return session;
}

[RelayCommandAttribute]
private async Task PublishSelectedToEtsyAsync()
{
    // Needs a selected row that has a remote id, and a gateway.
    if (SelectedRow is not { RemoteId: { } remoteId } row || _gateway is null) return;
    if (!await _dialogService.ConfirmAsync("Publier la mise à jour sur Etsy ?", $"Le titre, la description, les tags, le prix et la quantité de « {row.Title} » vont être envoyés sur votre boutique Etsy et remplaceront la version actuelle de l'annonce en ligne. Les images et leur texte alternatif ne sont pas concernés.", "Publier")) return;
    // The finally block clears IsBusy on every path, including the early returns inside try.
    IsBusy = true;
    try
    {
        var session = await LoadWritableSessionAsync();
        if (session is null) return;
        var listing = await _listingRepository.GetByIdAsync(row.Id);
        if (listing is null) return;
        var tags = (await _listingRepository.GetTagsAsync(row.Id)).Select(t => t.Value).ToList();
        // The description is turned into plain text before sending, and the tags come from the
        // repository rather than from the row.
        await _gateway.UpdateListingAsync(session, remoteId, new EtsyListingUpdate(listing.Title, HtmlDescriptionService.ToPlainText(listing.Description), tags, listing.Price, listing.Quantity, listing.ExternalReference), CancellationToken.None);
        // The listing is marked as synced only after the update call returns without throwing.
        await _listingRepository.MarkSyncedAsync(row.Id);
        StatusMessage = $"« {row.Title} » publiée sur Etsy (titre, description, tags, prix, quantité). Pour les photos/vidéos, utilisez les boutons de l'onglet Médias ; le texte alternatif se modifie directement sur Etsy.";
    }
    catch (EtsyGatewayException ex) { StatusMessage = ex.Message; }
    catch { StatusMessage = "La publication sur Etsy n'a pas abouti. Vos données locales sont conservées."; }
    finally { IsBusy = false; }
}
}
