namespace MiroRix.Application.Shopify;

public interface IShopifyProductVariantsGateway
{
    /// <summary>
    /// Variants are fetched one product at a time, paged by a nullable cursor.
    /// </summary>
    Task<ShopifyVariantsPage> ProductVariantsAsync(ShopifySession session, string productId, string? cursor, CancellationToken ct);
}

public interface IShopifyProductImageCopyGateway
{
    /// <summary>Copie un media Shopify existant en l’attachant au produit. Shopify
    /// expose une mutation unitaire ; l’appelant applique donc le plafond d’images
    /// et respecte explicitement les limites de débit.</summary>
    Task CopyImageToProductAsync(ShopifySession session, string productId, string sourceUrl, string alt, CancellationToken ct);
}

public interface IShopifyProductMediaOrderingGateway
{
    /// <summary>
    /// All moves for one product are sent together in a single reorder call.
    /// </summary>
    Task ReorderProductMediaAsync(ShopifySession session, string productId, IReadOnlyList<ShopifyProductMediaMove> moves, CancellationToken ct);
}

public interface IShopifyProductDetailGateway
{
    Task<ShopifyProduct> ProductDetailAsync(ShopifySession session, string productId, CancellationToken ct);
}
