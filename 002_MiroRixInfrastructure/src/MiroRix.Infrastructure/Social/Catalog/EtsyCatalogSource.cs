/*
 * Serves product listings from the local database as a product catalog. Each member opens its own
 * short-lived context from the factory, so no database state is kept between calls. SearchAsync
 * filters and pages the active shop's listings and gives each one a primary image. GetAsync builds
 * a full snapshot of one listing and tags it with ShopKey, which reads the active shop again.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Infrastructure.Database;
using MiroRix.Application.Social;

namespace MiroRix.Infrastructure.Social.Catalog;

/// <summary>
/// SKU-каталог = выгрузка активного магазина из локальной БД. Товары
/// синхронизированы активными — фильтра по State не применяем. ShopKey —
/// "etsy:{EtsyShopId активного магазина}", без активного магазина — "etsy".
/// </summary>
public sealed class EtsyCatalogSource : IProductCatalogSource
{
    private readonly Func<AppDbContext> _contextFactory;

    public EtsyCatalogSource(Func<AppDbContext> contextFactory) => _contextFactory = contextFactory;

    public string ShopKey
    {
        get
        {
            using var db = _contextFactory();
            var shop = db.Shops.AsNoTracking().FirstOrDefault(s => s.IsActive);
            return shop is null ? "etsy" : $"etsy:{shop.EtsyShopId}";
        }
    }

    public async Task<ProductPage> SearchAsync(ProductQuery query, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        var q = db.Listings.AsNoTracking()
                   .Where(l => db.Shops.Any(s => s.Id == l.ShopId && s.IsActive));
        if (!string.IsNullOrWhiteSpace(query.Search))
            q = q.Where(l => l.Title.Contains(query.Search));
        // The whole filtered set is loaded newest id first, so its Count is the total and paging
        // happens in memory; for example, 25 matches with Skip 20 and Take 10 give 5 items and a
        // total of 25.
        var filtered = await q.OrderByDescending(l => l.Id).ToListAsync(ct);
        var pageSlice = filtered.Skip(query.Skip).Take(query.Take).ToList();
        var ids = pageSlice.Select(l => l.Id).ToList();
        // Images are fetched only for the page's ids, and the lowest Rank per listing becomes its
        // primary image; a listing with no image gets null from GetValueOrDefault.
        var primaryImages = (await db.ListingImages.AsNoTracking()
                .Where(i => ids.Contains(i.ListingId))
                .ToListAsync(ct))
            .GroupBy(i => i.ListingId)
            .ToDictionary(g => g.Key, g => g.OrderBy(i => i.Rank).First().Url);
        var items = pageSlice.Select(l => new ProductListItem(
            l.Id.ToString(), l.Title, l.Price, l.Currency,
            primaryImages.GetValueOrDefault(l.Id), l.State)).ToList();
        return new ProductPage(items, filtered.Count);
    }

    public async Task<ProductSnapshot?> GetAsync(string productId, CancellationToken ct = default)
    {
        // A non-numeric id returns null before any database work.
        if (!int.TryParse(productId, out var id))
            return null;
        await using var db = _contextFactory();
        var listing = await db.Listings.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == id, ct);
        if (listing is null) return null;
        var images = (await db.ListingImages.AsNoTracking()
                .Where(i => i.ListingId == id)
                .ToListAsync(ct))
            .OrderBy(i => i.Rank)
            .Select(i => new ProductImageRef(i.Url, null, null, null))
            .ToList();
        // Reading ShopKey opens a second context, and a listing without a RemoteId gets no web
        // link.
        return new ProductSnapshot(
            ShopKey,
            productId,
            listing.Title,
            listing.Description,
            listing.Price,
            listing.Currency,
            listing.RemoteId is { } r ? $"https://www.etsy.com/listing/{r}" : null,
            images,
            DateTimeOffset.UtcNow);
    }
}
