namespace MiroRix.Application.Shopify;

/// <summary>
/// Pagination result returned by <see cref="IShopifyGateway.ProductCollectionsAsync"/>.
/// </summary>
public record ShopifyProductCollectionsPage(
    List<ShopifyCollection> Collections,
    bool HasNextPage,
    string? EndCursor);

/// <summary>
/// Lightweight product reference returned as part of <see cref="ShopifyCollectionDetail.Products"/>.
/// </summary>
public record ShopifyCollectionProduct(
    string Id,
    string Title,
    string Status,
    string? ImageUrl)
{
    /// <summary>
    /// Anything other than "ACTIVE", compared case-insensitively, counts as inactive, so "active"
    /// is active while "DRAFT", "ARCHIVED", an empty string or a null Status all count as inactive.
    /// A new status value is therefore treated as inactive until it is added here.
    /// </summary>
    public bool IsInactive => !string.Equals(Status, "ACTIVE", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Featured image of a collection.
/// </summary>
public record ShopifyCollectionImage(
    string Id,
    string Url,
    string? AltText,
    int? Width = null,
    int? Height = null);

/// <summary>
/// Image input for collection mutations. <see cref="Id"/> set means "update existing";
/// otherwise a new image is created from <see cref="Src"/>.
/// </summary>
public record ShopifyCollectionImageInput(
    string Src,
    string AltText,
    string? Id = null);

/// <summary>
/// Full, write-ready collection payload.
/// </summary>
public record ShopifyCollectionDetail(
    string Id,
    string Title,
    string Handle,
    string? DescriptionHtml,
    string? SeoTitle,
    string? SeoDescription,
    string UpdatedAt,
    int ProductsCount,
    bool IsSmart,
    List<ShopifyCollectionProduct> Products,
    bool ProductsHasMore,
    string? ProductsEndCursor,
    ShopifyCollectionImage? Image = null);
