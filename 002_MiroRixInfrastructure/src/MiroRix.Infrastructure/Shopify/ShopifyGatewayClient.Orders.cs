/*
 * Maps Shopify order, customer, collection and product-media operations onto HTTP calls to the
 * session's backend and turns the JSON replies into application records. Each public method first
 * checks the session's permission flags, then validates and normalizes identifiers before any
 * network call is made. After that it builds a path with the shop query parameter and sends it
 * through the shared Request helper. The reply is read with Text, Number and the local Money,
 * Address and option formatters, falling back to defaults when optional nodes are missing. The
 * media upload is the one path that also talks directly to a storage host.
 */
using MiroRix.Application.Shopify;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MiroRix.Infrastructure.Shopify;

public sealed partial class ShopifyGatewayClient : IShopifyCommercialGateway, IShopifyGateway, IShopifyProductMediaOrderingGateway, IShopifyFilesGateway, IShopifyProductVariantsGateway, IShopifyVariantMediaGateway, IShopifyProductDetailGateway, IShopifyCustomersGateway, IShopifyProductImageCopyGateway, IShopifyProductVideoGateway
{
    /// <summary>
    /// Loads one customer and one page of that customer's orders; passing the endCursor of a
    /// previous page as cursor fetches the next page.
    /// </summary>
    public async Task<ShopifyCustomerDetailsPage> CustomerDetailsAsync(ShopifySession session, string customerId, string? cursor, CancellationToken ct)
    {
        // Both the customer and the order scopes are required, because a single backend reply
        // carries the profile and the order history together.
        if (!session.CanReadCustomers) throw new ShopifyGatewayException("Reconnectez la boutique pour autoriser la lecture des clients (read_customers).", 403);
        if (!session.CanReadOrders) throw new ShopifyGatewayException("Reconnectez la boutique pour autoriser l’historique des commandes client (read_orders).", 403);
        var customerNumber = customerId.StartsWith("gid://shopify/Customer/", StringComparison.Ordinal) ? customerId["gid://shopify/Customer/".Length..] : customerId;
        // Only 1 to 20 ASCII digits pass, so an empty remainder after the prefix, "abc" or a
        // 21-digit value throws before any request is sent.
        if (customerNumber.Length is < 1 or > 20 || customerNumber.Any(c => c is < '0' or > '9')) throw new ArgumentException("Identifiant de client invalide.");
        var query = new List<string> { "shop=" + Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain)) };
        // A blank or whitespace cursor is left out, so the first page is requested.
        if (!string.IsNullOrWhiteSpace(cursor)) query.Add("after=" + Uri.EscapeDataString(cursor));
        var root = await Request(session.BackendUrl, "api/shopify/customers/" + customerNumber + "?" + string.Join("&", query), HttpMethod.Get, null, session, ct);
        var customer = root.GetProperty("customer");
        // Missing or non-object nodes become default(JsonElement), so the later Text calls get an
        // Undefined element instead of a wrong kind.
        var emailNode = customer.TryGetProperty("defaultEmailAddress", out var emailValue) && emailValue.ValueKind == JsonValueKind.Object ? emailValue : default;
        var spentNode = customer.TryGetProperty("amountSpent", out var spentValue) && spentValue.ValueKind == JsonValueKind.Object ? spentValue : default;
        // Blank name parts are skipped, so a first name alone gives no trailing space; if both are
        // blank the generic label is used.
        var name = string.Join(" ", new[] { Text(customer, "firstName"), Text(customer, "lastName") }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var detail = new ShopifyCustomer(Text(customer, "id") ?? customerId, string.IsNullOrWhiteSpace(name) ? "Client Shopify" : name, Text(emailNode, "emailAddress"), Number(customer, "numberOfOrders") ?? 0, Text(spentNode, "amount") ?? "0", Text(spentNode, "currencyCode") ?? "", Text(customer, "createdAt"));
        var orders = new List<ShopifyCustomerOrder>();
        var page = default(JsonElement);
        // Without an orders object the list stays empty and page stays Undefined, which makes the
        // result report no next page and a null cursor.
        if (customer.TryGetProperty("orders", out var ordersNode) && ordersNode.ValueKind == JsonValueKind.Object)
        {
            page = ordersNode.GetProperty("pageInfo");
            orders = ordersNode.GetProperty("nodes").EnumerateArray()
                .Select(order =>
                {
                    // Only the shop-currency amount under totalPriceSet.shopMoney is read; when it
                    // is absent the total becomes "0" with an empty currency.
                    var money = order.TryGetProperty("totalPriceSet", out var moneyValue) && moneyValue.ValueKind == JsonValueKind.Object && moneyValue.TryGetProperty("shopMoney", out var shopMoney) ? shopMoney : default;
                    return new ShopifyCustomerOrder(Text(order, "id") ?? "", Text(order, "name") ?? "", Text(order, "createdAt") ?? "", Text(order, "cancelledAt"), Text(order, "displayFinancialStatus") ?? "UNKNOWN", Text(order, "displayFulfillmentStatus") ?? "UNKNOWN", Text(money, "amount") ?? "0", Text(money, "currencyCode") ?? "");
                })
                .ToList();
        }
        // An absent restriction flag is treated as false.
        var restricted = root.TryGetProperty("customerDataRestricted", out var restrictedNode) && restrictedNode.GetBoolean();
        return new ShopifyCustomerDetailsPage(detail, orders, page.ValueKind == JsonValueKind.Object && page.GetProperty("hasNextPage").GetBoolean(), page.ValueKind == JsonValueKind.Object ? Text(page, "endCursor") : null, restricted);
    }

    /// <summary>
    /// Returns order totals per fulfillment bucket; any count missing from the reply is reported as
    /// 0.
    /// </summary>
    public async Task<ShopifyOrderCounts> OrderCountsAsync(ShopifySession session, CancellationToken ct)
    {
        if (!session.CanReadOrders) throw new ShopifyGatewayException("Reconnectez la boutique Shopify pour autoriser la lecture des commandes (read_orders).", 403);
        var root = await Request(session.BackendUrl, "api/shopify/orders/count?shop=" + Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain)), HttpMethod.Get, null, session, ct);
        var counts = root.GetProperty("counts");
        return new ShopifyOrderCounts(
            Number(counts, "total") ?? 0,
            Number(counts, "unprocessed") ?? 0,
            Number(counts, "toPrepare") ?? 0,
            Number(counts, "toShip") ?? 0,
            Number(counts, "fulfilled") ?? 0,
            Number(counts, "cancelled") ?? 0);
    }

    /// <summary>
    /// Fetches one order with its first page of line items and its fulfillments, formatted into
    /// display strings.
    /// </summary>
    public async Task<ShopifyOrderDetails> OrderDetailsAsync(ShopifySession session, string orderId, CancellationToken ct)
    {
        if (!session.CanReadOrders) throw new ShopifyGatewayException("Reconnectez la boutique pour autoriser la lecture des commandes.", 403);
        // Validates the id before building the URL, so an invalid id never reaches the backend.
        var id = OrderNumber(orderId);
        var root = await Request(session.BackendUrl, "api/shopify/orders/" + id + "?shop=" + Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain)), HttpMethod.Get, null, session, ct);
        var order = root.GetProperty("order");
        var lines = order.GetProperty("lineItems");
        var items = lines.GetProperty("nodes").EnumerateArray().Select(item =>
        {
            var image = item.TryGetProperty("image", out var imageValue) && imageValue.ValueKind == JsonValueKind.Object ? imageValue : default;
            // The display name falls back to the title when name is absent; the two null arguments
            // are always passed as null here.
            return new ShopifyOrderLineItem(Text(item, "id") ?? "", Text(item, "name") ?? Text(item, "title") ?? "", Text(item, "title") ?? "", Text(item, "variantTitle"), Number(item, "quantity") ?? 0, Number(item, "currentQuantity") ?? 0, Text(item, "sku"), Text(image, "url"), Text(image, "altText"), null, null, SelectedOptions(item), CustomAttributes(item), Money(item, "originalUnitPriceSet"));
        }).ToList();
        var fulfillments = order.GetProperty("fulfillments").EnumerateArray().Select(item =>
        {
            // Only the first tracking entry of each fulfillment is kept; an empty or missing array
            // yields empty company, number and url.
            var tracking = item.TryGetProperty("trackingInfo", out var node) && node.ValueKind == JsonValueKind.Array ? node.EnumerateArray().FirstOrDefault() : default;
            return new ShopifyOrderFulfillment(Text(item, "id") ?? "", Text(item, "status") ?? "", Text(item, "createdAt") ?? "", Text(tracking, "company") ?? "", Text(tracking, "number") ?? "", Text(tracking, "url") ?? "");
        }).ToList();
        var restricted = root.TryGetProperty("customerDataRestricted", out var restrictedValue) && restrictedValue.GetBoolean();
        // When the customer node is absent the name is an empty string.
        var customer = order.TryGetProperty("customer", out var customerValue) ? Text(customerValue, "displayName") ?? "" : "";
        // Tags are joined as "a, b, c".
        var tags = order.TryGetProperty("tags", out var tagsValue) ? string.Join(", ", tagsValue.EnumerateArray().Select(t => t.GetString())) : "";
        // The hasNextPage flag comes from the line-item page, so it tells the caller that more
        // line items exist than were returned.
        return new ShopifyOrderDetails(Text(order, "id") ?? "", Text(order, "name") ?? "", Text(order, "email") ?? "", Text(order, "phone") ?? "", Text(order, "note") ?? "", tags, Text(order, "processedAt") ?? "", Text(order, "cancelledAt") ?? "", Text(order, "displayFinancialStatus") ?? "UNKNOWN", Text(order, "displayFulfillmentStatus") ?? "UNKNOWN", Money(order, "subtotalPriceSet"), Money(order, "totalShippingPriceSet"), Money(order, "totalTaxSet"), Money(order, "totalPriceSet"), Address(order, "shippingAddress"), Address(order, "billingAddress"), items, lines.GetProperty("pageInfo").GetProperty("hasNextPage").GetBoolean(), fulfillments, restricted, customer);
    }

    /// <summary>
    /// Sends a PATCH whose body action is "markPrepared", which is why it needs the order-write
    /// scope and not the fulfillment scope.
    /// </summary>
    public async Task MarkOrderPreparedAsync(ShopifySession session, string orderId, CancellationToken ct)
    {
        if (!session.CanWriteOrders) throw new ShopifyGatewayException("Reconnectez la boutique pour autoriser la mise à jour du statut de préparation.", 403);
        await Request(session.BackendUrl, "api/shopify/orders/" + OrderNumber(orderId) + "?shop=" + Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain)), HttpMethod.Patch, new { action = "markPrepared" }, session, ct);
    }

    /// <summary>
    /// Creates a shipment with the "ship" action; asking for an invoice additionally needs
    /// order-write permission, and the reply says whether the invoice went out.
    /// </summary>
    public async Task<ShopifyTrackingUpdateResult> CreateOrderFulfillmentAsync(ShopifySession session, string orderId, string company, string number, string url, bool notifyCustomer, bool sendInvoice, CancellationToken ct)
    {
        if (!session.CanWriteFulfillments) throw new ShopifyGatewayException("Reconnectez la boutique pour autoriser l’expédition des commandes.", 403);
        if (sendInvoice && !session.CanWriteOrders) throw new ShopifyGatewayException("Reconnectez la boutique pour autoriser l’envoi des factures Shopify.", 403);
        var root = await Request(session.BackendUrl, "api/shopify/orders/" + OrderNumber(orderId) + "?shop=" + Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain)), HttpMethod.Patch, new { action = "ship", company, number, url, notifyCustomer, sendInvoice }, session, ct);
        // A missing invoiceSent means false; invoiceError is passed through as text and may be
        // null.
        return new ShopifyTrackingUpdateResult(root.TryGetProperty("invoiceSent", out var sent) && sent.GetBoolean(), Text(root, "invoiceError"));
    }

    /// <summary>
    /// Unlike shipping, the body has no action field; the fulfillmentId selects which existing
    /// shipment gets the new tracking data.
    /// </summary>
    public async Task<ShopifyTrackingUpdateResult> UpdateOrderTrackingAsync(ShopifySession session, string orderId, string fulfillmentId, string company, string number, string url, bool notifyCustomer, bool sendInvoice, CancellationToken ct)
    {
        if (!session.CanWriteFulfillments) throw new ShopifyGatewayException("Reconnectez la boutique et autorisez la mise à jour des suivis de commande.", 403);
        if (sendInvoice && !session.CanWriteOrders) throw new ShopifyGatewayException("Reconnectez la boutique pour autoriser l’envoi des factures Shopify.", 403);
        var root = await Request(session.BackendUrl, "api/shopify/orders/" + OrderNumber(orderId) + "?shop=" + Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain)), HttpMethod.Patch, new { fulfillmentId, company, number, url, notifyCustomer, sendInvoice }, session, ct);
        return new ShopifyTrackingUpdateResult(root.TryGetProperty("invoiceSent", out var sent) && sent.GetBoolean(), Text(root, "invoiceError"));
    }

    /// <summary>
    /// Formats the variant options as "Size: M · Color: Red", or returns an empty string when there
    /// is no variant or option array.
    /// </summary>
    private static string SelectedOptions(JsonElement item) => item.TryGetProperty("variant", out var variant) && variant.ValueKind == JsonValueKind.Object && variant.TryGetProperty("selectedOptions", out var options) && options.ValueKind == JsonValueKind.Array ? string.Join(" · ", options.EnumerateArray().Select(option => Text(option, "name") + ": " + Text(option, "value"))) : "";
    private static string CustomAttributes(JsonElement item) => item.TryGetProperty("customAttributes", out var attributes) && attributes.ValueKind == JsonValueKind.Array ? string.Join(" · ", attributes.EnumerateArray().Select(attribute => Text(attribute, "key") + ": " + Text(attribute, "value"))) : "";
    private static string OrderNumber(string id)
    {
        var value = id.StartsWith("gid://shopify/Order/", StringComparison.Ordinal) ? id["gid://shopify/Order/".Length..] : id;
        if (value.Length is < 1 or > 20 || value.Any(c => c is < '0' or > '9')) throw new ArgumentException("Identifiant de commande invalide.");
        return value;
    }
    /// <summary>
    /// Produces "19.99 EUR" from the shopMoney node; Trim drops the trailing space when the
    /// currency is missing, and the result is empty when the node is absent.
    /// </summary>
    private static string Money(JsonElement value, string key) => value.TryGetProperty(key, out var amount) && amount.TryGetProperty("shopMoney", out var money) ? (Text(money, "amount") + " " + Text(money, "currencyCode")).Trim() : "";
    private static string Address(JsonElement order, string key)
    {
        if (!order.TryGetProperty(key, out var address) || address.ValueKind != JsonValueKind.Object) return "";
        // Postcode, city and province share one line separated by spaces, and blank parts are
        // skipped.
        var city = string.Join(" ", new[] { Text(address, "zip"), Text(address, "city"), Text(address, "provinceCode") }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Each non-blank address part goes on its own line, so a missing company or second address
        // line leaves no empty line.
        return string.Join(Environment.NewLine, new[] { Text(address, "name"), Text(address, "company"), Text(address, "address1"), Text(address, "address2"), city, Text(address, "country"), Text(address, "phone") }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    public async Task<ShopifyMediaPage> ProductMediaAsync(
        ShopifySession session, string productId, string? cursor, CancellationToken ct)
    {
        // The product id is normalized by ShopifyAddress before it is placed in the path.
        var id = ShopifyAddress.ProductNumber(productId);
        // Only a null cursor is left out here; an empty string is still sent as an empty after
        // value.
        var root = await Request(
            session.BackendUrl,
            $"api/shopify/products/{id}/media?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}"
            + (cursor is null ? "" : "&after=" + Uri.EscapeDataString(cursor)),
            HttpMethod.Get, null, session, ct);

        // Parsing of the media page is handled by ParseProductMediaPage using the product node.
        return ParseProductMediaPage(root.GetProperty("product"));
    }

    public async Task<ShopifyProductCollectionsPage> ProductCollectionsAsync(
        ShopifySession session, string productId, string? cursor, CancellationToken ct)
    {
        var id = ShopifyAddress.ProductNumber(productId);
        var root = await Request(
            session.BackendUrl,
            $"api/shopify/products/{id}/collections?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}"
            + (cursor is null ? "" : "&after=" + Uri.EscapeDataString(cursor)),
            HttpMethod.Get, null, session, ct);
        var collections = root.GetProperty("product").GetProperty("collections");
        var page = collections.GetProperty("pageInfo");
        // Collections arrive in edges/node form; the id and title of each node are required, and
        // endCursor may be null.
        return new ShopifyProductCollectionsPage(
            collections.GetProperty("edges").EnumerateArray()
                .Select(e => e.GetProperty("node"))
                .Select(c => new ShopifyCollection(
                    c.GetProperty("id").GetString()!,
                    c.GetProperty("title").GetString()!))
                .ToList(),
            page.GetProperty("hasNextPage").GetBoolean(),
            Text(page, "endCursor"));
    }

    /// <summary>
    /// Runs three steps in order: it asks the backend for a staged upload target, PUTs the bytes to
    /// that target, then registers the resourceUrl on the product. If any step fails, the later
    /// steps are skipped.
    /// </summary>
    public async Task UploadProductMediaAsync(
        ShopifySession session, string productId, string filename, string mimeType,
        byte[] data, string alt, CancellationToken ct)
    {
        if (!session.CanWrite)
            throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.", 403);
        // The size limit is 20 × 1024 × 1024 = 20,971,520 bytes; empty data and any MIME type
        // outside the four listed are rejected.
        if (data.Length is < 1 or > 20 * 1024 * 1024
            || !new[] { "image/jpeg", "image/png", "image/webp", "image/gif" }.Contains(mimeType))
            throw new ArgumentException("Image invalide (JPEG, PNG, WebP ou GIF, 20 Mo maximum).");
        // Only the file name, without any directory part, and the byte count are sent; the bytes
        // themselves go straight to the target.
        var target = await Request(
            session.BackendUrl, "api/shopify/products/media-upload",
            HttpMethod.Post,
            new
            {
                session.ShopDomain,
                filename = Path.GetFileName(filename),
                mimeType,
                size = data.Length
            },
            session, ct);
        var targetValue = target.GetProperty("target");
        var targetUrl = new Uri(targetValue.GetProperty("url").GetString()!);
        var resourceUrl = new Uri(targetValue.GetProperty("resourceUrl").GetString()!);
        // Both URLs are checked against the allowed upload hosts before any bytes are sent.
        if (!IsShopifyUploadUri(targetUrl) || !IsShopifyUploadUri(resourceUrl))
            throw new ShopifyGatewayException("Cible d’envoi Shopify invalide.");
        using var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        using var uploadRequest = new HttpRequestMessage(HttpMethod.Put, targetUrl) { Content = content };
        // Each staged parameter is tried first as a request header, then as a content header; if
        // both reject it, the upload is stopped.
        foreach (var parameter in targetValue.GetProperty("parameters").EnumerateArray())
        {
            var name = parameter.GetProperty("name").GetString()
                ?? throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide.");
            var value = parameter.GetProperty("value").GetString()
                ?? throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide.");
            if (!uploadRequest.Headers.TryAddWithoutValidation(name, value)
                && !content.Headers.TryAddWithoutValidation(name, value))
                throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide.");
        }
        // The PUT goes through the http field directly, not through Request, because the target is
        // the storage host and not the backend.
        using (var response = await http.SendAsync(uploadRequest, ct))
        {
            if (!response.IsSuccessStatusCode)
            {
                // The error body is flattened to one line and cut to 350 characters, so it stays
                // readable inside the exception message.
                var reason = (await response.Content.ReadAsStringAsync(ct))
                    .Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (reason.Length > 350) reason = reason[..350];
                throw new ShopifyGatewayException(
                    $"L’envoi du média vers Shopify a échoué (HTTP {(int)response.StatusCode}). {reason}",
                    (int)response.StatusCode);
            }
        }
        var id = ShopifyAddress.ProductNumber(productId);
        // The media is attached to the product only after the storage upload succeeded.
        await Request(
            session.BackendUrl, $"api/shopify/products/{id}/media", HttpMethod.Post,
            new { shop = session.ShopDomain, resourceUrl = resourceUrl.AbsoluteUri, alt }, session, ct);
    }

    /// <summary>
    /// Changes the alt text of one existing media item; the mediaId is forwarded without local
    /// validation.
    /// </summary>
    public async Task UpdateProductMediaAltAsync(
        ShopifySession session, string productId, string mediaId, string alt, CancellationToken ct)
    {
        if (!session.CanWrite)
            throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.", 403);
        var id = ShopifyAddress.ProductNumber(productId);
        await Request(
            session.BackendUrl, $"api/shopify/products/{id}/media", HttpMethod.Patch,
            new { shop = session.ShopDomain, mediaId, alt }, session, ct);
    }

    /// <summary>
    /// Removes one media item; the DELETE carries its shop and mediaId in a JSON body, not in the
    /// query.
    /// </summary>
    public async Task DeleteProductMediaAsync(
        ShopifySession session, string productId, string mediaId, CancellationToken ct)
    {
        if (!session.CanWrite)
            throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.", 403);
        var id = ShopifyAddress.ProductNumber(productId);
        await Request(session.BackendUrl, $"api/shopify/products/{id}/media", HttpMethod.Delete,
            new { shop = session.ShopDomain, mediaId }, session, ct);
    }

    private static bool IsShopifyUploadUri(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo)
        && new[] { "cdn.shopify.com", "shopify-staged-uploads.storage.googleapis.com", "shopify.s3.amazonaws.com" }
            .Contains(uri.Host);
}
