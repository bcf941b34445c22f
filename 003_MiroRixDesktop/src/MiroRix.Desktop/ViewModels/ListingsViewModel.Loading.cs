/*
 * Rebuilds the listings grid from the repository. It loads either the catalog-filtered listings or
 * all of them, plus the active shop's sales snapshot. For each listing it gathers tags, images,
 * the media audit, the attention result, sales figures and a stored remote snapshot, and builds
 * one row from them. Afterwards it rebuilds the attention cards, wires row checkboxes to
 * UpdateChecks, regenerates the section options and computes the stock and score counters before
 * filtering. Every per-listing call is awaited in turn, so load time grows with the number of
 * listings.
 */
using System.Text.Json;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Etsy;
using MiroRix.Application.Scoring;
using MiroRix.Application.SEO;
using MiroRix.Desktop.Models;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

public partial class ListingsViewModel : ViewModelBase
{
    private async Task LoadAsync()
    {
        var listings = CatalogFilter is not null
            ? await _listingRepository.GetByCatalogAsync(CatalogFilter.Value)
            : await _listingRepository.GetAllAsync();
        var shop = await _listingRepository.GetActiveShopAsync();
        // With no active shop the id passed is 0; a null snapshot drives both the status text and
        // the sales visibility flags.
        var snapshot = await LoadSalesSnapshotAsync(shop?.EtsyShopId ?? 0);
        _hasSalesSnapshot = snapshot is not null;
        SalesStatusDisplay = snapshot is null
            ? "Ventes non synchronisées. Lecture de tout l’historique fourni par Etsy, sans filtre de date."
            : $"Historique Etsy : {snapshot.ReceiptsRead:N0} commandes parcourues · Relevé du {snapshot.SyncedAt.LocalDateTime:g}. Unités payées hors annulations ; remboursements non déduits.";
        _allRows = [];
        var attentionCases = new List<ListingAttention>();
        foreach (var l in listings)
        {
            var tags = await _listingRepository.GetTagsAsync(l.Id);
            var tagsCount = tags.Count;
            var images = await _listingRepository.GetImagesAsync(l.Id);
            var media = await ListingMediaAuditService.LoadAsync(_settings, l.Id);
            var attention = ListingAttention.Evaluate(
                l.Title, tags.Select(t => t.Value).ToList(), media);
            attentionCases.Add(attention);
            // Sales apply only when a snapshot exists, the listing belongs to the active shop and
            // it has a remote id. A listing absent from the snapshot shows 0 units and 0 orders,
            // while null leaves the columns blank.
            var sales = snapshot is not null
                   && l.ShopId == shop?.Id
                   && l.RemoteId is { } remoteKey
                ? snapshot.Listings.GetValueOrDefault(remoteKey) ?? new EtsyListingSales(0, 0)
                : null;
            // The key is built from the local listing id; the lookup is skipped for listings that
            // are not remote or when settings are absent.
            var remoteSnapshot = l.RemoteId is not null && _settings is not null
                ? await _settings.GetAsync($"listing:{l.Id}:remote-snapshot")
                : null;
            _allRows.Add(new ListingRowVm
            {
                Id = l.Id,
                Attention = attention,
                RemoteId = l.RemoteId,
                ListingType = media?.ListingType,
                HasVideo = media?.Videos.Count > 0,
                Title = l.Title,
                Price = l.Price,
                Currency = l.Currency,
                Quantity = l.Quantity,
                State = l.State,
                TagsCount = tagsCount,
                ImageUrl = images.FirstOrDefault()?.Url,
                Score = l.SeoScore,
                QualityScore = l.QualityScore,
                UnitsSold = sales?.Units,
                SalesOrders = sales?.Orders,
                // Point « Views » des annonces Etsy, depuis le relevé déjà importé (zéro appel Etsy).
                Views = EtsyListingViewCount.FromSnapshot(remoteSnapshot, l.RemoteId),
                ViewsSynchronizedAt = l.LastSyncedAt,
                UpdatedAt = l.UpdatedAt,
                Section = l.SectionId,
                Reference = l.ExternalReference
            });
        }
        AttentionCards = ListingAttentionCards.From(attentionCases);
        // Raised by hand, since assigning the _hasSalesSnapshot field above sends no change
        // notification.
        OnPropertyChanged(nameof(SalesControlsVisible));
        OnPropertyChanged(nameof(SalesInfoVisible));
        foreach (var row in _allRows)
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ListingRowVm.IsChecked)) UpdateChecks();
            };

        // The selection is kept before the options are cleared, then restored only if that section
        // still exists. If "Mugs" was selected and no row has it anymore, the selection falls back
        // to the first entry.
        var section = SectionSelection;
        SectionOptions.Clear();
        SectionOptions.Add("Toutes les catégories");
        foreach (var s in _allRows.Select(r => r.Section).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Order())
            SectionOptions.Add(s!);
        SectionSelection = SectionOptions.Contains(section) ? section : SectionOptions[0];

        TotalCount = _allRows.Count;
        // Counts every row that is not out of stock, so low-stock rows are counted both here and
        // in LowStockCount.
        InStockCount = _allRows.Count(r => !r.IsOutOfStock);
        LowStockCount = _allRows.Count(r => r.IsLowStock);
        OutOfStockCount = _allRows.Count(r => r.IsOutOfStock);
        var scored = _allRows.Where(r => r.Score.HasValue).ToList();
        // Only scored rows are averaged: scores 80, 70 and 65 give 71.67, shown as "72/100". When
        // no row has a score, a dash is shown.
        AverageScoreDisplay = scored.Count > 0 ? $"{scored.Average(r => r.Score!.Value):0}/100" : "—";
        // Runs last so the filter sees the finished rows, sections and counters.
        ApplyFilter(true);
    }
}
