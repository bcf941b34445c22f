/*
 * Loads and saves a Shopify inventory snapshot, keyed by shop.
 */
namespace MiroRix.Application.Shopify;

public interface IShopifyInventoryStore
{
    Task<ShopifyInventorySnapshot> LoadAsync(string shop);
    Task SaveAsync(string shop, ShopifyInventorySnapshot snapshot);
}
