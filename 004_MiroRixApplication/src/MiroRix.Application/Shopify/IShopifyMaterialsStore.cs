/*
 * Loads and saves the materials snapshot for a shop; both calls accept a cancellation token.
 */
namespace MiroRix.Application.Shopify;

public interface IShopifyMaterialsStore
{
    Task<ShopifyMaterialsSnapshot> LoadAsync(string shop, CancellationToken ct = default);
    Task SaveAsync(string shop, ShopifyMaterialsSnapshot snapshot, CancellationToken ct = default);
}
