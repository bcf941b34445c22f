using System.Diagnostics;
using System.IO.Compression;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Serilog;
using MiroRix.Application.AI;
using MiroRix.Application.Etsy;
using MiroRix.Application.Services;
using MiroRix.Application.Scoring;
using MiroRix.Application.SEO;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Scoring;
using MiroRix.Infrastructure.Data;
using MiroRix.Application.Drafts;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;
using Valtavex.Feedback;
using Valtavex.Feedback.Client;
using Valtavex.Feedback.Avalonia.Views;

namespace MiroRix.Desktop.ViewModels;

public partial class ListingsViewModel : ViewModelBase
{
    partial void OnEndDateChanged(DateTimeOffset? value)
    {
        OnPropertyChanged(nameof(DateRangeDisplay));
        if (Period == "Personnalisée") ApplyFilter(true);
    }

    partial void OnAllPageCheckedChanged(bool? value)
    {
        if (_updatingChecks || !value.HasValue) return;
        foreach (var l in Listings) l.IsChecked = value.Value;
        UpdateChecks();
    }
    [RelayCommand]
    private Task ResetDemoAsync() => ShellViewModel.Instance?.ResetDemoAsync() ?? Task.CompletedTask;

    partial void OnBestSellersOnlyChanged(bool value)
    {
        if (value)
        {
            SalesStatsEnabled = true;
            if (!_hasSalesSnapshot) SalesActionMessage = "Chargement du relevé nécessaire pour classer les best-sellers. Utilisez Actualiser les ventes si la lecture ne démarre pas.";
        }
        ApplyFilter(true);
    }

    partial void OnSalesActionMessageChanged(string value) => StatusMessage = value;

    private void OnListingsCollectionChanged(object? a, System.Collections.Specialized.NotifyCollectionChangedEventArgs c) => OnPropertyChanged(nameof(TagOccurrences));

