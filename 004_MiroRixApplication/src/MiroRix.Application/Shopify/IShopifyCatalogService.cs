/*
 * Immutable records that carry Shopify collection edits and variant data; variant lists and
 * variant-media lists come in pages that pair the items with HasNextPage and EndCursor for
 * cursor-style continuation.
 */
namespace MiroRix.Application.Shopify;

/// <summary>
/// ImageChanged and Image are optional and default to false and null when the caller leaves them
/// out.
/// </summary>
public record ShopifyCollectionDraft(
    string? CollectionId,
    string Title,
    string? DescriptionHtml,
    string? SeoTitle,
    string? SeoDescription,
    string BaseUpdatedAt,
    bool ImageChanged = false,
    ShopifyCollectionImageInput? Image = null);

/// <summary>
/// Taxable defaults to null rather than false, so an unset value stays distinct from an explicit
/// false.
/// </summary>
public record ShopifyVariant(
    string Id,
    string Title,
    string Price,
    string? Sku,
    bool? Taxable = null,
    List<ShopifyMedia>? Media = null,
    bool MediaHasMore = false);

public record ShopifyVariantsPage(
    List<ShopifyVariant> Variants,
    bool HasNextPage,
    string? EndCursor);

public record ShopifyVariantMediaAssociation(
    string ProductId,
    string ProductTitle,
    ShopifyVariant Variant);

public record ShopifyVariantMediaPage(
    List<ShopifyVariantMediaAssociation> Associations,
    bool HasNextPage,
    string? EndCursor);
