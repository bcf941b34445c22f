namespace MiroRix.Application.Shopify;

/// <summary>A single discount from Shopify.</summary>
public sealed record ShopifyDiscount(
    string Id,
    string Title,
    string Status,
    string Type,
    DateTimeOffset StartsAt,
    DateTimeOffset? EndsAt,
    string Summary,
    int? UsageCount,
    string? Code);

/// <summary>A page of discounts plus paging info for load-more-style fetching.</summary>
public sealed record ShopifyDiscountsPage(
    List<ShopifyDiscount> Discounts,
    bool HasNextPage,
    string? EndCursor);
