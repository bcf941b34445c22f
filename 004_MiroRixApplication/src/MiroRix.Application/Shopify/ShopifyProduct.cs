namespace MiroRix.Application.Shopify;

/// <summary>
/// Every string and list defaults to empty, so members an initializer leaves out read as "" or []
/// rather than null; only PublishedAt can be null.
/// </summary>
public record ShopifyProduct
{
    public string Id                  { get; init; } = "";
    public string Title               { get; init; } = "";
    public string Handle              { get; init; } = "";
    /// <summary>Shopify product status: ACTIVE, DRAFT, or ARCHIVED.</summary>
    public string Status              { get; init; } = "";
    public string DescriptionHtml     { get; init; } = "";
    public string SeoTitle            { get; init; } = "";
    public string SeoDescription      { get; init; } = "";
    public string[] Tags              { get; init; } = [];
    /// <summary>
    /// ShopifyDraft stores this value as its BaseUpdatedAt at edit time, so both must keep the same
    /// string form.
    /// </summary>
    public string UpdatedAt           { get; init; } = "";
    /// <summary>Storefront URL of the published product, e.g.
    /// "https://example-store.myshopify.com/products/my-handle".</summary>
    public string OnlineStoreUrl      { get; init; } = "";
    public string? PublishedAt        { get; init; }

    public List<ShopifyMedia>      Media       { get; init; } = [];
    public List<ShopifyCollection> Collections { get; init; } = [];
    /// <summary>Variants of the product.</summary>
    public List<ShopifyVariant>    Variants    { get; init; } = [];

    // Pagination flags: true when Shopify reported more items for these
    // sub-collections than were fetched.
    public bool MediaHasMore       { get; init; }
    public bool CollectionsHasMore { get; init; }
    public bool VariantsHasMore    { get; init; }
}
