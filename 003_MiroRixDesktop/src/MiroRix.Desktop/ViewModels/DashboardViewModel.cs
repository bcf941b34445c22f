/*
 * Builds the dashboard's counters, priority list, recent activity and ticker highlights from the
 * local database in one synchronous Refresh pass. Both public constructors wrap their source in a
 * DbContextSource and call Refresh, which runs inside _db.Run, sets the observable properties and
 * rebuilds the three collections. Navigation, listing editing and attention filtering go back out
 * through optional callbacks, so each command does nothing when its callback is null. Highlights
 * reuse NavigateCommand and ShowAttentionCommand, carrying a page name or a filter as parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Etsy;
using MiroRix.Application.SEO;
using MiroRix.Desktop.Models;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using MiroRix.Application.Scoring;
using MiroRix.Infrastructure.Database;

namespace MiroRix.Desktop.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Built from either a context factory or a given context by the constructors below; Refresh
    /// sends its whole body through its Run method.
    /// </summary>
    private readonly DbContextSource _db;
    private readonly Action<string>? _navigate;
    private readonly Action<int>? _editListing;
    private readonly Action<ListingAttentionFilter>? _attention;

    [ObservableProperty] private int shopsCount;
    [ObservableProperty] private int listingsCount;
    [ObservableProperty] private int pendingSyncCount;
    [ObservableProperty] private int inStockCount;
    [ObservableProperty] private int outOfStockCount;
    [ObservableProperty] private int lowStockCount;
    [ObservableProperty] private int goodScoreCount;
    [ObservableProperty] private int mediumScoreCount;
    [ObservableProperty] private int lowScoreCount;
    [ObservableProperty] private int unscoredCount;
    [ObservableProperty] private int goodQualityScoreCount;
    [ObservableProperty] private int mediumQualityScoreCount;
    [ObservableProperty] private int lowQualityScoreCount;
    [ObservableProperty] private int unscoredQualityCount;
    [ObservableProperty] private string qualityAverageScoreDisplay = "—";
    [ObservableProperty] private int missingPhotosCount;
    [ObservableProperty] private int incompleteTagsCount;
    [ObservableProperty] private ListingAttentionCards attentionCards = new(0, 0, 0, 0, 0, 0);
    [ObservableProperty] private string averageScoreDisplay = "—";
    [ObservableProperty] private string shopDisplay = "Votre espace boutique";
    [ObservableProperty] private string dataNotice = "";
    [ObservableProperty] private string lastUpdatedDisplay = "";
    [ObservableProperty] private string catalogueSummary = "";
    [ObservableProperty] private string coverageDisplay = "";

    public string TodayDisplay => DateTime.Now.ToString("D", System.Globalization.CultureInfo.CurrentCulture);
    public ObservableCollection<DashboardPriority> Priorities { get; } = [];
    public ObservableCollection<DashboardActivity> Activities { get; } = [];
    public ObservableCollection<InformationTickerItem> Highlights { get; } = [];
    /// <summary>
    /// These computed properties raise no change notice on their own; Refresh raises them by hand
    /// after rebuilding the collections and counts.
    /// </summary>
    public bool HasPriorities => Priorities.Count > 0;
    public bool HasActivities => Activities.Count > 0;
    /// <summary>
    /// Never below 1, so an empty catalogue still yields a positive maximum.
    /// </summary>
    public int ChartMaximum => Math.Max(1, ListingsCount);

    [RelayCommand]
    private void ShowAttention(ListingAttentionFilter filter) => _attention?.Invoke(filter);

    public DashboardViewModel(IDbContextFactory<AppDbContext> dbFactory,
        Action<string>? navigate = null, Action<int>? editListing = null,
        Action<ListingAttentionFilter>? attention = null)
        : this(new DbContextSource(dbFactory), navigate, editListing, attention) { }

    public DashboardViewModel(AppDbContext db, Action<string>? navigate = null,
        Action<int>? editListing = null, Action<ListingAttentionFilter>? attention = null)
        : this(new DbContextSource(db), navigate, editListing, attention) { }

    private DashboardViewModel(DbContextSource db, Action<string>? navigate,
        Action<int>? editListing, Action<ListingAttentionFilter>? attention)
    {
        _db = db;
        _navigate = navigate;
        _editListing = editListing;
        _attention = attention;
        // Refresh runs synchronously here, so every figure is set before construction returns.
        Refresh();
    }

    [RelayCommand]
    private void Navigate(string page) => _navigate?.Invoke(page);

    [RelayCommand]
    private void OpenPriority(DashboardPriority item) => _editListing?.Invoke(item.Id);

    [RelayCommand]
    private void Refresh()
    {
        // Every read uses AsNoTracking; nothing in this method is saved back.
        _db.Run(db =>
        {
            var allShops = db.Shops.AsNoTracking().ToList();
            // A shop counts as connected when any of its connections has both token references
            // non-empty.
            var connectedShopIds = db.ShopConnections.AsNoTracking()
                .Where(c => c.EncryptedAccessTokenRef != "" && c.EncryptedRefreshTokenRef != "")
                .Select(c => c.ShopId).Distinct().ToList();
            // Only shops that are both active and connected are counted.
            ShopsCount = allShops.Count(s => s.IsActive && connectedShopIds.Contains(s.Id));

            // Each shop gets its own Any query against Listings; only shops owning at least one
            // listing decide the label.
            var shopsWithListings = allShops.Where(s => db.Listings.AsNoTracking().Any(l => l.ShopId == s.Id)).ToList();
            // One such shop shows its name, three show "3 boutiques locales" translated, none
            // keeps the generic label.
            ShopDisplay = shopsWithListings.Count == 1 ? shopsWithListings[0].ShopName
                : Localization.UiText.Translate(shopsWithListings.Count > 1 ? $"{shopsWithListings.Count} boutiques locales" : "Votre espace boutique");

            var allShopIds = allShops.Select(s => s.Id).ToList();
            // Attention checks cover only active shops, while the stock and score counts below use
            // listings of every shop.
            var attentionShopIds = allShops.Where(s => s.IsActive).Select(s => s.Id).ToHashSet();
            var localListings = db.Listings.AsNoTracking().Where(l => allShopIds.Contains(l.ShopId)).ToList();
            // A listing has a photo only if at least one of its images has a non-empty URL.
            var withPhotos = db.ListingImages.AsNoTracking().Where(i => i.Url != "").Select(i => i.ListingId).ToHashSet();
            // Tags are loaded first, then grouped per listing in memory.
            var tags = db.ListingTags.AsNoTracking()
                .Select(t => new { t.ListingId, t.Value })
                .ToList()
                .GroupBy(t => t.ListingId)
                .ToDictionary(g => g.Key, g => g.Select(t => t.Value).ToList());
            var mediaAudits = db.AppSettings.AsNoTracking()
                .Where(s => s.Key.StartsWith("listing:") && s.Key.EndsWith(":media-audit"))
                .ToDictionary(s => s.Key, s => s.Value);
            var incompleteTags = new HashSet<int>();
            var unclearTitles = new HashSet<int>();
            var missingAltText = new HashSet<int>();
            var missingVideos = new HashSet<int>();
            var attentionEvaluations = new List<ListingAttention>();
            foreach (var listing in localListings.Where(listing => attentionShopIds.Contains(listing.ShopId)))
            {
                ListingMediaAudit? mediaAudit = null;
                // A missing or malformed audit leaves mediaAudit null; the evaluation still runs
                // without media data.
                if (mediaAudits.TryGetValue($"listing:{listing.Id}:media-audit", out var serializedAudit) && serializedAudit != null)
                {
                    try { mediaAudit = JsonSerializer.Deserialize<ListingMediaAudit>(serializedAudit); }
                    catch (JsonException) { }
                }
                // A listing with no tag rows is evaluated with an empty list.
                var evaluation = ListingAttention.Evaluate(listing.Title, tags.GetValueOrDefault(listing.Id) ?? [], mediaAudit);
                attentionEvaluations.Add(evaluation);
                if (evaluation.MissingTags) incompleteTags.Add(listing.Id);
                if (evaluation.UnclearTitle) unclearTitles.Add(listing.Id);
                if (evaluation.MissingAltText) missingAltText.Add(listing.Id);
                if (evaluation.MissingVideo) missingVideos.Add(listing.Id);
            }
            // The cards summarise active-shop listings only, matching the loop above.
            AttentionCards = ListingAttentionCards.From(attentionEvaluations);
            ListingsCount = localListings.Count;
            InStockCount = localListings.Count(l => l.Quantity > 0);
            OutOfStockCount = localListings.Count(l => l.Quantity <= 0);
            // Low stock means 1 to 4 units; quantity 0 or below counts as out of stock instead, so
            // the two counts never overlap.
            LowStockCount = localListings.Count(l => l.Quantity > 0 && l.Quantity < 5);
            PendingSyncCount = localListings.Count(l => l.SyncStatus == SyncStatus.LocalModified);

            // A null score fails every comparison, so unscored listings land only in
            // UnscoredCount, never in good, medium or low.
            GoodScoreCount = localListings.Count(l => l.SeoScore >= 80);
            MediumScoreCount = localListings.Count(l => l.SeoScore is >= 60 and < 80);
            LowScoreCount = localListings.Count(l => l.SeoScore < 60);
            UnscoredCount = localListings.Count(l => l.SeoScore == null);
            MissingPhotosCount = localListings.Count(l => !withPhotos.Contains(l.Id));
            IncompleteTagsCount = incompleteTags.Count;
            var scored = localListings.Where(l => l.SeoScore != null).ToList();
            // Scores 70, 85 and 90 average 81.67 and show as "82 / 100"; with no scored listing
            // the dash stays.
            AverageScoreDisplay = scored.Count > 0 ? $"{scored.Average(l => l.SeoScore!.Value):0} / 100" : "—";
            GoodQualityScoreCount = localListings.Count(l => l.QualityScore >= 80);
            MediumQualityScoreCount = localListings.Count(l => l.QualityScore is >= 60 and < 80);
            LowQualityScoreCount = localListings.Count(l => l.QualityScore < 60);
            UnscoredQualityCount = localListings.Count(l => l.QualityScore == null);
            var qualityScored = localListings.Where(l => l.QualityScore != null).ToList();
            QualityAverageScoreDisplay = qualityScored.Count > 0
                ? $"{qualityScored.Average(l => l.QualityScore!.Value):0} / 100" : "—";
            // Coverage is based on the SEO score only, not on the quality score.
            CoverageDisplay = $"{scored.Count} sur {ListingsCount} annonces évaluées";
            CatalogueSummary = ListingsCount == 0
                ? "Importez votre premier catalogue pour commencer."
                : $"{InStockCount} en stock · {OutOfStockCount} en rupture · {LowStockCount} à stock faible";
            // This notice may be replaced further down when a valid Etsy sales snapshot is found.
            DataNotice = ShopsCount == 0
                ? "Mode local · Données de votre catalogue importé. Les visites, ventes et revenus seront disponibles après connexion Etsy."
                : "Vue du catalogue local · Les statistiques de visites, ventes et revenus ne sont pas encore disponibles.";
            LastUpdatedDisplay = $"Actualisé à {DateTime.Now:HH:mm}";

            Priorities.Clear();
            // A listing qualifies on any single problem; unscored ones sort first as -1, then
            // lower stock, then Id, and at most five are kept.
            var priorityListings = localListings
                .Where(l => l.SeoScore == null || l.SeoScore < 80 || l.Quantity < 5 ||
                            !withPhotos.Contains(l.Id) || incompleteTags.Contains(l.Id) ||
                            unclearTitles.Contains(l.Id) ||
                            missingAltText.Contains(l.Id) || missingVideos.Contains(l.Id))
                .OrderBy(l => l.SeoScore ?? -1)
                .ThenBy(l => l.Quantity)
                .ThenBy(l => l.Id)
                .Take(5);
            foreach (var l in priorityListings)
            {
                var reasons = new List<string>();
                // Each pair of checks is exclusive, so a listing gets either "to analyse" or "to
                // improve", and either out of stock or low stock.
                if (l.SeoScore == null) reasons.Add("Analyse SEO à effectuer");
                else if (l.SeoScore < 80) reasons.Add("Référencement à améliorer");
                if (l.Quantity <= 0) reasons.Add("Rupture de stock");
                else if (l.Quantity < 5) reasons.Add("Stock faible");
                if (!withPhotos.Contains(l.Id)) reasons.Add("Photo manquante");
                if (incompleteTags.Contains(l.Id)) reasons.Add("Tags manquants");
                if (unclearTitles.Contains(l.Id)) reasons.Add("Titre à clarifier");
                if (missingAltText.Contains(l.Id)) reasons.Add("Textes alternatifs absents");
                if (missingVideos.Contains(l.Id)) reasons.Add("Vidéo manquante");
                Priorities.Add(new DashboardPriority(l.Id, l.Title,
                    string.Join(" · ", reasons.Select(r => Localization.UiText.Translate(r))),
                    l.SeoScore is null ? "À évaluer" : $"{l.SeoScore}/100"));
            }

            // Construire le dictionnaire d'abord, puis les activités — sans JOIN côté SQL.
            Activities.Clear();
            // Only local listings have titles here, so versions of any other listing are filtered
            // out below.
            var titles = localListings.ToDictionary(l => l.Id, l => l.Title);
            var recentVersions = db.ListingVersions.AsNoTracking()
                .ToList()
                .Where(v => titles.ContainsKey(v.ListingId))
                .OrderByDescending(v => v.CreatedAt)
                .Take(5);
            foreach (var v in recentVersions)
                Activities.Add(new DashboardActivity(titles.GetValueOrDefault(v.ListingId, Localization.UiText.Translate("Annonce supprimée")), $"{v.FieldName} modifié · {v.ChangeSource}", v.CreatedAt.LocalDateTime.ToString("g")));

            // Raised after both collections and ListingsCount are final, so bindings read the new
            // values.
            OnPropertyChanged(nameof(HasPriorities));
            OnPropertyChanged(nameof(HasActivities));
            OnPropertyChanged(nameof(ChartMaximum));

            Highlights.Clear();
            // Missing-photo highlights navigate to the Etsy or CSV listings page depending on
            // whether any connected shop exists.
            var shopSource = ShopsCount > 0 ? "Annonces Etsy" : "Annonces CSV";
            if (MissingPhotosCount > 0) Highlights.Add(new InformationTickerItem($"{MissingPhotosCount} annonce(s) sans photo enregistrée — consulter le catalogue", NavigateCommand, shopSource));
            if (IncompleteTagsCount > 0) Highlights.Add(new InformationTickerItem($"{IncompleteTagsCount} annonce(s) avec des tags incomplets — compléter les tags", ShowAttentionCommand, ListingAttentionFilter.MissingTags));
            if (LowStockCount > 0) Highlights.Add(new InformationTickerItem($"{LowStockCount} annonce(s) à stock faible — vérifier les quantités", NavigateCommand, "stock-faible"));
            if (PendingSyncCount > 0) Highlights.Add(new InformationTickerItem($"{PendingSyncCount} annonce(s) modifiée(s) localement — consulter la synchronisation", NavigateCommand, "Synchronisation"));
            // Shops with a positive Etsy shop id are the only ones checked for a stored sales
            // snapshot.
            foreach (var shop in allShops.Where(s => s.EtsyShopId > 0))
            {
                var rawSales = db.AppSettings.AsNoTracking().FirstOrDefault(setting => setting.Key == EtsySalesStatistics.SettingKey(shop.EtsyShopId))?.Value;
                try
                {
                    var snapshot = rawSales is null ? null : JsonSerializer.Deserialize<EtsySalesSnapshot>(rawSales);
                    // A null snapshot also skips here, because null never equals the shop id.
                    if (snapshot?.ShopId != shop.EtsyShopId || snapshot.Listings is null) continue;
                    // Jamais de repli local : une valeur absente ou négative est invalide.
                    if (snapshot.Listings.Values.All(item => item.Units >= 0))
                    {
                        Highlights.Add(new InformationTickerItem(
                            $"{snapshot.Listings.Values.Sum(item => item.Units):N0} unité(s) payée(s) dans l’historique Etsy · relevé du {snapshot.SyncedAt.LocalDateTime:g}",
                            NavigateCommand, "Annonces Etsy"));
                        // With several valid snapshots each one writes the same notice again.
                        DataNotice = "Catalogue local · Ventes brutes issues du dernier relevé complet Etsy (hors annulations, remboursements non déduits). Visites et revenus non disponibles ici.";
                    }
                }
                catch (JsonException) { }
            }
            var lastSync = db.AppSettings.AsNoTracking().FirstOrDefault(setting => setting.Key == "etsy_last_sync")?.Value;
            // A missing or unparsable setting gives false from TryParse, so the generic sync
            // highlight is shown instead of a date.
            Highlights.Add(new InformationTickerItem(DateTimeOffset.TryParse(lastSync, out var syncDate) ? $"Dernière synchronisation Etsy : {syncDate.LocalDateTime:g}" : "Synchronisation Etsy : consulter la connexion et les données disponibles", NavigateCommand, "Synchronisation"));
        });
    }
}
