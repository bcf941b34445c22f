/*
 * Stores the Shopify catalog for each shop, with a demo flag on both calls, and stores the single
 * current Shopify session, which may be absent.
 */
namespace MiroRix.Application.Shopify;

public interface IShopifyCatalogStore
{
    Task<ShopifyCatalog> LoadAsync(string shop, bool demo = false);
    Task SaveAsync(ShopifyCatalog catalog, bool demo = false);
}

public interface IShopifySessionStore
{
    Task<ShopifySession?> LoadAsync();
    Task SaveAsync(ShopifySession session);
    Task DeleteAsync();
}
