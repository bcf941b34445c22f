using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using MiroRix.Application.Shopify;
using MiroRix.Infrastructure.Shopify;

namespace MiroRix.Tests.Shopify;

public sealed class ShopifyGatewayClientTests
{
    private const string Shop = "atelier.myshopify.com";
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    private static object ProductNode(int n) => new
    {
        id = "gid://shopify/Product/" + n, title = "Produit " + n, handle = "produit-" + n, status = "ACTIVE", descriptionHtml = "<p>Grès</p>",
        seo = new { title = "Produit " + n, description = "" }, tags = new[] { "grès" }, updatedAt = "2026-05-01T00:00:00Z",
        variants = new { edges = new[] { new { node = new { id = "gid://shopify/ProductVariant/" + n, title = "Default Title", price = "18.50", sku = "P" + n } } }, pageInfo = new { hasNextPage = false } },
    };

    private async Task<(WebApplication Server, ShopifyGatewayClient Client, ShopifySession Session)> StartAsync()
    {
        // Fifty-one products fill the first page at 50 and leave exactly one product for the
        // second page.
        File.WriteAllText(Path.Combine(_folder, "shop.json"), JsonSerializer.Serialize(new
        {
            shop = Shop, accessToken = "shpat_test",
            products = Enumerable.Range(1, 51).Select(ProductNode),
            orders = new[]
            {
                new
                {
                    id = "gid://shopify/Order/1001", name = "#1001", createdAt = "2026-05-03T14:12:00Z", displayFinancialStatus = "PAID", displayFulfillmentStatus = "UNFULFILLED",
                    totalPriceSet = new { shopMoney = new { amount = "37.00", currencyCode = "EUR" } }, customer = new { displayName = "Claire Martin", email = "claire@exemple.fr" },
                    lineItems = new { nodes = new[] { new { id = "gid://shopify/LineItem/1", name = "Produit 1", title = "Produit 1", quantity = 2, currentQuantity = 2, sku = "P1" } }, pageInfo = new { hasNextPage = false } },
                },
            },
        }));
        // The server and the client factory come from StandIn, whose clients trust the certificate
        // the server generates for itself.
        var (server, client) = await StandIn.StartHttpsAsync("--ShopifyData", Path.Combine(_folder, "shop.json"));
        return (server, new ShopifyGatewayClient(client()), new ShopifySession(server.Urls.Single(), Shop, "shpat_test", "write_products,read_orders"));
    }

    [Fact]
    public async Task Products_are_listed_by_page_updated_with_their_version_and_orders_listed()
    {
        var (server, client, session) = await StartAsync();
        await using var _ = server;
        var ct = TestContext.Current.CancellationToken;

        // A null cursor asks for the first page, and its EndCursor then fetches the next one.
        var first = await client.ProductsAsync(session, null, ct);
        var second = await client.ProductsAsync(session, first.EndCursor, ct);
        Assert.Equal((50, true, 1, false), (first.Products.Count, first.HasNextPage, second.Products.Count, second.HasNextPage));
        Assert.Equal(["grès"], first.Products[0].Tags);

        var product = second.Products[0];
        // The draft carries the product's UpdatedAt as the version it was based on. It replaces
        // title, body, SEO fields, tags, the variant's SKU and its price.
        var draft = new ShopifyDraft(product.Id, "Bol en grès", "<p>Bol tourné</p>", "Bol en grès tourné à la main", "Un bol.", ["bol"], product.UpdatedAt,
            DateTimeOffset.UtcNow, [new(product.Variants[0].Id, "BOL-1")], null, [new(product.Variants[0].Id, "20.35")]);
        var updated = await client.UpdateAsync(session, draft, ct);
        // Re-reading the second page shows the stored product. Status stays ACTIVE, and UpdatedAt
        // takes the value the update returned, so the old version no longer matches.
        var stored = (await client.ProductsAsync(session, first.EndCursor, ct)).Products.Single();
        Assert.Equal(("Bol en grès", "Bol en grès tourné à la main", "ACTIVE", "BOL-1", "20.35"),
            (stored.Title, stored.SeoTitle, stored.Status, stored.Variants[0].Sku, stored.Variants[0].Price));
        Assert.Equal(updated.UpdatedAt, stored.UpdatedAt);
        Assert.NotEqual(product.UpdatedAt, stored.UpdatedAt);

        // The same draft still holds the old UpdatedAt, so a second update is rejected with 409
        // rather than applied.
        var stale = await Assert.ThrowsAsync<ShopifyGatewayException>(() => client.UpdateAsync(session, draft with { Title = "Autre" }, ct));
        Assert.Equal(409, stale.Status);
        // A session with a different access token gets 401 from the orders call.
        var revoked = await Assert.ThrowsAsync<ShopifyGatewayException>(() => client.OrdersAsync(session with { AccessToken = "shpat_old" }, null, ct));
        Assert.Equal(401, revoked.Status);

        var order = Assert.Single((await client.OrdersAsync(session, null, ct)).Orders);
        Assert.Equal(("#1001", "Claire Martin", "37.00", "EUR", "UNFULFILLED", 2), (order.Name, order.CustomerName, order.TotalAmount, order.CurrencyCode, order.FulfillmentStatus, order.LineItems.Single().Quantity));
    }
}
