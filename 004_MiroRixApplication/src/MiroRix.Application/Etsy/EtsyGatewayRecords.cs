/*
 * Immutable records holding shop, listing and paged-listing data; each listing carries a media
 * audit type from the SEO namespace.
 */
using MiroRix.Application.SEO;

namespace MiroRix.Application.Etsy;

public record EtsyShopData(long RemoteId, string Name, string Currency);

/// <summary>
/// The last three fields default to null, so callers may omit them.
/// </summary>
public record EtsyListingData(
    long RemoteId,
    long ShopId,
    string Title,
    string Description,
    decimal Price,
    string Currency,
    int Quantity,
    string State,
    List<string> Tags,
    string Materials,
    string Reference,
    DateTimeOffset? UpdatedAt,
    ListingMediaAudit Media,
    long? ShopSectionId = null,
    long? Views = null,
    string? Language = null);

/// <summary>
/// Count is a separate value, not derived from Results.
/// </summary>
public record EtsyListingPage(int Count, List<EtsyListingData> Results);
