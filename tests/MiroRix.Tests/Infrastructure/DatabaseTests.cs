using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using MiroRix.Application.Etsy;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Database.Repositories;
using MiroRix.Infrastructure.Etsy;
using MiroRix.Infrastructure.Migrations;

namespace MiroRix.Tests.Infrastructure;

public sealed class DatabaseTests : IDisposable
{
    private readonly TestDatabase _database = new();

    public void Dispose() => _database.Dispose();

    [Fact]
    public async Task A_new_file_migrates_to_the_tables_down_drops_and_the_repositories_store_and_read_back()
    {
        using (var db = _database.Create())
        {
            var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'")
                .AsEnumerable().Where(name => !name.StartsWith("sqlite_") && !name.StartsWith("__EF"));
            var dropped = new InitialCreate().DownOperations.OfType<DropTableOperation>().Select(o => o.Name);
            Assert.Equal(dropped.Order(), tables.Order());
            Assert.False(db.Database.HasPendingModelChanges());
        }

        var listings = new ListingRepository(_database.Factory);
        var shop = await listings.GetOrCreateDefaultShopAsync();
        Assert.Equal(shop.Id, (await listings.GetOrCreateDefaultShopAsync()).Id);
        await listings.ImportAsync(shop, [new ListingImportItem(new Listing { Title = "Mug", Price = 12m, Currency = "EUR" },
            ["mug_blanc", "tasse"], ["https://img/1.jpg", "", "https://img/2.jpg"], [("Couleur", "Blanc")])]);
        var mug = Assert.Single(await listings.GetAllAsync());
        await listings.UpdateAsync(mug.Id, new ListingUpdateInput("Mug blanc", "", 14m, 2, ["mug blanc"]), "manuel");

        Assert.Equal(("Mug blanc", 14m, shop.Id), ((await listings.GetByIdAsync(mug.Id))!.Title, (await listings.GetByIdAsync(mug.Id))!.Price, mug.ShopId));
        Assert.Equal(["mug blanc"], (await listings.GetTagsAsync(mug.Id)).Select(t => t.Value));
        Assert.Equal(["https://img/1.jpg", "https://img/2.jpg"], (await listings.GetImagesAsync(mug.Id)).Select(i => i.Url));
        Assert.Equal(["Description", "Prix", "Stock", "Tags", "Titre"],
            (await new ListingVersionRepository(_database.Factory).GetForListingAsync(mug.Id)).Select(v => v.FieldName).Order());

        var settings = new AppSettingRepository(_database.Factory);
        await settings.SetAsync("ui_language", "fr");
        await settings.SetAsync("ui_language", "de");
        Assert.Equal("de", await settings.GetAsync("ui_language"));
        Assert.Null(await settings.GetAsync("absent"));

        // Orders are written by the Etsy order sync and read by the order repository.
        var etsyShop = new EtsyShopData(77, "Atelier", "EUR");
        var orderSync = new EtsyOrderSync(_database.Create);
        var through = DateTimeOffset.UtcNow;
        EtsyOrderData Receipt(long id, string status) => new(id, 77, status, 26m, "EUR", 5, "Alice", through,
            [new EtsyOrderItemData(900, "Mug", 2, 13m, "Couleur: Blanc")], IsPaid: true, ShippingAddress: "1 rue des Lilas", BuyerMessage: "Merci");
        Assert.Equal(new EtsyOrderSyncResult(2, 0, 2), await orderSync.ApplyAsync(etsyShop, [Receipt(1, "paid"), Receipt(2, "paid")], synchronizedThrough: through));
        Assert.Equal(new EtsyOrderSyncResult(0, 1, 2), await orderSync.ApplyAsync(etsyShop, [Receipt(1, "paid"), Receipt(2, "completed")]));
        Assert.Equal(through, await orderSync.LastSyncAsync(77));

        var storedShop = (await listings.GetShopByEtsyIdAsync(77))!;
        var orders = await new OrderRepository(_database.Factory).GetOrdersAsync(storedShop.Id);
        var order = orders.Single(o => o.RemoteId == 2);
        Assert.Equal(("completed", "1 rue des Lilas", "Merci"), (order.Status, order.ShippingAddress, order.BuyerMessage));
        Assert.Equal("completed", JsonSerializer.Deserialize<EtsyOrderData>(order.EtsyReceiptJson!)!.Status);
        var item = Assert.Single(await new OrderRepository(_database.Factory).GetItemsAsync(order.Id));
        Assert.Equal(("Mug", 2, 13m, "Couleur: Blanc"), (item.Title, item.Quantity, item.UnitPrice, item.VariationOptions));
    }
}
