/*
 * Uploads a video stream, together with its file name, MIME type and length, to a product, and
 * pages through variant media by cursor.
 */
namespace MiroRix.Application.Shopify;

public interface IShopifyProductVideoGateway
{
    Task UploadProductVideoAsync(ShopifySession session, string productId, string filename, string mimeType, Stream stream, long length, CancellationToken ct);
}

public interface IShopifyVariantMediaGateway
{
    Task<ShopifyVariantMediaPage> VariantMediaAsync(ShopifySession session, string? cursor, CancellationToken ct);
}
