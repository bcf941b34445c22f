using MiroRix.Application.Etsy;
using MiroRix.Application.Listings;
using MiroRix.Application.SEO;
using MiroRix.Domain.Enums;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Database.Repositories;
using MiroRix.Infrastructure.Etsy;

namespace MiroRix.Tests.Infrastructure;

public sealed class EtsyCatalogSyncTests : IDisposable
{
    private static readonly EtsyShopData Shop = new(77, "Atelier", "EUR");
    private static readonly DateTimeOffset Monday = new(2026, 11, 2, 9, 0, 0, TimeSpan.Zero);
    private readonly TestDatabase _database = new();
    private readonly ListingRepository _listings;
    private readonly EtsyCatalogSync _sync;

    public EtsyCatalogSyncTests()
    {
        _listings = new ListingRepository(_database.Factory);
        _sync = new EtsyCatalogSync(_database.Create);
    }

    public void Dispose() => _database.Dispose();

    private static EtsyListingData Remote(long id, string title, DateTimeOffset updatedAt) => new(
        id, 77, title, "Une description.", 12m, "EUR", 3, "active", ["mug_blanc", "tasse"], "céramique", "REF-" + id, updatedAt,
        new ListingMediaAudit { Photos = [new(Url: "https://img/" + id + "-1.jpg"), new(Url: "https://img/" + id + "-2.jpg")] },
        ShopSectionId: 5);

    private Task<EtsySyncResult> ApplyAsync(params EtsyListingData[] listings) =>
        _sync.ApplyAsync(Shop, [.. listings], Monday.AddHours(1), "listings_r transactions_r", new Dictionary<long, string> { [5] = "Mugs" });

    [Fact]
    public async Task Resync_keeps_a_locally_modified_listing_and_disconnect_brings_back_the_csv_catalogue()
    {
        var csv = await _listings.GetOrCreateDefaultShopAsync();
        Assert.Equal(new EtsySyncResult(2, 0, 0, 0, 2), await ApplyAsync(Remote(1, "Mug", Monday), Remote(2, "Bol", Monday)));

        Assert.Equal(77, (await _listings.GetActiveShopAsync())!.EtsyShopId);
        var mug = (await _listings.GetByCatalogAsync(ListingCatalog.Connected)).Single(l => l.RemoteId == 1);
        Assert.Equal(("Mugs", SyncStatus.Synced), (mug.SectionId, mug.SyncStatus));
        Assert.NotNull(mug.SeoScore);
        Assert.Equal(["mug blanc", "tasse"], (await _listings.GetTagsAsync(mug.Id)).Select(t => t.Value));
        Assert.Equal(2, (await _listings.GetImagesAsync(mug.Id)).Count);

        // A local edit, then both listings changed on Etsy: the edit stays and counts as a conflict.
        var settings = new AppSettingRepository(_database.Factory);
        await new ListingEditService(_listings, settings).SaveAsync(mug.Id, new ListingUpdateInput("Mug édité", "", 12m, 3, ["mug"]));
        Assert.Equal(new EtsySyncResult(0, 1, 1, 1, 2),
            await ApplyAsync(Remote(1, "Mug Etsy", Monday.AddDays(1)), Remote(2, "Bol Etsy", Monday.AddDays(1))));
        var stored = await _listings.GetAllAsync();
        Assert.Equal(("Mug édité", SyncStatus.LocalModified), stored.Where(l => l.RemoteId == 1).Select(l => (l.Title, l.SyncStatus)).Single());
        Assert.Equal(["mug"], (await _listings.GetTagsAsync(mug.Id)).Select(t => t.Value));
        Assert.Equal("Bol Etsy", stored.Single(l => l.RemoteId == 2).Title);
        Assert.NotNull(await settings.GetAsync("etsy_last_sync"));

        await _sync.DisconnectAsync();
        Assert.Equal(csv.Id, (await _listings.GetActiveShopAsync())!.Id);
        Assert.Equal(2, (await _listings.GetByCatalogAsync(ListingCatalog.Connected)).Count);
    }
}
