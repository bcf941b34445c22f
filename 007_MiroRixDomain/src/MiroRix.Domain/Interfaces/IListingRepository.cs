/*
 * Defines the listing data contract: the ListingUpdateInput edit record plus repository methods to
 * read listings by catalog with their tags, images and variations, import and edit listings, save
 * and fetch SEO audits, record bulk changes and mark listings synced. The last three members carry
 * default bodies, so implementers may leave them out.
 */
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;

namespace MiroRix.Domain.Interfaces;

/// <summary>
/// Sku and Materials default to null, so callers may pass only the five required values.
/// </summary>
public record ListingUpdateInput(
    string Title,
    string Description,
    decimal Price,
    int Quantity,
    List<string> Tags,
    string? Sku = null,
    string? Materials = null);

public interface IListingRepository
{
    Task<List<Listing>> GetAllAsync();
    Task<List<Listing>> GetByCatalogAsync(ListingCatalog catalog);
    Task<int> DeleteCsvCatalogAsync();
    Task<Listing?> GetByIdAsync(int id);
    Task<List<ListingTag>> GetTagsAsync(int listingId);
    Task<List<ListingImage>> GetImagesAsync(int listingId);
    /// <summary>
    /// Loads images for many listings in a single query.
    /// </summary>
    Task<List<ListingImage>> GetImagesForListingsAsync(IReadOnlyCollection<int> listingIds);
    Task<List<ListingVariation>> GetVariationsAsync(int listingId);
    Task<int> CountAsync();
    Task<int> CountPendingSyncAsync();
    Task<Shop> GetOrCreateDefaultShopAsync();
    Task<Shop?> GetActiveShopAsync();
    /// <summary>Replaces all stored listings with the supplied import items. Bulk operation — wraps in a transaction.</summary>
    Task<int> ImportAsync(Shop shop, IEnumerable<ListingImportItem> items);
    Task UpdateAsync(int listingId, ListingUpdateInput input, string changeSource);
    Task<SeoAudit> SaveSeoAuditAsync(
        int listingId,
        int seoScore,
        int? qualityScore,
        int? seoCoverage,
        int? qualityCoverage,
        List<(string Code, string Message, string Severity)> suggestions);
    Task<SeoAudit?> GetLatestAuditAsync(int listingId);
    Task ApplyBulkChangeAsync(int listingId, string fieldName, string? oldValue, string? newValue, string changeSource);
    Task DeleteAsync(int listingId);
    Task<Listing> DuplicateAsync(int listingId);
    Task MarkSyncedAsync(int listingId);
    /// <summary>
    /// Default body delegates to GetAllAsync unless an implementer overrides it.
    /// </summary>
    Task<List<Listing>> GetAllStoredAsync() => GetAllAsync();
    /// <summary>
    /// Callers get NotSupportedException unless the implementation overrides this default.
    /// </summary>
    Task DeleteImageAsync(int listingId, int imageId) => throw new NotSupportedException();
    /// <summary>
    /// Default body ignores etsyShopId and returns the active shop.
    /// </summary>
    Task<Shop?> GetShopByEtsyIdAsync(long etsyShopId) => GetActiveShopAsync();
}
