/*
 * Reads inventory levels, content lists and store files for the shop bound to a ShopifySession and
 * flattens the JSON replies into result records. Inventory and files go through Request to the
 * session's backend URL. Content lists are sent with QueryAsync as a GraphQL query built here, and
 * the reply is checked by VerifyContentShop. Each method first checks one session permission flag
 * and throws ShopifyGatewayException with status 403 before any network call, then checks input
 * limits. Absent or wrongly typed JSON parts become a default JsonElement, which is still handed
 * to the Text and Number helpers.
 */
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MiroRix.Application.Shopify;

namespace MiroRix.Infrastructure.Shopify;

public sealed partial class ShopifyGatewayClient : IShopifyCommercialGateway, IShopifyGateway, IShopifyProductMediaOrderingGateway, IShopifyFilesGateway, IShopifyProductVariantsGateway, IShopifyVariantMediaGateway, IShopifyProductDetailGateway, IShopifyCustomersGateway, IShopifyProductImageCopyGateway, IShopifyProductVideoGateway
{
    /// <summary>
    /// Produces one row per variant and location pair. A variant that is untracked or has no levels
    /// still gets exactly one row, with null location and quantities, so every object node in the
    /// reply appears at least once.
    /// </summary>
    public async Task<ShopifyInventoryResult> GetInventoryAsync(ShopifySession session, IReadOnlyList<string> variantIds, CancellationToken ct)
    {
        if (!session.CanReadInventory)
        {
            throw new ShopifyGatewayException("Autorisez la lecture des stocks et emplacements en reconnectant la boutique.", 403);
        }
        // The batch cap is checked before the ids themselves, so 51 well-formed ids throw here and
        // no request is sent.
        if (variantIds.Count > 50)
        {
            throw new ArgumentException("La lecture des stocks est limitée à 50 variantes par lot.");
        }

        // Select is lazy, so the ToArray call is what runs this check for every id up front and
        // throws before the request is made.
        var ids = variantIds.Select(id =>
        {
            if (!id.StartsWith("gid://shopify/ProductVariant/", StringComparison.Ordinal))
            {
                throw new ArgumentException("Identifiant de variante Shopify invalide.");
            }
            return id;
        }).ToArray();
        // The shop value comes from ShopifyAddress.Shop and is sent in the JSON body together with
        // the checked ids.
        var response = await Request(session.BackendUrl, "api/shopify/inventory", HttpMethod.Post, new { shop = ShopifyAddress.Shop(session.ShopDomain), variantIds = ids }, session, ct);
        var rows = new List<ShopifyInventoryRow>();
        var hasMore = false;
        // GetProperty throws if the reply has no nodes property. Entries that are not objects are
        // skipped, so fewer variants than requested can come back.
        foreach (var node in response.GetProperty("nodes").EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // default(JsonElement) has ValueKind Undefined, so every later check on item treats a
            // missing inventoryItem as absent rather than throwing.
            var item = node.TryGetProperty("inventoryItem", out var itemValue) && itemValue.ValueKind == JsonValueKind.Object ? itemValue : default;
            // GetBoolean throws if tracked is present but not a JSON boolean.
            var tracked = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("tracked", out var trackedValue) && trackedValue.GetBoolean();
            var product = node.TryGetProperty("product", out var productValue) ? productValue : default;
            var levels = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("inventoryLevels", out var levelValue) ? levelValue : default;
            var levelNodes = levels.ValueKind == JsonValueKind.Object && levels.TryGetProperty("nodes", out var nodeValue)
                ? nodeValue.EnumerateArray().ToArray()
                : Array.Empty<JsonElement>();
            var levelPage = levels.ValueKind == JsonValueKind.Object && levels.TryGetProperty("pageInfo", out var pageValue) ? pageValue : default;
            var rowHasMore = levelPage.ValueKind == JsonValueKind.Object && levelPage.TryGetProperty("hasNextPage", out var nextValue) && nextValue.GetBoolean();
            // The overall flag is an OR over variants. If one variant out of fifty has more level
            // pages, the whole result reports hasMore.
            hasMore |= rowHasMore;
            var productId = Text(product, "id") ?? "";
            var productTitle = Text(product, "title") ?? "";
            var variantId = Text(node, "id") ?? "";
            var variantTitle = Text(node, "title") ?? "";
            var sku = Text(node, "sku");
            var inventoryItemId = Text(item, "id");
            // Either condition on its own gives the single summary row. A tracked variant with
            // zero levels is reported with tracked true and null quantities.
            if (!tracked || levelNodes.Length == 0)
            {
                rows.Add(new ShopifyInventoryRow(productId, productTitle, variantId, variantTitle, sku, tracked, null, null, null, null, null, null, rowHasMore, inventoryItemId));
                continue;
            }
            foreach (var level in levelNodes)
            {
                var location = level.TryGetProperty("location", out var locationValue) ? locationValue : default;
                var quantityValue = level.TryGetProperty("quantities", out var value) ? value : default;
                rows.Add(new ShopifyInventoryRow(productId, productTitle, variantId, variantTitle, sku, tracked, Text(location, "id"), Text(location, "name"), Quantity("available"), Quantity("on_hand"), Quantity("committed"), Quantity("incoming"), rowHasMore, inventoryItemId));

                // Scans the quantities array for the first entry whose name matches and whose
                // quantity fits in an Int32. It yields null when the array is missing or no entry
                // matches, so one absent quantity name does not hide the others.
                int? Quantity(string name)
                {
                    if (quantityValue.ValueKind != JsonValueKind.Array)
                    {
                        return null;
                    }
                    foreach (var quantity in quantityValue.EnumerateArray())
                    {
                        if (Text(quantity, "name") == name && quantity.TryGetProperty("quantity", out var amount) && amount.TryGetInt32(out var number))
                        {
                            return number;
                        }
                    }
                    return null;
                }
            }
        }
        return new ShopifyInventoryResult(rows, hasMore);
    }
    /// <summary>
    /// Returns one page of up to 50 pages, blogs or articles, together with the cursor needed for
    /// the next page.
    /// </summary>
    public async Task<ShopifyContentPage> ListContentAsync(
        ShopifySession session,
        string resource,
        string? cursor,
        CancellationToken ct)
    {
        if (!session.CanReadContent)
        {
            throw new ShopifyGatewayException("Autorisez read_content pour consulter les pages et articles Shopify.", 403);
        }
        // resource becomes the root field name inside the query text, so only these three values
        // may reach the interpolation.
        if (resource is not ("pages" or "blogs" or "articles"))
        {
            throw new ArgumentException("Type de contenu Shopify invalide.", nameof(resource));
        }
        // The same 512-character limit is applied to cursors in ListStoreFilesAsync.
        if (cursor is not null && cursor.Length > 512)
        {
            throw new ArgumentException("Curseur Shopify trop long.", nameof(cursor));
        }
        // Only pages ask for bodySummary, only articles ask for blog and image, and blogs ask for
        // no publication fields, so those values come back null for the other types.
        var fields = resource switch
        {
            "pages" => "id title handle bodySummary isPublished publishedAt updatedAt",
            "blogs" => "id title handle updatedAt",
            _ => "id title handle isPublished publishedAt updatedAt blog { id title handle } image { url altText }"
        };
        // Blogs are listed without a sort. For pages and articles the root becomes, for example,
        // pages(first: $first, after: $after, sortKey: UPDATED_AT, reverse: true), so the most
        // recently updated items come first.
        var sort = resource == "blogs" ? "" : ", sortKey: UPDATED_AT, reverse: true";
        // Doubled braces in the interpolated part produce literal GraphQL braces. The
        // myshopifyDomain selection is what VerifyContentShop compares with the session, and the
        // two metafields are aliased so ContentSeoValue can read them by fixed names.
        var query =
            "query ContentList($first: Int!, $after: String) { " +
            "shop { myshopifyDomain } " +
            $"{resource}(first: $first, after: $after{sort}) {{ " +
            "edges { cursor node { " + fields + " " +
            "seoTitle: metafield(namespace: \"global\", key: \"title_tag\") { value } " +
            "seoDescription: metafield(namespace: \"global\", key: \"description_tag\") { value }" +
            "  } } pageInfo { hasNextPage endCursor } } }";
        // A null cursor is sent as a null after variable, which asks for the first page.
        JsonElement document = await QueryAsync(
            session,
            query,
            new { first = 50, after = cursor },
            ct);
        // Verification runs before any item is read, so a reply for a different shop yields no
        // items.
        VerifyContentShop(document, session);
        var data = document.GetProperty(resource);
        var items = new List<ShopifyContentItem>();
        foreach (var edge in data.GetProperty("edges").EnumerateArray())
        {
            if (!edge.TryGetProperty("node", out var node) || node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var blog = node.TryGetProperty("blog", out var blogElement) ? blogElement : default;
            var image = node.TryGetProperty("image", out var imageElement) ? imageElement : default;
            // isPublished is accepted only as a literal true or false; any other value, or its
            // absence, becomes null.
            items.Add(new ShopifyContentItem(
                Text(node, "id") ?? "",
                Text(node, "title") ?? "",
                Text(node, "handle") ?? "",
                resource,
                node.TryGetProperty("isPublished", out var published) &&
                    published.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? published.GetBoolean()
                        : null,
                Text(node, "publishedAt"),
                Text(node, "updatedAt"),
                Text(node, "bodySummary"),
                ContentSeoValue(node, "seoTitle"),
                ContentSeoValue(node, "seoDescription"),
                Text(blog, "title"),
                Text(image, "url"),
                Text(blog, "handle")));
        }
        var pageInfo = data.GetProperty("pageInfo");
        // hasNextPage is required here and GetBoolean throws if it is missing, whereas endCursor
        // is read through Text.
        return new ShopifyContentPage(items, pageInfo.GetProperty("hasNextPage").GetBoolean(), Text(pageInfo, "endCursor"));
    }

    /// <summary>
    /// Lists one page of the shop's file library through the backend with a GET request, resolving
    /// URLs, sizes and dimensions from several alternative JSON fields.
    /// </summary>
    public async Task<ShopifyStoreFilesPage> ListStoreFilesAsync(
        ShopifySession session,
        string? cursor,
        CancellationToken ct)
    {
        if (!session.CanReadFiles)
        {
            throw new ShopifyGatewayException("Autorisez read_files pour consulter la médiathèque Shopify.", 403);
        }
        if (cursor is not null && cursor.Length > 512)
        {
            throw new ArgumentException("Curseur Shopify trop long.", nameof(cursor));
        }
        var route = "api/shopify/files?shop=" + Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain));
        // An empty cursor is treated like null and no after parameter is added.
        if (!string.IsNullOrEmpty(cursor))
        {
            route += "&after=" + Uri.EscapeDataString(cursor);
        }
        var response = await Request(session.BackendUrl, route, HttpMethod.Get, null, session, ct);
        var files = new List<ShopifyStoreFile>();
        foreach (var edge in response.GetProperty("edges").EnumerateArray())
        {
            if (!edge.TryGetProperty("node", out var node) || node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // __typename distinguishes file kinds, and File is used when it is missing.
            var type = Text(node, "__typename") ?? "File";
            var image = node.TryGetProperty("image", out var imageValue) ? imageValue : default;
            var preview = node.TryGetProperty("preview", out var previewValue) &&
                previewValue.ValueKind == JsonValueKind.Object &&
                previewValue.TryGetProperty("image", out var previewImage)
                    ? previewImage
                    : default;
            var source = node.TryGetProperty("originalSource", out var sourceValue) &&
                sourceValue.ValueKind == JsonValueKind.Object
                    ? sourceValue
                    : default;
            var candidates = node.TryGetProperty("sources", out var sourcesValue) &&
                sourcesValue.ValueKind == JsonValueKind.Array
                    ? sourcesValue.EnumerateArray().ToArray()
                    : [];
            // Only the first entry of sources is used as a fallback; a missing or empty array
            // leaves candidate at default.
            var candidate = candidates.FirstOrDefault();

            // The order is the node url, then image url, originalSource url, originUrl and the
            // first source url. The first non-null value wins, so an image file with both url and
            // image.url keeps the node url.
            var preferredUrl = Text(node, "url") ??
                Text(image, "url") ??
                Text(source, "url") ??
                Text(node, "originUrl") ??
                Text(candidate, "url");
            // The display URL prefers the thumbnail, then the full image, then the preview image,
            // and never uses video sources.
            var displayUrl = Text(image, "thumbnailUrl") ??
                Text(image, "url") ??
                Text(preview, "url");
            // Width, height and mime type each fall back through the same element order. The byte
            // size tries originalFileSize, then originalSource.fileSize, then the first source's
            // filesize key, and each one must parse as Int64.
            files.Add(new ShopifyStoreFile(
                Text(node, "id") ?? "",
                type,
                Text(node, "alt"),
                Text(node, "createdAt"),
                Text(node, "fileStatus"),
                Text(node, "mimeType") ?? Text(source, "mimeType") ?? Text(candidate, "mimeType"),
                preferredUrl,
                displayUrl,
                Number(image, "width") ?? Number(source, "width") ?? Number(candidate, "width") ?? Number(preview, "width"),
                Number(image, "height") ?? Number(source, "height") ?? Number(candidate, "height") ?? Number(preview, "height"),
                node.TryGetProperty("originalFileSize", out var sizeValue) && sizeValue.TryGetInt64(out var size)
                    ? size
                    : source.ValueKind == JsonValueKind.Object && source.TryGetProperty("fileSize", out var sourceSize) && sourceSize.TryGetInt64(out var directSourceSize)
                        ? directSourceSize
                        : candidate.ValueKind == JsonValueKind.Object && candidate.TryGetProperty("filesize", out var candidateSize) && candidateSize.TryGetInt64(out var candidateValue)
                            ? candidateValue
                            : null));
        }
        // Unlike ListContentAsync, a missing pageInfo is tolerated here and yields false with the
        // endCursor passed through Text on a default element.
        var pageInfo = response.TryGetProperty("pageInfo", out var info) ? info : default;
        return new ShopifyStoreFilesPage(
            files,
            pageInfo.ValueKind == JsonValueKind.Object &&
                pageInfo.TryGetProperty("hasNextPage", out var next) &&
                next.GetBoolean(),
            Text(pageInfo, "endCursor"));
    }
}
