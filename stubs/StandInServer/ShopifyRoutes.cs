// Stands in for the Shopify gateway (the cloud backend at the session's BackendUrl that ShopifyGatewayClient
// calls under api/shopify/ with the shop's token as Bearer), which can't be reached here. It holds one shop,
// read at start from the JSON file named by --ShopifyData:
//   {"shop": "name.myshopify.com", "accessToken": "...", "products": [...], "orders": [...]}
// with the products and orders as Shopify Admin GraphQL nodes (the shapes the client parses). It answers
// GET api/shopify/products and GET api/shopify/orders in pages of 50 after a cursor (the last id of the page
// before), and PATCH api/shopify/products/{number}, which stores the edit in the product it holds and sets its
// updatedAt, or refuses it with 409 when expectedUpdatedAt is no longer the product's updatedAt. A call without
// the shop's token gets 401; a call for another shop, 404.
using System.Text.Json.Nodes;

namespace StandInServer;

public static class ShopifyRoutes
{
    private const int PageSize = 50;

    public static void MapShopifyRoutes(this WebApplication app)
    {
        if (app.Configuration["ShopifyData"] is not { } path)
            return;
        var data = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var shop = (string)data["shop"]!;
        var token = (string)data["accessToken"]!;
        var products = data["products"]!.AsArray();
        var orders = data["orders"]!.AsArray();
        var gate = new Lock();

        IResult? Refused(HttpRequest http, string? requestShop) =>
            http.Headers.Authorization != "Bearer " + token ? Results.StatusCode(401)
            : !string.Equals(requestShop, shop, StringComparison.OrdinalIgnoreCase) ? Results.NotFound()
            : null;

        IResult List(HttpRequest http, string name, JsonArray items)
        {
            if (Refused(http, http.Query["shop"]) is { } refusal) return refusal;
            lock (gate)
            {
                var after = (string?)http.Query["after"];
                var start = after is null ? 0 : items.Select(item => (string?)item!["id"]).ToList().IndexOf(after) + 1;
                if (after is not null && start == 0) return Results.BadRequest();
                var page = items.Skip(start).Take(PageSize).ToArray();
                return Results.Json(new JsonObject
                {
                    [name] = new JsonObject
                    {
                        ["edges"] = new JsonArray(page.Select(node => (JsonNode)new JsonObject { ["node"] = node!.DeepClone() }).ToArray()),
                        ["pageInfo"] = new JsonObject
                        {
                            ["hasNextPage"] = start + page.Length < items.Count,
                            ["endCursor"] = page.Length == 0 ? null : page[^1]!["id"]!.DeepClone(),
                        },
                    },
                });
            }
        }

        app.MapGet("/api/shopify/products", (HttpRequest http) => List(http, "products", products));
        app.MapGet("/api/shopify/orders", (HttpRequest http) => List(http, "orders", orders));

        app.MapPatch("/api/shopify/products/{number}", (HttpRequest http, string number, JsonObject edit) =>
        {
            if (Refused(http, (string?)edit["shop"]) is { } refusal) return refusal;
            lock (gate)
            {
                var product = products.FirstOrDefault(item => (string?)item!["id"] == "gid://shopify/Product/" + number);
                if (product is null) return Results.NotFound();
                if ((string?)edit["expectedUpdatedAt"] != (string?)product["updatedAt"]) return Results.StatusCode(409);
                product["title"] = edit["title"]?.DeepClone();
                product["descriptionHtml"] = edit["descriptionHtml"]?.DeepClone();
                product["seo"] = new JsonObject { ["title"] = edit["seoTitle"]?.DeepClone(), ["description"] = edit["seoDescription"]?.DeepClone() };
                product["tags"] = edit["tags"]?.DeepClone() ?? new JsonArray();
                if (edit["status"] is { } status) product["status"] = status.DeepClone();
                var variants = product["variants"]?["edges"]?.AsArray().Select(edge => edge!["node"]!).ToArray() ?? [];
                foreach (var (list, field) in new[] { ("variantSkus", "sku"), ("variantPrices", "price") })
                    foreach (var change in edit[list]?.AsArray() ?? [])
                        if (variants.FirstOrDefault(v => (string?)v["id"] == (string?)change!["variantId"]) is { } variant)
                            variant[field] = change![field]?.DeepClone();
                product["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
                return Results.Json(new JsonObject { ["product"] = product.DeepClone() });
            }
        });
    }
}