    private void OnListingRowPropertyChanged(object? a, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == nameof(ListingRowVm.IsChecked)) UpdateChecks(); }
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ImportCsvAsync()
    {
        string? file = await FilePicker.PickCsvAsync(); if (file is null) return;
        try { await CsvCatalogPipeline.ImportAsync(Repository.ShopId, file); var rows = await Repository.GetListingsAsync(); Listings.Clear(); foreach (var r in rows) Listings.Add(new ListingRowVm(r)); RebuildListingViews(); SelectedListing = Listings.FirstOrDefault(); StatusMessage = LocalizedTextService.Format("CsvImportSummary", rows.Count, CsvCatalogPipeline.LastBackupId); }
        catch (Exception ex) { StatusMessage = LocalizedTextService.Format("CsvImportFailed", LocalizedTextService.ExceptionDetails(ex)); }
    }
    [RelayCommand]
    private async Task DeleteCsvCatalogAsync()
    {
        if (!await Confirmations.ConfirmAsync(
                LocalizedTextService.T("DeleteCatalogTitle"),
                LocalizedTextService.T("DeleteCatalogMessage"),
                true))
            return;

        try
        {
            string root = AppStoragePaths.CsvImportsDirectory;
            if (Directory.Exists(root)) Directory.Delete(root, true);

            Listings.Clear();
            RefreshProductGroups();
            ApplyFilter();
            SelectedListing = null;
            _lastAuditedListingId = null;
            ClearAttention();
            StatusMessage = LocalizedTextService.T("CsvCatalogDeleted");
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizedTextService.Format("CsvCatalogDeleteFailed",
                LocalizedTextService.ExceptionDetails(ex));
        }
    }
    [RelayCommand]
    private void ShowAttention(ListingAttentionFilter filter) { _attentionFilter = filter; QuickFilters.Refresh(); ApplyFilter(); }
    [RelayCommand] private void ShowListView() => IsThumbnailView = false;
    [RelayCommand] private void ShowThumbnailView() => IsThumbnailView = true;

    [RelayCommand]
    private void FirstPage() { if (CanGoPrevious) { CurrentPage = 1; UpdatePagedResults(); } }

    [RelayCommand]
    private void PreviousPage() { if (CanGoPrevious) { CurrentPage--; UpdatePagedResults(); } }

    [RelayCommand]
    private void NextPage() { if (CanGoNext) { CurrentPage++; UpdatePagedResults(); } }

    [RelayCommand]
    private void LastPage() { if (CanGoNext) { CurrentPage = TotalPages; UpdatePagedResults(); } }
    [RelayCommand]
    private void OpenBulkEditor()
    {
        IReadOnlyList<ListingRowVm> targets = SelectedListings.Count != 0 ? SelectedListings : AllListings.ToList();
        if (targets.Count == 0) return;
        ListingBulkEditWindow window = new();
        window.Bind(this, targets);
        window.Show();
    }
    [RelayCommand]
    private async Task NewListingAsync()
    {
        Listing model = new() { ShopId = Repository.ShopId, Slug = "nouvelle-fiche-brouillon", StockStatus = "unknown" };
        using SeoContext db = await SeoContext.CreateAsync(); db.Listings.Add(model); await db.SaveChangesAsync();
        ListingRowVm row = new(model); AllListings.Insert(0, row); SelectedListing = row; EditRequested?.Invoke(row); StatusMessage = LocalizedTextService.T("NewDraftReady");
    }
    [RelayCommand]
    private void ShowLowStock()
    {
        _stockFilter = "Faible";
        QuickFilters.Refresh();
        ApplyFilter();
    }
    [RelayCommand] private void ResetFilters() { BestSellersOnly = false; _attentionFilter = ListingAttentionFilter.All; _stockFilter = string.Empty; QuickFilters.Reset(); ApplyFilter(); }
    [RelayCommand] private void CloseDetail() => SelectedListing = null;
    [RelayCommand]
    private void ViewOnlineListing(ListingRowVm? listing)
    {
        if (listing is null) return;
        SelectedListing = listing;
        OnlineRequested?.Invoke(listing);
    }
    [RelayCommand]
    private void EditListing(ListingRowVm? listing)
    {
        if (listing is null) return;
        SelectedListing = listing;
        EditRequested?.Invoke(listing);
    }
    [RelayCommand]
    private async Task PublishSelectedToEtsyAsync()
    {
        if (SelectedListing is null) return;
        var targets = SelectedListings.Count > 1 ? SelectedListings : new[] { SelectedListing };
        try
        {
            using var db = await SeoContext.CreateAsync();
            var shop = (await db.Shops.OrderBy(s => s.Id).ToListAsync())
                .FirstOrDefault(EtsyConnectionManager.HasConnection);
            if (shop is null) { Workspace = LocalizedTextService.T("EtsyConnectionMissing"); return; }
            var authenticated = await EtsyConnectionService.EnsureValidTokenAsync(db, shop);
            var etsy = new EtsyClient(authenticated.AccessToken!);
            var api = new EtsyApiService(etsy);
            int success = 0;
            string? lastError = null;
            foreach (var item in targets)
            {
                var listing = await db.Listings.FirstOrDefaultAsync(l => l.Id == item.Id);
                if (listing is null) continue;
                var result = await api.PublishListingAsync(authenticated, listing);
                if (result.Success)
                {
                    success++;
                    StoreListingUrl(listing, result.Data?.ListingId);
                }
                else
                {
                    lastError = result.ErrorMessage;
                }
            }
            await db.SaveChangesAsync();
            await ReloadListingsAsync();
            Workspace = lastError is null
                ? LocalizedTextService.Format("ListingsPublished", success)
                : LocalizedTextService.Format("EtsyPublicationError", lastError);
        }
        catch (Exception ex)
        {
            Workspace = LocalizedTextService.Format("EtsyPublicationError", ex.Message);
        }
    }
    [RelayCommand]
    private async Task UploadPhotoToSelectedAsync()
    {
        if (SelectedListing is null) return;
        string? file = await FilePicker.PickAsync(LocalizedTextService.T("ChooseListingImage"), "jpg", "png", "webp");
        if (file is null) return;
        var targets = SelectedListings.Count > 1 ? SelectedListings : new[] { SelectedListing };
        try
        {
            using var db = await SeoContext.CreateAsync();
            var shop = (await db.Shops.OrderBy(s => s.Id).ToListAsync())
                .FirstOrDefault(EtsyConnectionManager.HasConnection);
            if (shop is null) { Workspace = LocalizedTextService.T("EtsyConnectionMissing"); return; }
            var authenticated = await EtsyConnectionService.EnsureValidTokenAsync(db, shop);
            var etsy = new EtsyClient(authenticated.AccessToken!);
            // Seules les fiches déjà publiées sur Etsy (numéro Etsy + lien propre) reçoivent la photo.
            var etsyTargets = new List<Listing>();
            foreach (var item in targets)
            {
                var listing = await db.Listings.FirstOrDefaultAsync(l => l.Id == item.Id);
                if (listing is not null && PublicationStatusHelper.EffectiveStatus(listing) == "available")
                    etsyTargets.Add(listing);
            }
            if (etsyTargets.Count == 0) { Workspace = LocalizedTextService.T("PhotoOnlinePublicationRequired"); return; }
            if (etsyTargets.Count > 1 && !await ConfirmPhotoSendAsync(etsyTargets.Count, file)) return;
            int success = 0;
            string? lastError = null;
            foreach (var listing in etsyTargets)
            {
                var api = new EtsyApiService(etsy);
                var result = await api.UploadListingImageAsync(authenticated, listing.EtsyListingId!, file);
                if (result.Success) success++; else lastError = result.ErrorMessage;
            }
            Workspace = lastError is null
                ? LocalizedTextService.Format("PhotoSentToListings", success)
                : LocalizedTextService.Format("EtsyPhotoError", lastError);
        }
        catch (Exception ex)
        {
            Workspace = LocalizedTextService.Format("EtsyPhotoError", ex.Message);
        }
    }
    [RelayCommand]
    private async Task UploadVideoToSelectedAsync()
    {
        if (SelectedListing is null) return;
        string? file = await FilePicker.PickAsync(
                LocalizedTextService.T("ChooseLocalVideo"),
                "mp4", "mov", "webm", "avi", "mpeg", "mpg");
        if (file is null) return;
        var targets = SelectedListings.Count > 1 ? SelectedListings : new[] { SelectedListing };
        try
        {
            using var db = await SeoContext.CreateAsync();
            var shop = (await db.Shops.OrderBy(s => s.Id).ToListAsync())
                .FirstOrDefault(EtsyConnectionManager.HasConnection);
            if (shop is null) { Workspace = LocalizedTextService.T("EtsyConnectionMissing"); return; }
            var authenticated = await EtsyConnectionService.EnsureValidTokenAsync(db, shop);
            var api = new EtsyApiService(new EtsyClient(authenticated.AccessToken!));
            // Seules les fiches déjà publiées sur Etsy (numéro Etsy + lien propre) reçoivent la vidéo.
            var etsyTargets = new List<Listing>();
            foreach (var item in targets)
            {
                var listing = await db.Listings.FirstOrDefaultAsync(l => l.Id == item.Id);
                if (listing is not null && PublicationStatusHelper.EffectiveStatus(listing) == "available")
                    etsyTargets.Add(listing);
            }
            if (etsyTargets.Count == 0) { Workspace = LocalizedTextService.T("VideoOnlinePublicationRequired"); return; }
            if (etsyTargets.Count > 1 && !await ConfirmVideoSendAsync(etsyTargets.Count, file)) return;
            int success = 0;
            string lastError = null;
            foreach (var listing in etsyTargets)
            {
                var result = await api.UploadListingVideoAsync(authenticated, listing.EtsyListingId!, file);
                if (result.Success) success++; else lastError = result.ErrorMessage;
            }
            Workspace = lastError is null
                ? LocalizedTextService.Format("VideoSentToListings", success)
                : LocalizedTextService.Format("EtsyVideoError", lastError);
        }
        catch (Exception ex)
        {
            Workspace = LocalizedTextService.Format("EtsyVideoError", ex.Message);
        }
    }
    [RelayCommand]
    private async Task DuplicateListingAsync(ListingRowVm? row)
    {
        ListingRowVm? listing = row ?? SelectedListing;
        if (listing is null) return;
        using var db = await SeoContext.CreateAsync();
        Listing? original = await db.Listings.Include(l => l.Tags).Include(l => l.Images).FirstOrDefaultAsync(l => l.Id == listing.Id);
        if (original is null) return;
        var clone = new Listing
        {
            ShopId = original.ShopId,
            Title = original.Title + " Copie",
            Slug = original.Slug + "-copie-" + DateTime.UtcNow.Ticks,
            Description = original.Description,
            PriceAmount = original.PriceAmount,
            PriceCurrency = original.PriceCurrency,
            Quantity = original.Quantity,
            ListingType = original.ListingType,
            ShippingProfile = original.ShippingProfile,
            StockStatus = original.StockStatus
        };
        foreach (var t in original.Tags) clone.Tags.Add(new ListingTag { Value = t.Value });
        foreach (var i in original.Images.OrderBy(i => i.DisplayOrder)) clone.Images.Add(new ListingImage { FileName = i.FileName, DisplayOrder = i.DisplayOrder, GeneratedPrompt = i.GeneratedPrompt, AltText = i.AltText, Caption = i.Caption, ImageSource = i.ImageSource, AssetId = i.AssetId, IsPrimary = i.IsPrimary, Section = i.Section, SectionSlotIndex = i.SectionSlotIndex });
        db.Listings.Add(clone); await db.SaveChangesAsync();
        await ReloadListingsAsync(); Workspace = LocalizedTextService.Format("CopyCreated", clone.Title);
    }
    [RelayCommand]
    private async Task DeleteListingAsync(ListingRowVm? row)
    {
        ListingRowVm? listing = row ?? SelectedListing;
        if (listing is null) return;
        if (!await Confirmations.ConfirmAsync(LocalizedTextService.Format("DeleteListingTitle", listing.Title), LocalizedTextService.T("DeleteListingMessage"), true)) return;
        using var db = await SeoContext.CreateAsync();
        // Suppression en lot via Remove() -> une instruction DELETE PAR fiche, bien plus lent.
        // ExecuteDeleteAsync produit un seul DELETE ... WHERE id IN (...).
        int[] ids = Listings.Where(l => l.IsChecked).Select(l => l.Id).ToArray();
        if (ids.Length == 0) ids = [listing.Id];
        await db.Listings.Where(l => ids.Contains(l.Id)).ExecuteDeleteAsync();
        await ReloadListingsAsync(); ClearAttention(); Workspace = LocalizedTextService.Format("ListingsDeleted", ids.Length);
    }
    [RelayCommand]
    private void ToggleHistory() { if (SelectedListing is not null) HistoryRequested?.Invoke(SelectedListing); }
    [RelayCommand]
    private void ToggleSeoDetails() { if (SelectedListing is not null) SeoDetailsRequested?.Invoke(SelectedListing); }
    [RelayCommand]
    private void SetFilter(string? value) { if (value is not null) { _stockFilter = value == "AllCommand" ? string.Empty : value; QuickFilters.Refresh(); ApplyFilter(); } }
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ExportCsvAsync() { string? file = await FilePicker.SaveAsync("Exporter les fiches", "etsy-listings.csv", "CSV", "csv"); if (file is null) return; await File.WriteAllTextAsync(file, new ListingExportService().BuildCsv(Listings.Select(l => l.Model))); StatusMessage = LocalizedTextService.T("ExportCompleted"); }
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RestoreVersionAsync(ListingVersionVm version) { if (SelectedListing is null || !await Confirmations.ConfirmAsync($"Restaurer la version {version.VersionNumber} ?", LocalizedTextService.T("RestoreVersionMessage"), false)) return; using var db = await SeoContext.CreateAsync(); Listing? listing = await db.Listings.Include(l => l.Tags).FirstOrDefaultAsync(l => l.Id == SelectedListing.Id); if (listing is null) return; CloneListingAsVersion(db, listing, $"Avant restauration v{version.VersionNumber}"); listing.Title = version.Model.Title; listing.Slug = version.Model.Slug; listing.Description = version.Model.Description; listing.PriceAmount = version.Model.PriceAmount; listing.PriceCurrency = version.Model.PriceCurrency; listing.Quantity = version.Model.Quantity; listing.ListingType = version.Model.ListingType; listing.ShippingProfile = version.Model.ShippingProfile; listing.StockStatus = version.Model.StockStatus; string[] tags = version.Model.TagsCsv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries); db.ListingTags.RemoveRange(listing.Tags); foreach (string tag in tags) listing.Tags.Add(new ListingTag { Value = tag }); await db.SaveChangesAsync(); await ReloadListingsAsync(); Workspace = LocalizedTextService.T("VersionRestored"); }
    [RelayCommand]
    private void ReconnectSales()
    {
        if (FindRefreshScript() is not null) StatusMessage = LocalizedTextService.T("EtsyBrowserWillTakeOver");
        else if (File.Exists(ScriptPath("EtsySalesReader.ps1")) && !string.IsNullOrWhiteSpace(AppStoragePaths.EtsyWindowsAutomationProfileDirectory)) _ = RunScriptAsync(LocalizedTextService.T("EtsyLoginWindowOpening"));
        else StatusMessage = LocalizedTextService.T("LocalSyncFilesMissing");
    }
    [RelayCommand]
    private async Task ToggleSalesStatsAsync()
    {
        if (SalesStatsEnabled)
            await RefreshSalesAsync(CancellationToken.None);
        else
        {
            SalesStatsProgress = 0;
            SalesStatsEnabled = false;
            ClearSalesState(true);
            _salesApplyToken++;
            _salesFreshnessCts?.Cancel();
            SalesActionMessage = LocalizedTextService.T("SalesStatisticsHidden");
        }
    }
    [RelayCommand(AllowConcurrentExecutions = false, IncludeCancelCommand = true)]
    private async Task RefreshSalesAsync(CancellationToken requestCancellationToken)
    {
        if (!SalesStatsEnabled)
        {
            await ToggleSalesStatsAsync();
            return;
        }
        string? script = FindRefreshScript();
        if (script is null && File.Exists(ScriptPath("EtsySalesReader.ps1")) && !string.IsNullOrWhiteSpace(AppStoragePaths.EtsyWindowsAutomationProfileDirectory))
        {
            await RunScriptAsync();
            await LoadSnapshotAsync(CancellationToken.None);
            if (_hasSalesSnapshot)
            {
                SalesActionMessage = LocalizedMessage(_salesUnavailableMessage);
            }
            else
            {
                SalesActionMessage = LocalizedTextService.T("SalesNotAvailableDesktop");
            }
            StatusMessage = SalesActionMessage;
            return;
        }
        if (script is null) { SalesActionMessage = LocalizedTextService.T("SalesSyncNotBundled"); StatusMessage = SalesActionMessage; return; }
        bool started = false;
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(requestCancellationToken);
        try
        {
            IsBusy = true; Workspace = LocalizedTextService.T("LocalSalesRefreshing");
            SalesStatsProgress = 5;
            StatusMessage = SalesActionMessage = LocalizedTextService.T("LineByLineProgressVisible");
            started = true;
            var readSales = GetRequiredService<LocalSalesAdapter>().ReadLatestAsync(Shop!.ShopName!, cts.Token);
            await Task.WhenAny(readSales, Task.Delay(60000));
            if (!readSales.IsCompleted) { cts.Cancel(); _ = readSales.ContinueWith(_ => { }, TaskScheduler.Default); HasSalesSnapshot = false; Workspace = LocalizedTextService.T("EtsyReadStopped"); SalesActionMessage = LocalizedTextService.T("AutomatedReadStopped"); StatusMessage = SalesActionMessage; return; }
            string sales = await readSales;
            if (!cts.IsCancellationRequested && true == new SalesSnapshotReader().HasPlausibleSalesState(sales)) { AcceptSalesSnapshot(sales); await EnrichListingTitlesFromReceiptsAsync(cts.Token); string message=LocalizedMessage(); SalesActionMessage=LocalizedTextService.Format("SalesAvailableUntilEtsy", LastSalesUpdatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? string.Empty, NextSalesUpdateText); StatusMessage = LocalizedTextService.Format("SalesSnapshotUpdatedDetail", message); SaveContextStatus("ready", message); SalesStatsProgress = 100; return; }
            if (!cts.IsCancellationRequested && LooksLikeCompleteEmptySales(sales)) { AcceptSalesSnapshot(sales); await EnrichListingTitlesFromReceiptsAsync(cts.Token); if (cts.IsCancellationRequested) return; string message=LocalizedMessage(); SalesActionMessage=LocalizedTextService.Format("SalesAvailableUntilEtsy", LastSalesUpdatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? string.Empty, NextSalesUpdateText); StatusMessage = LocalizedTextService.Format("SalesSnapshotUpdatedDetail", message); SaveContextStatus("attention", message); SalesStatsProgress = 100; return; }
            if (!cts.IsCancellationRequested)
            {
                HasSalesSnapshot = false;
                _salesUnavailableMessage = LocalizedTextService.T("NoUsableSalesSnapshot");
                Workspace = LocalizedTextService.T("NoUsableSales");
                SalesActionMessage = LocalizedTextService.T("NoUsableSnapshot");
                StatusMessage = SalesActionMessage;
                SaveContextStatus("attention", LocalizedMessage());
                Trace.WriteLine($"[EtsySyncMac][Ventes] Aucun relevé exploitable{(string.IsNullOrWhiteSpace(sales) ? " : aucune information reçue d'Etsy" : $" ({sales.Length} caractères reçus)")}.");
            }
        }
        catch (Exception ex)
        {
            HasSalesSnapshot = false;
            Workspace = $"Les ventes n'ont pas pu être lues localement. ({LocalizedTextService.Oneline(LocalizedTextService.ExceptionDetails(ex))})";
            SalesActionMessage = LocalizedTextService.T("SalesReadFailedShort");
            StatusMessage = SalesActionMessage;
            SaveContextStatus("attention", LocalizedTextService.T("LocalSalesError"));
        }
        finally
        {
            if (started)
            {
                IsBusy = false;
                SalesStatsProgress = 0;
            }
        }
    }
}
