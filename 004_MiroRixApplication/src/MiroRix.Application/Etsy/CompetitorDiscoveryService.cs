using MiroRix.Application.SEO;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Application.Etsy;

/// <summary>
/// Auto-découverte des boutiques concurrentes via la recherche publique Etsy
/// (SearchListings côté serveur). Le focus keyword de chaque annonce de l'utilisateur
/// sert de requête ; les résultats sont regroupés par boutique, en excluant sa propre boutique.
/// </summary>
public sealed class CompetitorDiscoveryService
{
    private readonly IListingRepository Listings;
    private readonly ICompetitorRepository Competitors;
    private readonly IEtsyGateway Gateway;
    private readonly IAppSettingRepository Settings;

    /// <summary>Nombre maximum de focus keywords interrogés en une passe.</summary>
    private const int MaxKeywords = 5;

    /// <summary>Nombre maximum d'annonces de l'utilisateur scannées pour extraire des mots-clés.</summary>
    private const int MaxOwnListingsScanned = 10;

    public CompetitorDiscoveryService(IListingRepository listings, ICompetitorRepository competitors, IEtsyGateway gateway, IAppSettingRepository settings)
    {
        this.Listings = listings;
        this.Competitors = competitors;
        this.Gateway = gateway;
        this.Settings = settings;
    }

    /// <summary>
    /// Interroge Etsy avec les focus keywords de l'utilisateur, regroupe les résultats par
    /// boutique (hors la sienne) et persiste le tout comme concurrents découverts.
    /// </summary>
    public async Task<CompetitorDiscoveryResult> DiscoverAsync(CancellationToken ct = default)
    {
        string? baseUrl = await Settings.GetAsync("etsy_gateway_url");
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("Configurez d'abord le serveur de connexion Etsy (page Synchronisation) avant de rechercher des concurrents.");
        }
        // Throws UriFormatException if the stored setting is not an absolute URI, before any
        // listing is read.
        Uri backend = new(baseUrl);

        Shop shop = await Listings.GetActiveShopAsync() ?? await Listings.GetOrCreateDefaultShopAsync();
        List<string> keywords = await OwnFocusKeywordsAsync();
        if (keywords.Count == 0)
        {
            throw new InvalidOperationException("Aucun mot-clé exploitable trouvé dans vos annonces : ajoutez des tags avant de rechercher des concurrents.");
        }

        Dictionary<long, List<EtsyCompetitorListingData>> byShop = new();
        foreach (string keyword in keywords)
        {
            ct.ThrowIfCancellationRequested();
            EtsyCompetitorSearchPage page = await Gateway.SearchActiveListingsAsync(backend, keyword, 0, ct);
            foreach (EtsyCompetitorListingData listing in page.Results)
            {
                // Skips the user's own shop, matched by its Etsy shop id.
                if (listing.ShopId == shop.EtsyShopId) { continue; }
                if (!byShop.TryGetValue(listing.ShopId, out List<EtsyCompetitorListingData>? shopListings))
                {
                    byShop[listing.ShopId] = shopListings = new();
                }
                // No dedupe by ListingId: a listing returned for two keywords is stored and
                // counted twice.
                shopListings.Add(listing);
            }
        }

        foreach ((long remoteId, List<EtsyCompetitorListingData> shopListings) in byShop)
        {
            Competitor competitor = await Competitors.UpsertAsync(shop.Id, $"Boutique Etsy #{remoteId}", remoteId, shopListings.Count);
            // Replaces the competitor's stored listings with this pass's results only.
            await Competitors.ReplaceListingsAsync(competitor.Id, shopListings.Select(l => (l.ListingId, l.Title, (decimal?)l.Price, (string?)null)));
        }

        // Example: three shops with 4, 2 and 1 listings give (3, 7).
        return new CompetitorDiscoveryResult(byShop.Count, byShop.Values.Sum(l => l.Count));
    }

    /// <summary>Focus keyword enregistré de chaque annonce de l'utilisateur (fallback titre/premier tag).</summary>
    private async Task<List<string>> OwnFocusKeywordsAsync()
    {
        List<Listing> listings = await Listings.GetAllAsync();
        List<string> keywords = new();
        // Only the first 10 listings are scanned, and deduplication happens afterwards, so fewer
        // than 5 keywords can come back.
        foreach (Listing listing in listings.Take(MaxOwnListingsScanned))
        {
            List<ListingTag> tags = await Listings.GetTagsAsync(listing.Id);
            string? chosen = await Settings.GetAsync($"listing:{listing.Id}:focus");
            // Falls back to the title and tags when no focus keyword is saved for the listing.
            if (string.IsNullOrWhiteSpace(chosen)) { chosen = SeoScoringService.ChooseDefaultFocus(listing.Title, tags.Select(t => t.Value)); }
            if (!string.IsNullOrWhiteSpace(chosen)) { keywords.Add(chosen); }
        }
        // Case-insensitive dedupe keeps the first spelling seen: "Mug" and "mug" become "Mug".
        return keywords.Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxKeywords).ToList();
    }
}
