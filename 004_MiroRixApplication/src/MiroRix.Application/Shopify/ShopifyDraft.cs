namespace MiroRix.Application.Shopify;

/// <summary>
/// One user's pending edit to a Shopify product.
///
/// The <see cref="BaseUpdatedAt"/> is the product's <c>UpdatedAt</c> at
/// edit time.
/// </summary>
public record ShopifyDraft(
    string ProductId,
    string Title,
    string DescriptionHtml,
    string SeoTitle,
    string SeoDescription,
    string[] Tags,
    string BaseUpdatedAt,
    DateTimeOffset SavedAt,
    List<ShopifyVariantSkuDraft>? VariantSkus = null,
    string? Status = null,
    List<ShopifyVariantPriceDraft>? VariantPrices = null);

/// <summary>Per-variant SKU edit stored on a draft.</summary>
public record ShopifyVariantSkuDraft(string VariantId, string Sku);

/// <summary>Per-variant price edit stored on a draft.</summary>
public record ShopifyVariantPriceDraft(string VariantId, string Price);
