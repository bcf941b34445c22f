using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MiroRix.Application.Shopify;

namespace MiroRix.Infrastructure.Shopify;

public sealed partial class ShopifyGatewayClient : IShopifyCommercialGateway, IShopifyGateway,
    IShopifyProductMediaOrderingGateway, IShopifyFilesGateway, IShopifyProductVariantsGateway, IShopifyVariantMediaGateway,
    IShopifyProductDetailGateway, IShopifyCustomersGateway, IShopifyProductImageCopyGateway, IShopifyProductVideoGateway
{
    public async Task<ShopifyStoreFile> UploadStoreFileWithResultAsync(ShopifySession session, string filePath, string mimeType, CancellationToken ct)
    {
        // The write_files check comes before any file access or network call, so a session without
        // that scope fails with status 403 and no bytes are sent.
        if (!session.CanWriteFiles)
            throw new ShopifyGatewayException("Autorisez write_files pour importer un fichier Shopify.", 403);
        var file = new FileInfo(filePath);
        // Because && binds tighter than ||, each size cap applies only to its own MIME family.
        // Images may be up to 20,971,520 bytes and videos up to 1,000,000,000 bytes. Empty or
        // missing files are always rejected, as is any MIME type outside the seven listed. For
        // example, a 25,000,000-byte image/png is rejected, while the same size as video/mp4
        // passes.
        if (!file.Exists || file.Length < 1 || mimeType.StartsWith("image/", StringComparison.Ordinal) && file.Length > 20_971_520 || mimeType.StartsWith("video/", StringComparison.Ordinal) && file.Length > 1_000_000_000 ||
            !new[] { "image/jpeg", "image/png", "image/webp", "image/gif", "video/mp4", "video/quicktime", "video/webm" }.Contains(mimeType))
            throw new ArgumentException("Fichier non pris en charge ou hors limite Shopify.");
        // Only the bare name goes to Shopify. Names over 200 characters or containing any control
        // character are refused before the staging request.
        var safeName = Path.GetFileName(file.Name);
        if (safeName.Length > 200 || safeName.Any(char.IsControl))
            throw new ArgumentException("Nom de fichier Shopify invalide.");
        // The upload takes three steps in this order: stage a target, PUT the bytes to it, then
        // register the staged resource with fileCreate. Each step depends on the one before it.
        const string stageMutation = """
mutation StageShopifyFile($input: [StagedUploadInput!]!) {
  stagedUploadsCreate(input: $input) { stagedTargets { url resourceUrl parameters { name value } } userErrors { field message } }
}
""";
        var staged = await QueryAsync(session, stageMutation, new
        {
            input = new[] { new
            {
                // The resource kind follows the MIME prefix. The size is sent as an
                // invariant-culture string, and httpMethod PUT must match the PUT request built
                // below.
                resource = mimeType.StartsWith("video/", StringComparison.Ordinal) ? "VIDEO" : "IMAGE", filename = safeName, mimeType, fileSize = file.Length.ToString(CultureInfo.InvariantCulture), httpMethod = "PUT"
            } }
        }, ct);
        var createResult = staged.GetProperty("stagedUploadsCreate");
        // Any user error from staging aborts the upload before the file is opened.
        if (createResult.GetProperty("userErrors").GetArrayLength() > 0)
            throw new ShopifyGatewayException("Shopify a refusé la préparation du fichier.");
        // An empty stagedTargets array makes FirstOrDefault return a default JsonElement whose
        // ValueKind is Undefined, so the next check also covers the empty case.
        var target = createResult.GetProperty("stagedTargets").EnumerateArray().FirstOrDefault();
        if (target.ValueKind != JsonValueKind.Object)
            throw new ShopifyGatewayException("Shopify n’a pas fourni de cible d’envoi.");
        var uploadUri = new Uri(target.GetProperty("url").GetString()!);
        var resource = new Uri(target.GetProperty("resourceUrl").GetString()!);
        // Both addresses from the response are checked before any bytes leave the machine. The
        // resource address is checked against this session's shop domain.
        if (!IsShopifyUploadUri(uploadUri) || !IsShopifyStagedResourceUri(resource, session.ShopDomain))
            throw new ShopifyGatewayException("Cible d’envoi Shopify invalide.");
        // The 128 KiB buffer and asynchronous sequential reads suit large video files. The stream
        // stays open until the request is sent and is disposed when the method ends.
        await using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var content = new StreamContent(stream, 128 * 1024);
        using var request = new HttpRequestMessage(HttpMethod.Put, uploadUri) { Content = content };
        content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        // Each staged parameter is tried first as a request header and then as a content header.
        // It throws only if both collections refuse it, or if its name or value is null.
        foreach (var parameter in target.GetProperty("parameters").EnumerateArray())
            if (!request.Headers.TryAddWithoutValidation(parameter.GetProperty("name").GetString() ?? throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide."),
                    parameter.GetProperty("value").GetString() ?? throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide."))
                && !content.Headers.TryAddWithoutValidation(parameter.GetProperty("name").GetString()!, parameter.GetProperty("value").GetString()!))
                throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide.");
        // The uploadHttp field, when set, takes priority over StoreFileUploadHttp.
        // ResponseHeadersRead returns as soon as the status is known, which is all this method
        // reads.
        using var response = await (uploadHttp ?? StoreFileUploadHttp).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new ShopifyGatewayException($"L’envoi vers Shopify a échoué (HTTP {(int)response.StatusCode}).", (int)response.StatusCode);
        // The staged resource only becomes a store file after this mutation. Its originalSource is
        // the validated resource address, not the upload address.
        const string createMutation = """
mutation CreateShopifyFile($files: [FileCreateInput!]!) {
  fileCreate(files: $files) {
    files { id fileStatus alt createdAt ... on MediaImage { image { width height } } ... on Video { originalSource { url mimeType width height } preview { image { url width height } } } }
    userErrors { field message code }
  }
}
""";
        var result = await QueryAsync(session, createMutation, new { files = new[] { new { originalSource = resource.AbsoluteUri, contentType = mimeType.StartsWith("video/", StringComparison.Ordinal) ? "VIDEO" : "IMAGE" } } }, ct);
        var create = result.GetProperty("fileCreate");
        // Exactly one created file is required, matching the single input. Any user error or a
        // different count is treated as failure.
        if (create.GetProperty("userErrors").GetArrayLength() > 0 || create.GetProperty("files").GetArrayLength() != 1)
            throw new ShopifyGatewayException("Shopify n’a pas pu enregistrer le fichier importé.");
        var created = create.GetProperty("files")[0];
        // The type label is MediaImage for image/ MIME types and Video otherwise. The size comes
        // from the local file rather than the response, because fileCreate is not asked for one.
        return new(created.GetProperty("id").GetString(), mimeType.StartsWith("image/", StringComparison.Ordinal) ? "MediaImage" : "Video", Text(created, "alt"), Text(created, "createdAt"), Text(created, "fileStatus"), mimeType, null, null, null, null, file.Length);
    }

    public async Task AddFileToProductAsync(ShopifySession session, string fileId, string productId, CancellationToken ct)
    {
        if (!session.CanWriteFiles)
            throw new ShopifyGatewayException("Autorisez write_files pour associer un fichier Shopify à un produit.", 403);
        if (!Regex.IsMatch(fileId, "^gid://shopify/(?:MediaImage|GenericFile|Video|ExternalVideo|Model3d)/[0-9]{1,20}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("Identifiant de fichier Shopify invalide.");
        ShopifyAddress.ProductNumber(productId);
        // The file is linked to the product by adding the product id to its references.
        // UpdateShopifyFileAsync then confirms the change from the response.
        await UpdateShopifyFileAsync(session, fileId, new { id = fileId, referencesToAdd = new[] { productId } }, ct);
    }

    public async Task DeleteFilesAsync(ShopifySession session, IReadOnlyList<string> fileIds, CancellationToken ct)
    {
        if (!session.CanWriteFiles)
            throw new ShopifyGatewayException("Autorisez write_files pour supprimer des fichiers Shopify.", 403);
        // The batch must hold between 1 and 250 ids. An empty list is rejected rather than sent.
        if (fileIds.Count is < 1 or > 250)
            throw new ArgumentException("Nombre de fichiers à supprimer invalide.");
        // Every id is validated before the mutation runs, so a single malformed id means nothing
        // is deleted.
        foreach (var fileId in fileIds)
            if (!Regex.IsMatch(fileId, "^gid://shopify/(?:MediaImage|GenericFile|Video|ExternalVideo|Model3d)/[0-9]{1,20}$", RegexOptions.CultureInvariant))
                throw new ArgumentException("Identifiant de fichier Shopify invalide.");
        var result = await QueryAsync(session, """
mutation DeleteShopifyFiles($fileIds: [ID!]!) {
  fileDelete(fileIds: $fileIds) { deletedFileIds userErrors { field message code } }
}
""", new { fileIds }, ct);
        var payload = result.GetProperty("fileDelete");
        // Success is judged only by an empty userErrors list. The deletedFileIds field is
        // requested but not compared with the input.
        if (payload.GetProperty("userErrors").GetArrayLength() > 0)
            throw new ShopifyGatewayException("Shopify n’a pas pu supprimer les fichiers.");
    }

    /// <summary>
    /// Sends one FileUpdateInput wrapped in a one-element array. It succeeds only when there are no
    /// user errors and the returned files array contains an entry whose id equals fileId.
    /// </summary>
    private async Task UpdateShopifyFileAsync(ShopifySession session, string fileId, object input, CancellationToken ct)
    {
        var result = await QueryAsync(session, """
mutation UpdateShopifyFile($files: [FileUpdateInput!]!) {
  fileUpdate(files: $files) { files { id alt fileStatus } userErrors { field message code } }
}
""", new { files = new[] { input } }, ct);
        var payload = result.GetProperty("fileUpdate");
        if (payload.GetProperty("userErrors").GetArrayLength() > 0 || !payload.TryGetProperty("files", out var files)
            || files.ValueKind != JsonValueKind.Array
            || !files.EnumerateArray().Any(file => Text(file, "id") == fileId))
            throw new ShopifyGatewayException("Shopify n’a pas pu modifier le fichier.");
    }

    /// <summary>
    /// The authorization code is exchanged through the backend token endpoint without a session.
    /// Token then builds the session and checks it belongs to the requested shop.
    /// </summary>
    public async Task<ShopifySession> ConnectAsync(ShopifyAuthorization authorization, string code, CancellationToken ct) =>
        Token(authorization.BackendUrl, authorization.ShopDomain, await Request(authorization.BackendUrl, "api/shopify/token", HttpMethod.Post, new { shop = authorization.ShopDomain, code, supportsSharedSessions = SupportsSharedSessions(authorization.BackendUrl) }, null, ct));

    public async Task<ShopifySession> RefreshAsync(ShopifySession session, CancellationToken ct)
    {
        // A refresh needs a non-blank refresh token whose expiry is still in the future. Otherwise
        // status 401 tells the caller the store must be reconnected.
        if (string.IsNullOrWhiteSpace(session.RefreshToken) || session.RefreshExpiresAt <= DateTimeOffset.UtcNow)
            throw new ShopifyGatewayException("Reconnectez la boutique Shopify pour renouveler son autorisation.", 401);
        var result = await Request(session.BackendUrl, "api/shopify/token", HttpMethod.Post, new { shop = session.ShopDomain, refreshToken = session.RefreshToken, supportsSharedSessions = SupportsSharedSessions(session.BackendUrl) }, null, ct);
        return Token(session.BackendUrl, session.ShopDomain, result);
    }

    /// <summary>
    /// The id format is checked here as well as when the numeric part is extracted. The backend
    /// call addresses the product by its number and the normalized shop.
    /// </summary>
    public async Task<ShopifyProduct> ProductDetailAsync(ShopifySession session, string productId, CancellationToken ct)
    {
        if (!session.CanRead) throw new ShopifyGatewayException("Reconnectez la boutique Shopify pour autoriser la lecture des produits.", 403);
        if (!Regex.IsMatch(productId, "^gid://shopify/Product/[0-9]{1,20}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("Identifiant de produit Shopify invalide.", nameof(productId));
        var number = ShopifyAddress.ProductNumber(productId);
        var result = await Request(session.BackendUrl, $"api/shopify/products/{Uri.EscapeDataString(number)}?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}", HttpMethod.Get, null, session, ct);
        var product = ParseProduct(result.GetProperty("product"));
        // A response for a different product is rejected, even though it parsed successfully.
        return product.Id == productId ? product : throw new ShopifyGatewayException("La réponse Shopify ne correspond pas au produit demandé.");
    }

    /// <summary>
    /// Shared sessions are advertised only when the normalized backend address equals the one fixed
    /// address. For any other backend the flag is false.
    /// </summary>
    private static bool SupportsSharedSessions(string backend) => ShopifyAddress.Backend(backend).AbsoluteUri == "https://app-backend.example/";
    private static ShopifySession Token(string backend, string shop, JsonElement result)
    {
        // The backend address is stored normalized without a trailing slash. A missing accessToken
        // or scope becomes an empty string, so the checks below can reject it.
        var session = new ShopifySession(ShopifyAddress.Backend(backend).AbsoluteUri.TrimEnd('/'), ShopifyAddress.Shop(shop), result.GetProperty("accessToken").GetString() ?? "", result.GetProperty("scope").GetString() ?? "", Date(result, "expiresAt"), Text(result, "refreshToken"), Date(result, "refreshExpiresAt"));
        // The session is refused when the access token is blank, when the scope does not grant
        // read access, or when the shop echoed in the response differs from the shop argument as
        // passed.
        return string.IsNullOrWhiteSpace(session.AccessToken) || !session.CanRead || Text(result, "shop") != shop ? throw new ShopifyGatewayException("L’autorisation reçue ne correspond pas à cette boutique.") : session;
    }
    /// <summary>
    /// The backend response is deserialized with the shared Json options. A JSON null result is
    /// reported as an unknown shop.
    /// </summary>
    public async Task<ShopifyShop> ShopAsync(ShopifySession session, CancellationToken ct) => JsonSerializer.Deserialize<ShopifyShop>(await Request(session.BackendUrl, $"api/shopify/shop?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}", HttpMethod.Get, null, session, ct), Json) ?? throw new ShopifyGatewayException("Boutique Shopify introuvable.");
    public async Task<ShopifyPage> ProductsAsync(ShopifySession session, string? cursor, CancellationToken ct)
    {
        // With no cursor this fetches the first page; otherwise the cursor is escaped and sent as
        // after.
        var result = await Request(session.BackendUrl, $"api/shopify/products?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}{(cursor == null ? "" : "&after=" + Uri.EscapeDataString(cursor))}", HttpMethod.Get, null, session, ct);
        var products = result.GetProperty("products");
        var page = products.GetProperty("pageInfo");
        return new(products.GetProperty("edges").EnumerateArray().Select(e => ParseProduct(e.GetProperty("node"))).ToList(), page.GetProperty("hasNextPage").GetBoolean(), Text(page, "endCursor"),
            result.TryGetProperty("retryAfterMs", out var retry) && retry.TryGetInt32(out var waitMs) ? Math.Clamp(waitMs, 0, 15000) : 0);
    }
    public async Task<ShopifyOrdersPage> OrdersAsync(ShopifySession session, string? cursor, CancellationToken ct)
    {
        // Reading orders needs the read_orders scope, checked before any request.
        if (!session.CanReadOrders) throw new ShopifyGatewayException("Reconnectez la boutique Shopify pour autoriser la lecture des commandes (read_orders).", 403);
        var result = await Request(session.BackendUrl, $"api/shopify/orders?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}{(cursor == null ? "" : "&after=" + Uri.EscapeDataString(cursor))}", HttpMethod.Get, null, session, ct);
        var orders = result.GetProperty("orders");
        var page = orders.GetProperty("pageInfo");
        var parsedOrders = orders.GetProperty("edges").EnumerateArray().Select(edge =>
        {
            var node = edge.GetProperty("node");
            var total = node.GetProperty("totalPriceSet").GetProperty("shopMoney");
            // A missing or JSON-null customer or shipping address becomes a default element, so
            // the field reads below don't throw on guest or unshipped orders.
            var customer = node.TryGetProperty("customer", out var c) && c.ValueKind == JsonValueKind.Object ? c : default;
            var shippingAddress = node.TryGetProperty("shippingAddress", out var sa) && sa.ValueKind == JsonValueKind.Object ? sa : default;
            var lineItems = node.GetProperty("lineItems");
            var parsedLineItems = lineItems.GetProperty("nodes").EnumerateArray().Select(item =>
            {
                // Une variante peut ne pas avoir d'image : accès tolérant.
                var image = item.TryGetProperty("image", out var imageValue) && imageValue.ValueKind == JsonValueKind.Object ? imageValue : default;
                // The line name falls back to the title, then to an empty string. Missing
                // quantities become 0.
                return new ShopifyOrderLineItem(Text(item, "id") ?? "", Text(item, "name") ?? Text(item, "title") ?? "", Text(item, "title") ?? "",
                    Text(item, "variantTitle"), Number(item, "quantity") ?? 0, Number(item, "currentQuantity") ?? 0, Text(item, "sku"),
                    Text(image, "url"), Text(image, "altText"), Number(image, "width"), Number(image, "height"),
                    SelectedOptions(item), CustomAttributes(item), Money(item, "originalUnitPriceSet"));
            }).ToList();
            // Missing statuses become UNKNOWN and a missing total becomes "0". The buyer name is
            // taken from the customer, then the shipping address name, then an empty string.
            return new ShopifyOrder(Text(node, "id") ?? "", Text(node, "name") ?? "", Text(node, "createdAt") ?? "",
                Text(node, "displayFinancialStatus") ?? "UNKNOWN", Text(node, "displayFulfillmentStatus") ?? "UNKNOWN",
                Text(total, "amount") ?? "0", Text(total, "currencyCode") ?? "", parsedLineItems, More(lineItems),
                Text(node, "cancelledAt"),
                Text(customer, "displayName") ?? Text(shippingAddress, "name") ?? "",
                Text(customer, "email") ?? "",
                Text(customer, "phone") ?? "",
                Address(node, "shippingAddress"),
                node.TryGetProperty("tags", out var orderTags) && orderTags.ValueKind == JsonValueKind.Array ? string.Join(", ", orderTags.EnumerateArray().Select(tag => tag.GetString())) : "",
                result.TryGetProperty("customerDataRestricted", out var restricted) && restricted.GetBoolean()); }).ToList();
        // When the response has no counts object, each of the six counters below falls back to 0.
        var counts = result.TryGetProperty("counts", out var countsValue) && countsValue.ValueKind == JsonValueKind.Object ? countsValue : default;
        return new(parsedOrders, page.GetProperty("hasNextPage").GetBoolean(), Text(page, "endCursor"),
            result.TryGetProperty("retryAfterMs", out var retry) && retry.TryGetInt32(out var waitMs) ? Math.Clamp(waitMs, 0, 15000) : 0,
            Number(counts, "unprocessed") ?? 0, Number(counts, "total") ?? 0, Number(counts, "toPrepare") ?? 0, Number(counts, "toShip") ?? 0, Number(counts, "fulfilled") ?? 0, Number(counts, "cancelled") ?? 0);
    }

    public async Task<ShopifyCustomersPage> CustomersAsync(ShopifySession session, string? cursor, string? search, CancellationToken ct)
    {
        // Reading customers needs the read_customers scope, checked before any request.
        if (!session.CanReadCustomers) throw new ShopifyGatewayException("Reconnectez la boutique pour autoriser la lecture des clients (read_customers).", 403);
        var query = new List<string> { $"shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}" };
        // Blank cursors and searches are left out of the query entirely, and the search text is
        // trimmed before escaping.
        if (!string.IsNullOrWhiteSpace(cursor)) query.Add($"after={Uri.EscapeDataString(cursor)}");
        if (!string.IsNullOrWhiteSpace(search)) query.Add($"query={Uri.EscapeDataString(search.Trim())}");
        var result = await Request(session.BackendUrl, "api/shopify/customers?" + string.Join("&", query), HttpMethod.Get, null, session, ct);
        var customers = result.GetProperty("customers");
        var page = customers.GetProperty("pageInfo");
        var parsedCustomers = customers.GetProperty("edges").EnumerateArray().Select(edge =>
        {
            var node = edge.GetProperty("node");
            var email = node.TryGetProperty("defaultEmailAddress", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
            var amount = node.TryGetProperty("amountSpent", out var a) && a.ValueKind == JsonValueKind.Object ? a : default;
            // Blank name parts are dropped before joining. For example, firstName "Ana" with no
            // lastName gives "Ana", and when both are blank the name becomes "Client Shopify".
            var name = string.Join(" ", new[] { Text(node, "firstName"), Text(node, "lastName") }.Where(value => !string.IsNullOrWhiteSpace(value)));
            return new ShopifyCustomer(Text(node, "id") ?? "", string.IsNullOrWhiteSpace(name) ? "Client Shopify" : name,
                Text(email, "emailAddress"), Number(node, "numberOfOrders") ?? 0,
                Text(amount, "amount") ?? "0", Text(amount, "currencyCode") ?? "", Text(node, "createdAt"));
        }).ToList();
        return new ShopifyCustomersPage(parsedCustomers, page.GetProperty("hasNextPage").GetBoolean(), Text(page, "endCursor"),
            result.TryGetProperty("customerDataRestricted", out var restricted) && restricted.GetBoolean());
    }
}
