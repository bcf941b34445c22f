using MiroRix.Application.Shopify;

namespace MiroRix.Tests.Shopify;

public sealed class ShopifyBulkEditTests
{
    private const string Location = "gid://shopify/Location/7";

    private static ShopifyProduct Product(int variants) => ShopifySeoTests.Product(1, "Mug bleu", "Mug bleu") with
    {
        Tags = ["promo", "Grès"],
        Variants = Enumerable.Range(1, variants).Select(i => new ShopifyVariant("gid://shopify/ProductVariant/" + i, "V" + i, i == 1 ? "19.99" : "10.00", "SKU" + i)).ToList(),
    };

    private static List<ShopifyInventoryRow> Rows(ShopifyProduct product, bool tracked = true) => product.Variants
        .Select(v => new ShopifyInventoryRow(product.Id, product.Title, v.Id, v.Title, v.Sku, tracked, Location, "Atelier", 4, 4, 0, 0, InventoryItemId: "gid://shopify/InventoryItem/" + v.Id[^1])).ToList();

    [Fact]
    public void Plan_rewrites_fields_tags_prices_and_splits_stock_changes_into_batches()
    {
        var product = Product(300);
        var change = ShopifyBulkEditPlanner.Plan(product, null, new ShopifyBulkEditInput(
            SeoTitleTemplate: "{title} · {sku}", TagsToAdd: "fait main, grès", TagsToRemove: "promo", PricePercent: "10", CurrencyCode: "EUR",
            SearchText: "bleu", ReplacementText: "vert", ReplaceTitle: true, StockDelta: -3, StockLocationId: Location), Rows(product))!;

        Assert.Equal(("Mug bleu", "Mug vert", "Mug bleu · SKU1"), (change.BeforeTitle, change.AfterTitle, change.Draft.SeoTitle));
        Assert.Equal(["Grès", "fait main"], change.Draft.Tags);
        Assert.Equal("titre, titre SEO, tags, prix variantes, stocks variantes", change.ChangedFields);
        Assert.Equal(["21.99", "11.00"], change.Draft.VariantPrices!.Take(2).Select(p => p.Price));
        Assert.Equal([250, 50], change.InventoryAdjustments!.Select(b => b.Changes.Count));
        Assert.All(change.InventoryAdjustments!.SelectMany(b => b.Changes), c => Assert.Equal((4, -3, Location), (c.CurrentAvailable, c.Delta, c.LocationId)));
        Assert.NotEqual(change.InventoryAdjustments![0].IdempotencyKey, change.InventoryAdjustments[1].IdempotencyKey);
    }

    [Fact]
    public void Plan_refuses_what_Shopify_would_not_take_and_skips_no_op()
    {
        var product = Product(2);
        Assert.Null(ShopifyBulkEditPlanner.Plan(product, null, new ShopifyBulkEditInput(TagsToAdd: "GRÈS")));
        foreach (var (input, rows) in new (ShopifyBulkEditInput, List<ShopifyInventoryRow>?)[]
        {
            (new(PriceAdjustment: "1", PricePercent: "5"), null),
            (new(PricePercent: "-100"), null),
            (new(SeoTitleTemplate: new string('x', 71)), null),
            (new(StockDelta: 2, StockLocationId: Location), Rows(product, tracked: false)),
            (new(StockDelta: -5, StockLocationId: Location), Rows(product)),
            (new(CollectionId: "gid://shopify/Collection/9", CollectionTitle: "Soldes", CollectionIsSmart: true), null),
        })
            Assert.Throws<ArgumentException>(() => ShopifyBulkEditPlanner.Plan(product, null, input, rows, []));
    }
}
