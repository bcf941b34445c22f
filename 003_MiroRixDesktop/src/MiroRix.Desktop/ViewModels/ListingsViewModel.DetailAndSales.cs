/*
 * Loads the selected listing into the detail pane, runs the Etsy sales-statistics panel, and
 * re-applies the listing filter whenever a filter property changes. Detail loading is a chain of
 * repository and settings reads that is dropped partway if another load starts, followed by SEO
 * and quality scoring and then the version history. Sales visibility is kept in settings under
 * "listings:show-sales". Each shop's sales snapshot is stored there as JSON, written by
 * RefreshSalesAsync and read back and checked by LoadSalesSnapshotAsync. IsBusy is shared with the
 * rest of the view model and stops a sales refresh or toggle while other work runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Etsy;
using MiroRix.Application.Scoring;
using MiroRix.Application.SEO;
using MiroRix.Desktop.Models;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Scoring;

namespace MiroRix.Desktop.ViewModels;

public partial class ListingsViewModel : ViewModelBase
{
    /// <summary>
    /// Load token: each call to LoadDetailAsync increments it and keeps its own copy, so a load
    /// that finishes after a newer one has started can tell it is stale.
    /// </summary>
    private int _detailLoadVersion;

    /// <summary>
    /// Each await is followed by a token check, so a stale load returns before it writes anything
    /// more. After the media audit no await comes before LoadHistoryAsync, so the scoring and
    /// checklist steps need no further check.
    /// </summary>
    private async Task LoadDetailAsync(int listingId)
    {
        // Example: select row A (token 1), then row B (token 2) before A's fetch returns. A then
        // sees 1 != 2 and exits, leaving B's data in place.
        var version = ++_detailLoadVersion;
        var listing = await _listingRepository.GetByIdAsync(listingId);
        // A missing listing returns early and leaves the previous edit fields as they were.
        if (listing is null || version != _detailLoadVersion)
        {
            return;
        }

        EditTitle = listing.Title;
        EditDescription = listing.Description ?? string.Empty;
        EditPrice = listing.Price;
        EditQuantity = listing.Quantity;
        EditReference = listing.ExternalReference;
        LastUpdatedDisplay = $"Mis à jour le {listing.UpdatedAt.LocalDateTime:dd/MM/yyyy à HH:mm}";

        var tags = await _listingRepository.GetTagsAsync(listingId);
        if (version != _detailLoadVersion) return;
        EditTags.Clear();
        foreach (var t in from t in tags select t.Value)
        {
            EditTags.Add(t);
        }

        // Restaure l'expression principale enregistrée pour cette fiche ; sinon
        // le choix intelligent titre → tags. Le champ ne crée jamais de tag.
        var focus = _settings is null ? null : await _settings.GetAsync($"listing:{listingId}:focus");
        if (version != _detailLoadVersion) return;
        // A saved focus is restored only if it still matches a current tag, ignoring case, and the
        // tag's own casing is used. A null or deleted focus falls back to the default chosen from
        // the title and tags.
        var savedFocusTag = (from t in EditTags where t.Equals(focus, StringComparison.OrdinalIgnoreCase) select t)
            .FirstOrDefault();
        DetailFocusKeyword = savedFocusTag ?? SeoScoringService.ChooseDefaultFocus(listing.Title, EditTags);

        var images = await _listingRepository.GetImagesAsync(listingId);
        if (version != _detailLoadVersion) return;
        // Null when the listing has no images.
        EditImageUrl = images.FirstOrDefault()?.Url;

        var mediaAudit = await ListingMediaAuditService.LoadAsync(_settings, listingId);
        if (version != _detailLoadVersion) return;
        // The gallery is built with deletion turned off.
        MediaGallery = ListingMediaGalleryVm.Build(images, mediaAudit, allowDeletion: false, IsDemoMode);

        // Scores SEO / Qualité, distincts et explicites.
        var seoEvaluation = EtsySeoScoringService.Evaluate(listing.Title, listing.Description, EditTags.ToList(), DetailFocusKeyword);
        // The quality score uses only the image count and the media audit, not the text.
        var qualityEvaluation = ListingQualityScoringService.Evaluate(images.Count, mediaAudit);
        // A null score, where nothing could be scored, is shown as 0, so OnCurrentScoreChanged
        // marks it as bad.
        CurrentScore = seoEvaluation.Score ?? 0;
        CurrentQualityScore = qualityEvaluation.Score ?? 0;
        ScoreMethodDisplay = $"SEO {seoEvaluation.ScoreDisplay} (couverture {seoEvaluation.CoverageDisplay}) · Qualité {qualityEvaluation.ScoreDisplay} (couverture {qualityEvaluation.CoverageDisplay}). " +
                             "Deux scores distincts, propres à SEO Studio : ils ne reproduisent aucun score officiel Etsy. Les critères non évaluables sont exclus du calcul, pas pénalisés.";

        Suggestions.Clear();
        // Suggestions mix both rule sets, SEO rules first.
        foreach (var s in ScoreRuleMapping.ToSuggestions(seoEvaluation.Rules.Concat(qualityEvaluation.Rules))) Suggestions.Add(s);
        SeoIndicators.Clear();
        // Indicators keep Applicable rules, while the checklists below keep Evaluable rules, so
        // the two views can list different rules.
        foreach (var r in from r in seoEvaluation.Rules where r.Applicable select r) SeoIndicators.Add(ScoreRuleMapping.ToIndicator(r));
        QualityIndicators.Clear();
        foreach (var r in from r in qualityEvaluation.Rules where r.Applicable select r) QualityIndicators.Add(ScoreRuleMapping.ToIndicator(r));

        // Checklists détaillées, distinctes. Seuls les critères évaluables
        // apparaissent (X/Y) ; les non-évaluables restent exclus du calcul.
        SeoChecklist.Clear();
        foreach (var item in from r in seoEvaluation.Rules where r.Evaluable select ScoreRuleMapping.ToChecklistItem(r)) SeoChecklist.Add(item);
        QualityChecklist.Clear();
        foreach (var item in from r in qualityEvaluation.Rules where r.Evaluable select ScoreRuleMapping.ToChecklistItem(r)) QualityChecklist.Add(item);
        // Example: 5 of 7 evaluable SEO rules passed gives "Checklist SEO (5/7)".
        SeoChecklistSummary = $"Checklist SEO ({SeoChecklist.Count(c => c.Passed)}/{SeoChecklist.Count})";
        QualityChecklistSummary = $"Checklist Qualité ({QualityChecklist.Count(c => c.Passed)}/{QualityChecklist.Count})";

        await LoadHistoryAsync(listingId);
    }

    private async Task LoadHistoryAsync(int listingId)
    {
        // Guarded by the selected row's id rather than the load token: if the selection changed
        // during the fetch, nothing is written.
        var versions = await _versionRepository.GetForListingAsync(listingId);
        if (SelectedRow?.Id != listingId) return;
        var title = SelectedRow?.Title ?? string.Empty;
        VersionHistory.Clear();
        foreach (var v in versions)
        {
            VersionHistory.Add(new ListingVersionVm
            {
                Id = v.Id,
                ListingId = v.ListingId,
                ListingTitle = title,
                FieldName = v.FieldName,
                OldValue = v.OldValue,
                NewValue = v.NewValue,
                ChangeSource = v.ChangeSource,
                CreatedAt = v.CreatedAt
            });
        }
    }

    /// <summary>
    /// Changing this also refreshes the toggle label, the two-way SalesStatsEnabled binding and
    /// SalesInfoVisible.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SalesToggleLabel), nameof(SalesStatsEnabled), nameof(SalesInfoVisible))]
    private bool _showSalesStats;
    // Les colonnes de ventes sont masquées pendant la lecture.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SalesCountsVisible))]
    private bool _isSalesBusy;

    public bool SalesCountsVisible => !IsSalesBusy;

    [ObservableProperty]
    private bool _bestSellersOnly;

    [ObservableProperty]
    private bool _isSalesReconnectNeeded;

    [ObservableProperty]
    private string? _salesActionMessage;

    [ObservableProperty]
    private string _salesStatusDisplay = "Cliquez sur Actualiser pour charger le chiffre d’affaires, le tag dominant et les 25 meilleures annonces de cette boutique.";

    public string SalesToggleLabel => ShowSalesStats ? "Masquer les ventes" : "Afficher les ventes";
    /// <summary>
    /// Sales controls need a live shop: they are hidden in demo or CSV mode, and otherwise shown
    /// only for a connected catalog or when at least one row carries a RemoteId. An empty row list
    /// therefore hides them unless the catalog is connected.
    /// </summary>
    public bool SalesControlsVisible => !IsDemoMode && !IsCsvCatalog && (IsConnectedCatalog || _allRows.Any(row => row.RemoteId.HasValue));
    public bool SalesInfoVisible => SalesControlsVisible && ShowSalesStats;

    [RelayCommand]
    private void ReconnectSales() => _navigator.OpenEtsyConnection();

    public bool SalesStatsEnabled
    {
        get => ShowSalesStats;
        // Ignores the same value and any change while busy. Otherwise it flips the flag and
        // persists it without awaiting, so errors are reported only through SalesActionMessage.
        set
        {
            if (value == ShowSalesStats || IsBusy) return;
            ShowSalesStats = value;
            _ = PersistSalesVisibilityAsync();
        }
    }

    [RelayCommand]
    private async Task ToggleSalesStatsAsync()
    {
        ShowSalesStats = !ShowSalesStats;
        await PersistSalesVisibilityAsync();
    }

    /// <summary>
    /// Without settings it returns before the refresh step, so turning sales on then never starts a
    /// fetch.
    /// </summary>
    private async Task PersistSalesVisibilityAsync()
    {
        // L'affichage local change d'abord : un incident de stockage ne bloque
        // pas l'usage immédiat, mais est annoncé clairement.
        if (_settings is null) return;
        try { await _settings.SetAsync("listings:show-sales", ShowSalesStats ? "true" : "false"); }
        catch { SalesActionMessage = "L’affichage des ventes a changé, mais sa préférence n’a pas pu être enregistrée."; }

        // The first time sales are shown, a fetch starts only while _hasSalesSnapshot is false.
        // Any exception that escapes the refresh becomes a retry hint.
        if (ShowSalesStats && !_hasSalesSnapshot)
        {
            try { await RefreshSalesCommand.ExecuteAsync(null); }
            catch { SalesActionMessage = "L’affichage est activé. Utilisez Actualiser les ventes pour réessayer la lecture Etsy."; }
        }
    }

    /// <summary>
    /// IncludeCancelCommand makes the toolkit generate a companion cancel command, which supplies
    /// ct here.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task RefreshSalesAsync(CancellationToken ct)
    {
        // An ongoing operation makes the click a silent no-op.
        if (IsBusy) return;
        if (_gateway is null || _sessions is null || _settings is null)
        {
            // Ne jamais lancer une action morte : l'état du panneau sert de
            // garde de contexte à tout clic résiduel ou test direct.
            SalesActionMessage = "La lecture des ventes nécessite une boutique Etsy connectée.";
            return;
        }

        // Both busy flags are set before the try and cleared in finally, so every exit, early
        // returns included, restores them. The reconnect hint is cleared so it reflects only this
        // attempt.
        IsBusy = true;
        IsSalesBusy = true;
        IsSalesReconnectNeeded = false;
        try
        {
            var session = await _sessions.LoadValidAsync(_gateway, ct);
            if (session?.Shop is null) { SalesActionMessage = "Connectez une boutique Etsy avant de lire les ventes."; return; }

            // Scopes are space-separated. Null scopes give an empty list and therefore ask for a
            // reconnect.
            var scopes = (session.Scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!scopes.Contains("transactions_r"))
            {
                IsSalesReconnectNeeded = true;
                SalesActionMessage = "Reconnectez Etsy depuis Synchronisation pour autoriser la lecture des commandes (transactions_r).";
                return;
            }

            // The progress callback rewrites the status message with running counts formatted with
            // thousands separators.
            var snapshot = await EtsySalesStatistics.FetchAsync(_gateway, session, (read, total) => SalesActionMessage = $"Lecture des ventes Etsy : {read:N0} / {total:N0} commandes…", ct);
            // Checked after the fetch so that a cancel arriving late never stores a snapshot or
            // changes the visibility preference.
            ct.ThrowIfCancellationRequested();
            await _settings.SetAsync(
                EtsySalesStatistics.SettingKey(snapshot.ShopId),
                System.Text.Json.JsonSerializer.Serialize(snapshot));
            ShowSalesStats = true;
            await _settings.SetAsync("listings:show-sales", "true");
            await ReloadAsync();
            SalesActionMessage = $"Ventes actualisées : {snapshot.ReceiptsRead:N0} commandes parcourues. Unités payées hors annulations ; remboursements non déduits. Aucun changement envoyé à Etsy.";
        }
        catch (OperationCanceledException)
        {
            // Le relevé précédent reste affiché et n'est jamais remplacé par un
            // relevé partiel.
            SalesActionMessage = "Lecture des ventes annulée. Le précédent relevé est conservé.";
        }
        catch (EtsyGatewayException ex)
        {
            // Only a 403 asks for a reconnect. Other gateway errors show the gateway's own
            // message.
            IsSalesReconnectNeeded = ex.StatusCode == 403;
            SalesActionMessage = ex.StatusCode == 403
                ? "Reconnectez la boutique pour autoriser la lecture des commandes Etsy."
                : ex.Message;
        }
        catch (InvalidDataException ex)
        {
            SalesActionMessage = ex.Message;
        }
        catch
        {
            SalesActionMessage = "Les ventes n’ont pas pu être actualisées. Le précédent relevé est conservé.";
        }
        finally
        {
            IsSalesBusy = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// The visibility preference is applied before the shop id is checked, so it is restored even
    /// without a valid shop. A missing preference leaves the current value.
    /// </summary>
    private async Task<EtsySalesSnapshot?> LoadSalesSnapshotAsync(long shopId)
    {
        if (_settings is null) return null;
        var preference = await _settings.GetAsync("listings:show-sales");
        // Première installation : un clic suffit à activer et à interroger ; les
        // clics suivants alternent entre les deux valeurs persistées.
        if (preference is not null) ShowSalesStats = preference == "true";
        if (shopId <= 0) return null;
        try
        {
            var json = await _settings.GetAsync(EtsySalesStatistics.SettingKey(shopId));
            var snapshot = json is null ? null : System.Text.Json.JsonSerializer.Deserialize<EtsySalesSnapshot>(json);
            // A snapshot is returned only if it belongs to shopId, has a listings map with
            // positive keys and non-negative counts, and ReceiptsRead is not negative. Example:
            // JSON stored for shop 12 but read for shop 34 yields null. Malformed JSON also yields
            // null, but other exceptions propagate.
            return snapshot?.ShopId == shopId && snapshot.Listings is not null &&
                   snapshot.ReceiptsRead >= 0 &&
                   snapshot.Listings.All(pair => pair.Key > 0 && pair.Value.Units >= 0 && pair.Value.Orders >= 0)
                   ? snapshot
                   : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Demo mode changes the header text and hides the sales controls, so those computed properties
    /// are announced here.
    /// </summary>
    partial void OnIsDemoModeChanged(bool value)
    {
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(HeaderSubtitle));
        OnPropertyChanged(nameof(SalesControlsVisible));
        OnPropertyChanged(nameof(SalesInfoVisible));
    }

    partial void OnAttentionFilterValueChanged(ListingAttentionFilter value)
    {
        OnPropertyChanged(nameof(IsAllListingsFilter));
        ApplyFilter(true);
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter(true);

    /// <summary>
    /// The stock label and ActiveFilter map to each other. The round trip stops because generated
    /// setters skip equal values, and any unknown label maps to All.
    /// </summary>
    partial void OnActiveFilterChanged(StockFilter value)
    {
        OnPropertyChanged(nameof(IsAllListingsFilter));
        StockSelection = value switch
        {
            StockFilter.InStock => "En stock",
            StockFilter.LowStock => "Stock bas (1–4)",
            StockFilter.OutOfStock => "En rupture",
            _ => "Tous les stocks"
        };
        ApplyFilter(true);
    }

    partial void OnScoreFilterValueChanged(ScoreFilter value) => ApplyFilter(true);

    partial void OnMinPriceChanged(decimal? value) => ApplyFilter(true);

    partial void OnMaxPriceChanged(decimal? value) => ApplyFilter(true);

    partial void OnNoVideoOnlyChanged(bool value) => ApplyFilter(true);

    /// <summary>
    /// Opening a row hides the history and SEO detail sections and starts the load without awaiting
    /// it. Clearing the selection closes the pane but leaves the last values in the fields.
    /// </summary>
    partial void OnSelectedRowChanged(ListingRowVm? value)
    {
        IsDetailOpen = value is not null;
        IsHistoryVisible = false;
        IsSeoDetailsVisible = false;
        if (value is not null)
        {
            _ = LoadDetailAsync(value.Id);
        }
    }

    /// <summary>
    /// Thresholds: 80 and above is good, 60 to 79 is a warning, below 60 is bad. A null value sets
    /// all three to false, because lifted comparisons with null are false. Example: 72 sets only
    /// the warning flag.
    /// </summary>
    partial void OnCurrentScoreChanged(int? value)
    {
        CurrentScoreIsGood = value >= 80;
        CurrentScoreIsWarning = value is >= 60 and < 80;
        CurrentScoreIsBad = value < 60;
    }

    partial void OnCurrentQualityScoreChanged(int? value)
    {
        CurrentQualityScoreIsGood = value >= 80;
        CurrentQualityScoreIsWarning = value is >= 60 and < 80;
        CurrentQualityScoreIsBad = value < 60;
    }

    partial void OnStatusSelectionChanged(string value) => ApplyFilter(true);

    partial void OnPageSizeChanged(int value) => ApplyFilter(true);

    partial void OnSortByChanged(string value) => ApplyFilter(true);

    partial void OnPeriodChanged(string value)
    {
        // Preset periods end today and start 6, 89 or 29 days earlier, counting both ends, so they
        // cover 7, 90 or 30 days. Any other label falls back to 30 days, while "Personnalisée"
        // keeps the chosen dates.
        if (value != "Personnalisée")
        {
            EndDate = DateTimeOffset.Now.Date;
            StartDate = EndDate.Value.AddDays(value == "7 derniers jours" ? -6 : value == "90 derniers jours" ? -89 : -29);
        }
        OnPropertyChanged(nameof(DateRangeDisplay));
        ApplyFilter(true);
    }

    partial void OnStockSelectionChanged(string value)
    {
        ActiveFilter = value switch
        {
            "En stock" => StockFilter.InStock,
            "Stock bas (1–4)" => StockFilter.LowStock,
            "En rupture" => StockFilter.OutOfStock,
            _ => StockFilter.All
        };
    }

    partial void OnSectionSelectionChanged(string value) => ApplyFilter(true);

    partial void OnStartDateChanged(DateTimeOffset? value)
    {
        OnPropertyChanged(nameof(DateRangeDisplay));
        // Preset periods already refilter in OnPeriodChanged, so a start-date change triggers
        // filtering only for the custom period.
        if (Period == "Personnalisée")
        {
            ApplyFilter(true);
        }
    }
}
