using MiroRix.Domain.Entities;

namespace MiroRix.Domain.Interfaces;

/// <summary>
/// Competitors belong to one of our shops through ShopId, while their listings are addressed by
/// competitor id. Calling UpsertAsync again refreshes the existing row rather than adding one, and
/// ReplaceListingsAsync with an empty set leaves the competitor with no listings.
/// </summary>
public interface ICompetitorRepository
{
    /// <summary>List the connected shop's tracked competitors, most recently tracked first.</summary>
    Task<List<Competitor>> GetAllAsync(int shopId);

    /// <summary>Listings imported from one competitor, newest snapshot first.</summary>
    Task<List<CompetitorListing>> GetListingsAsync(int competitorId);

    /// <summary>
    /// Add a competitor shop to track, or refresh it if already tracked. Dedupes on the
    /// competitor's Etsy shop id when known, otherwise on the shop name (case-insensitive),
    /// so clicking Track twice never creates two rows for the same shop.
    /// </summary>
    Task<Competitor> UpsertAsync(int shopId, string competitorShopName, long? etsyCompetitorShopId, int? publicListingsCount);

    /// <summary>
    /// Replace a competitor's listing snapshots with a freshly imported set in one atomic
    /// operation — unstock listings that vanished since the last sync disappear exactly.
    /// The import is a full snapshot, never a delta, so this delete-then-insert semantic is
    /// what actually keeps the data telling the truth instead of accumulating ghosts.
    /// </summary>
    Task ReplaceListingsAsync(int competitorId, IEnumerable<(long EtsyListingId, string? Title, decimal? Price, string? Url)> listings);
}
