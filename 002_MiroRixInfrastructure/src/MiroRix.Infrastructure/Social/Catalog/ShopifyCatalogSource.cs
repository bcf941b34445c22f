/*
 * Answers product search and detail requests from a locally stored catalog, loaded anew on each
 * call from the store by shop domain and demo flag. SearchAsync filters by title and collection,
 * sorts by title and pages the result. GetAsync builds a snapshot with the still images, the
 * lowest variant price and a public product URL.
 */
using System.Globalization;
using MiroRix.Application.Shopify;
using MiroRix.Application.Social;

namespace MiroRix.Infrastructure.Social.Catalog;

/// <summary>
/// Adapteur <see cref="IProductCatalogSource"/> sur le catalogue Shopify local. Lit les fiches
/// Shopify déjà synchronisées (produits + images CDN + canonique) sans aucun appel réseau.
/// </summary>
public sealed class ShopifyCatalogSource : IProductCatalogSource
{
    private readonly IShopifyCatalogStore _store;
    // Boutique et mode démo sont résolus à chaque appel (l'utilisateur peut changer l'un ou
    // l'autre, ou activer la démo, sans redémarrer l'application).
    private readonly Func<string> _shopDomainProvider;
    private readonly Func<bool> _demoProvider;

    public ShopifyCatalogSource(IShopifyCatalogStore store, Func<string> shopDomainProvider, Func<bool>? demoProvider = null)
    {
        _store = store;
        _shopDomainProvider = shopDomainProvider;
        _demoProvider = demoProvider ?? (static () => false);
    }

    /// <summary>
    /// A null domain becomes "", so demo mode with no domain gives the ShopKey "demo:".
    /// </summary>
    private string ShopDomain => _shopDomainProvider() ?? "";
    private bool IsDemo => _demoProvider();

    public string ShopKey => (IsDemo ? "demo:" : "") + ShopDomain;

    public async Task<ProductPage> SearchAsync(ProductQuery query, CancellationToken ct = default)
    {
        var catalog = await _store.LoadAsync(ShopDomain, IsDemo);
        // A missing stored catalog yields an empty page with a total of 0 rather than null.
        if (catalog is null) return new ProductPage([], 0);

        IEnumerable<ShopifyProduct> products = catalog.Products;
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            products = products.Where(p => p.Title.Contains(query.Search, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(query.CollectionId))
        {
            products = products.Where(p => p.Collections.Any(c => c.Id == query.CollectionId));
        }

        // The total counts every match before paging, so 25 matches with Skip 20 and Take 10 give
        // 5 items and a total of 25.
        var ordered = products.OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        var page = ordered.Skip(query.Skip).Take(query.Take)
            .Select(p => new ProductListItem(p.Id, p.Title, MinPrice(p), catalog.CurrencyCode, PrimaryImageUrl(p), p.Status))
            .ToList();
        return new ProductPage(page, ordered.Count);
    }

    public async Task<ProductSnapshot?> GetAsync(string productId, CancellationToken ct = default)
    {
        var catalog = await _store.LoadAsync(ShopDomain, IsDemo);
        var product = catalog?.Products.FirstOrDefault(p => p.Id == productId);
        if (product is null) return null;

        // Keeps media with a non-blank URL whose kind does not contain "VIDEO", in stored order.
        // This is the same rule PrimaryImageUrl uses, so a product's list image is the first image
        // of its snapshot.
        var images = product.Media
            .Where(m => !string.IsNullOrWhiteSpace(m.Url) && !IsVideo(m.Kind))
            .Select(m => new ProductImageRef(m.Url!, m.Alt, m.Width, m.Height))
            .ToList();

        // catalog cannot be null here, since a product was found in it.
        return new ProductSnapshot(ShopKey, product.Id, product.Title, product.SeoDescription, MinPrice(product),
            catalog!.CurrencyCode, PublicUrl(product), images, DateTimeOffset.UtcNow);
    }

    private static bool IsVideo(string kind) => kind.Contains("VIDEO", StringComparison.OrdinalIgnoreCase);

    private static string? PrimaryImageUrl(ShopifyProduct product)
        => product.Media.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Url) && !IsVideo(m.Kind))?.Url;

    /// <summary>Lien canonique officiel fourni par Shopify, sinon l'URL publique <c>boutique/products/handle</c>.</summary>
    private string? PublicUrl(ShopifyProduct product)
    {
        if (!string.IsNullOrWhiteSpace(product.OnlineStoreUrl)) return product.OnlineStoreUrl;
        if (string.IsNullOrWhiteSpace(product.Handle)) return null;
        return $"https://{ShopDomain}/products/{Uri.EscapeDataString(product.Handle!.Trim())}";
    }

    // Prix : le plus bas des variantes (prix d'appel le plus représentatif d'un produit).
    private static decimal? MinPrice(ShopifyProduct product)
    {
        decimal? min = null;
        foreach (var v in product.Variants)
        {
            // Prices that fail to parse are skipped, so "25.00", "19.90" and "abc" give 19.90, and
            // no parsable price at all gives null.
            if (decimal.TryParse(v.Price, NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
            {
                min = min is null ? price : Math.Min(min.Value, price);
            }
        }
        return min;
    }
}
