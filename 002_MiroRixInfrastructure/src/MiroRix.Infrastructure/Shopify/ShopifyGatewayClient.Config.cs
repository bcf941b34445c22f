/*
 * Talks to a backend gateway in front of Shopify and turns its HTTP failures into French messages
 * for the user. Request is the shared HTTP path for the configuration, content write, inventory
 * and delete calls. It adds a bearer token only when a session is given, and it either returns a
 * cloned JSON root or throws ShopifyGatewayException carrying the status code. The content,
 * inventory and file methods check the session's permission flags and validate resource names,
 * Shopify GIDs and batch sizes before any network call. Rejected input fails locally with a
 * 403-coded exception or an ArgumentException.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MiroRix.Application.Shopify;

namespace MiroRix.Infrastructure.Shopify;

public sealed partial class ShopifyGatewayClient : IShopifyCommercialGateway, IShopifyGateway, IShopifyProductMediaOrderingGateway, IShopifyFilesGateway, IShopifyProductVariantsGateway, IShopifyVariantMediaGateway, IShopifyProductDetailGateway, IShopifyCustomersGateway, IShopifyProductImageCopyGateway, IShopifyProductVideoGateway
{
    /// <summary>
    /// Resolves the path against the backend base and sends the request with the shared Json
    /// serializer options. On a non-success status it builds a message from the status, then may
    /// refine it from the response body, and throws. On success it returns the parsed body.
    /// </summary>
    private async Task<JsonElement> Request(string backend, string path, HttpMethod method, object? body, ShopifySession? session, CancellationToken ct)
    {
        // Every path passed in has no leading slash, so it resolves under the directory of the
        // base URI instead of replacing the base's whole path.
        var uri = new Uri(ShopifyAddress.Backend(backend), path);
        using var request = new HttpRequestMessage(method, uri);
        try
        {
            // The configuration calls pass a null session, so they go out without an Authorization
            // header.
            if (session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            using var response = await http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                var message = response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => "La connexion Shopify a expiré ou a été révoquée. Reconnectez la boutique.",
                    System.Net.HttpStatusCode.Forbidden => "Cette connexion ne permet pas cette opération. Reconnectez la boutique avec les autorisations nécessaires.",
                    System.Net.HttpStatusCode.NotFound => "La passerelle Shopify n’est pas encore déployée sur ce serveur, ou la fiche est introuvable.",
                    System.Net.HttpStatusCode.Conflict => "La fiche a changé sur Shopify. Synchronisez puis reprenez la version Shopify avant de publier.",
                    System.Net.HttpStatusCode.TooManyRequests => "Shopify limite temporairement les requêtes. Réessayez dans quelques instants.",
                    System.Net.HttpStatusCode.ServiceUnavailable => "La connexion Shopify doit être configurée sur le serveur avant de connecter une boutique.",
                    _ => "L’opération Shopify n’a pas abouti. Vos brouillons locaux sont conservés."
                };
                // Only 403, 409 and 422 bodies are inspected. 422 has no arm in the status switch
                // above, so it starts from the generic message and keeps it unless the body
                // supplies something better.
                if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.UnprocessableEntity)
                    try
                    {
                        // If the failure body is not JSON, the JsonException is swallowed and the
                        // status-based message stands.
                        using var failure = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                        // The backend "error" value is used only if it is a string of 1 to 500
                        // characters. Known codes map to fixed French text. An unknown code
                        // containing a space is treated as readable text and shown as is. Any
                        // other value keeps the status message. For example, a 409 with
                        // "inventory_changed" replaces the conflict text, while a 409 with
                        // "some_code" keeps it.
                        if (failure.RootElement.TryGetProperty("error", out var backendCode) && backendCode.ValueKind == JsonValueKind.String && backendCode.GetString() is { Length: > 0 and <= 500 } code)
                            message = code switch
                            {
                                "customer_data_restricted" => "Shopify a refusé les données client protégées. L’application doit obtenir l’accès requis dans le Partner Dashboard.",
                                "content_update_rejected" => "Shopify a refusé la modification du contenu. Vérifiez les champs puis réessayez.",
                                "inventory_changed" => "Une quantité Shopify a changé depuis l’aperçu. Actualisez les stocks et créez un nouvel aperçu avant de réessayer.",
                                "inventory_adjustment_rejected" => "Shopify a refusé la correction du stock. Vérifiez le suivi d’inventaire de la variante et l’emplacement choisi.",
                                "no_open_fulfillment_orders" => "Shopify ne trouve aucun article restant à expédier pour cette commande. Actualisez la commande dans Shopify puis réessayez.",
                                "fulfillment_not_found" => "Cette expédition n’existe plus dans Shopify. Rechargez la commande avant de modifier son suivi.",
                                "bad_request" => "Les informations du suivi sont incomplètes ou invalides. Vérifiez le transporteur, le numéro et le lien.",
                                "write_products_required" => "Cochez « Autoriser la modification des produits » puis reconnectez la boutique : l’ajout d’images et l’enregistrement des fiches exigent l’autorisation write_products.",
                                "write_files_required" => "Autorisez write_files (gestion des fichiers) puis reconnectez la boutique pour supprimer des images de produit.",
                                "write_content_required" => "Autorisez write_content dans Shopify pour publier les modifications Pages & Blog.",
                                "read_content_required" => "Autorisez read_content dans Shopify pour ouvrir ce contenu.",
                                "content_changed" => "Ce contenu a été modifié dans Shopify depuis son ouverture. Rechargez-le avant de publier votre brouillon.",
                                "inventory_permission_missing" => "Autorisez write_inventory et vérifiez que votre compte Shopify peut modifier les quantités à cet emplacement.",
                                "read_customers_required" => "Reconnectez la boutique et autorisez read_customers pour consulter les clients.",
                                _ when code.Contains(' ') => code,
                                _ => message
                            };
                        // These are appended even when the error code has already replaced the
                        // message. Only the first five entries are read, and only non-blank string
                        // "message" values of at most 300 characters survive. For example,
                        // messages "A" and "B" give the message plus " Shopify : A · B".
                        if (failure.RootElement.TryGetProperty("userErrors", out var userErrors) && userErrors.ValueKind == JsonValueKind.Array)
                        {
                            var messages = userErrors.EnumerateArray().Take(5).Select(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null).Where(m => !string.IsNullOrWhiteSpace(m) && m!.Length <= 300).Cast<string>().ToArray();
                            if (messages.Length > 0) message += " Shopify : " + string.Join(" · ", messages);
                        }
                    }
                    catch (JsonException) { }
                // The numeric status travels with the exception, so callers can tell 401, 403 and
                // 409 apart without parsing the text.
                throw new ShopifyGatewayException(message, (int)response.StatusCode);
            }
            // Clone is required because the JsonDocument is disposed when this statement ends, and
            // a bare RootElement would then be unusable. An empty success body also fails to parse
            // and lands in the code-0 exception below.
            try { using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); return doc.RootElement.Clone(); }
            catch (JsonException) { throw new ShopifyGatewayException("Réponse Shopify illisible. Aucune donnée locale n’a été remplacée.", 0); }
        }
        finally { request.Dispose(); }
    }
    /// <summary>
    /// Each overload in this chain adds one more flag, passes false for it and forwards to the
    /// next, ending at the twelve-flag version. Any flag a caller cannot pass is therefore off.
    /// </summary>
    public Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, CancellationToken ct) => ConfigAsync(backend, write, orders, false, ct);
    public Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, false, ct);
    public Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, false, ct);
    public async Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, CancellationToken ct) => await ConfigAsync(backend, write, orders, inventory, files, filesWrite, false, ct);
    public async Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, CancellationToken ct) => await ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, false, ct);
    public async Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, CancellationToken ct) => await ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, content, false, ct);
    public async Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, bool inventoryWrite, CancellationToken ct) => await ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, content, inventoryWrite, false, ct);
    public Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, bool inventoryWrite, bool contentWrite, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, content, inventoryWrite, contentWrite, false, ct);
    public async Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, bool inventoryWrite, bool contentWrite, bool discounts, CancellationToken ct) => await ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, content, inventoryWrite, contentWrite, discounts, false, ct);
    /// <summary>
    /// Adds "name=1" to the query string for each true flag, in a fixed order. For example, write
    /// and files set gives "api/shopify/config?write=1&amp;files=1". With every flag false there is
    /// no "?". A JSON null body deserializes to null and is turned into a code-0 exception.
    /// </summary>
    public async Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, bool inventoryWrite, bool contentWrite, bool discounts, bool customers, CancellationToken ct)
    {
        var query = new List<string>();
        if (write) query.Add("write=1"); if (orders) query.Add("orders=1"); if (inventory) query.Add("inventory=1"); if (inventoryWrite) query.Add("inventoryWrite=1");
        if (files) query.Add("files=1"); if (filesWrite) query.Add("filesWrite=1"); if (reports) query.Add("reports=1"); if (content) query.Add("content=1"); if (contentWrite) query.Add("contentWrite=1"); if (discounts) query.Add("discounts=1");
        if (customers) query.Add("customers=1"); var path = "api/shopify/config" + (query.Count == 0 ? "" : "?" + string.Join("&", query));
        var document = await Request(backend, path, HttpMethod.Get, null, null, ct);
        return document.Deserialize<ShopifyConfig>(Json) ?? throw new ShopifyGatewayException("Configuration Shopify indisponible.", 0);
    }
    /// <summary>
    /// Reads the "value" of an aliased metafield object. It returns null when the alias itself is
    /// absent from the node.
    /// </summary>
    private static string? ContentSeoValue(JsonElement node, string name) => node.TryGetProperty(name, out var value) ? Text(value, "value") : null;
    /// <summary>
    /// Compares the response's myshopifyDomain with the session's normalized shop domain. This
    /// rejects data returned for a store other than the session's, and a response with no shop
    /// object at all.
    /// </summary>
    private static void VerifyContentShop(JsonElement data, ShopifySession session)
    {
        if (!data.TryGetProperty("shop", out var shop) || Text(shop, "myshopifyDomain") != ShopifyAddress.Shop(session.ShopDomain))
            throw new InvalidDataException("La boutique ne correspond pas à la session.");
    }
    /// <summary>
    /// Delegates to ListContentAsync, passing the resource and cursor unchanged.
    /// </summary>
    public Task<ShopifyContentPage> ContentAsync(ShopifySession session, string resource, string? cursor, CancellationToken ct) => ListContentAsync(session, resource, cursor, ct);
    public async Task<ShopifyContentDetail> ContentDetailAsync(ShopifySession session, string id, string resource, CancellationToken ct)
    {
        if (!session.CanReadContent) throw new ShopifyGatewayException("Autorisez read_content pour consulter les pages et articles Shopify.", 403);
        // The anchored pattern ties the id to the resource: a Page GID sent as "articles" is
        // rejected, and so is a numeric id longer than 20 digits.
        var pattern = resource switch { "pages" => @"^gid://shopify/Page/[0-9]{1,20}$", "blogs" => @"^gid://shopify/Blog/[0-9]{1,20}$", "articles" => @"^gid://shopify/Article/[0-9]{1,20}$", _ => throw new ArgumentException("Type de contenu Shopify invalide.", nameof(resource)) };
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new ArgumentException("Identifiant de contenu Shopify invalide.", nameof(id));
        // The default arm is only reached for "articles", because any other unknown resource
        // already threw above.
        var type = resource switch { "pages" => "Page", "blogs" => "Blog", _ => "Article" };
        var extra = resource switch { "pages" => "body isPublished", "blogs" => "", _ => "body summary tags isPublished publishedAt blog { id title handle }" };
        // %TYPE% and %EXTRA% are replaced ordinally. The SEO title and description come from the
        // "global" namespace metafields title_tag and description_tag, aliased as seoTitle and
        // seoDescription.
        const string query = "query ContentItem($id: ID!) { shop { myshopifyDomain } node(id: $id) { __typename ... on %TYPE% { id title handle updatedAt %EXTRA% seoTitle: metafield(namespace: \"global\", key: \"title_tag\") { value } seoDescription: metafield(namespace: \"global\", key: \"description_tag\") { value }  } } }";
        var data = await QueryAsync(session, query.Replace("%TYPE%", type, StringComparison.Ordinal).Replace("%EXTRA%", extra, StringComparison.Ordinal), new { id }, ct, false);
        VerifyContentShop(data, session);
        var node = data.GetProperty("node");
        // Shopify answers an unknown or wrong-type id with a null or differently typed node.
        // Checking __typename and id turns both cases into the same 404.
        if (node.ValueKind != JsonValueKind.Object || Text(node, "__typename") != type || Text(node, "id") != id) throw new ShopifyGatewayException("Le contenu Shopify est introuvable.", 404);
        // Only articles request a blog. For pages and blogs this stays default(JsonElement) and is
        // passed to Text as is.
        var blog = node.TryGetProperty("blog", out var raw) ? raw : default;
        // Non-string entries are dropped, and a missing or non-array tags field yields an empty
        // array.
        var tags = node.TryGetProperty("tags", out var rawTags) && rawTags.ValueKind == JsonValueKind.Array ? rawTags.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString() ?? "").ToArray() : Array.Empty<string>();
        // The id falls back to the requested id, while title, handle and body fall back to "".
        // isPublished is null when the field is missing or not a boolean, which is the case for
        // blogs.
        return new ShopifyContentDetail(Text(node, "id") ?? id, resource, Text(node, "title") ?? "", Text(node, "handle") ?? "", Text(node, "body") ?? "", Text(node, "summary"), ContentSeoValue(node, "seoTitle"), ContentSeoValue(node, "seoDescription"), node.TryGetProperty("isPublished", out var published) && published.ValueKind is JsonValueKind.True or JsonValueKind.False ? published.GetBoolean() : null, Text(node, "updatedAt"), Text(blog, "id"), Text(blog, "title"), Text(blog, "handle"), tags);
    }
    /// <summary>
    /// Needs both content scopes and the same resource and GID validation as the read path.
    /// baseUpdatedAt is sent with the draft. Null tags are sent as an empty array, and null SEO
    /// values as empty strings.
    /// </summary>
    public async Task UpdateContentAsync(ShopifySession session, ShopifyContentDraft draft, CancellationToken ct)
    {
        if (!session.CanReadContent || !session.CanWriteContent) throw new ShopifyGatewayException("Autorisez read_content et write_content pour modifier Pages & Blog.", 403);
        var pattern = draft.Resource switch { "pages" => @"^gid://shopify/Page/[0-9]{1,20}$", "blogs" => @"^gid://shopify/Blog/[0-9]{1,20}$", "articles" => @"^gid://shopify/Article/[0-9]{1,20}$", _ => throw new ArgumentException("Type de contenu Shopify invalide.", nameof(draft)) };
        if (!System.Text.RegularExpressions.Regex.IsMatch(draft.Id, pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new ArgumentException("Identifiant de contenu Shopify invalide.", nameof(draft));
        await Request(session.BackendUrl, "api/shopify/content/item", HttpMethod.Patch, new { shop = ShopifyAddress.Shop(session.ShopDomain), resource = draft.Resource, id = draft.Id, baseUpdatedAt = draft.BaseUpdatedAt, title = draft.Title, handle = draft.Handle, bodyHtml = draft.BodyHtml, summaryHtml = draft.SummaryHtml, tags = draft.Tags ?? Array.Empty<string>(), isPublished = draft.IsPublished, seoTitle = draft.SeoTitle ?? "", seoDescription = draft.SeoDescription ?? "", redirectNewHandle = draft.RedirectNewHandle }, session, ct);
    }
    /// <summary>
    /// The shop and id are escaped in the query string. The resource is inserted raw, but the
    /// switch below limits it to three plain literals.
    /// </summary>
    public async Task DeleteContentAsync(ShopifySession session, string id, string resource, CancellationToken ct)
    {
        if (!session.CanReadContent || !session.CanWriteContent) throw new ShopifyGatewayException("Autorisez read_content et write_content pour supprimer du contenu Pages & Blog.", 403);
        var pattern = resource switch { "pages" => @"^gid://shopify/Page/[0-9]{1,20}$", "blogs" => @"^gid://shopify/Blog/[0-9]{1,20}$", "articles" => @"^gid://shopify/Article/[0-9]{1,20}$", _ => throw new ArgumentException("Type de contenu Shopify invalide.", nameof(resource)) };
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new ArgumentException("Identifiant de contenu Shopify invalide.", nameof(id));
        await Request(session.BackendUrl, $"api/shopify/content/item?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}&resource={resource}&id={Uri.EscapeDataString(id)}", HttpMethod.Delete, null, session, ct);
    }
    /// <summary>
    /// Delegates to GetInventoryAsync with the variant ids unchanged.
    /// </summary>
    public Task<ShopifyInventoryResult> InventoryAsync(ShopifySession session, IReadOnlyList<string> variantIds, CancellationToken ct) => GetInventoryAsync(session, variantIds, ct);
    /// <summary>
    /// Requires both inventory flags on the session. A batch must hold 1 to 250 changes and carry a
    /// GUID idempotency key. For example, 0 or 251 changes, or the key "abc", throws
    /// ArgumentException before any request is made.
    /// </summary>
    public async Task AdjustInventoryAsync(ShopifySession session, ShopifyInventoryAdjustmentBatch batch, CancellationToken ct)
    {
        if (!session.CanReadInventory || !session.CanWriteInventory) throw new ShopifyGatewayException("Reconnectez Shopify pour autoriser read_inventory, read_locations et write_inventory.", 403);
        if (batch.Changes.Count is < 1 or > 250 || !Guid.TryParse(batch.IdempotencyKey, out _)) throw new ArgumentException("Lot de correction de stock invalide.");
        // Each change sends currentAvailable together with its delta, not the delta alone.
        var request = new { shop = ShopifyAddress.Shop(session.ShopDomain), idempotencyKey = batch.IdempotencyKey, changes = batch.Changes.Select(change => new { inventoryItemId = change.InventoryItemId, locationId = change.LocationId, currentAvailable = change.CurrentAvailable, delta = change.Delta }).ToArray() };
        await Request(session.BackendUrl, "api/shopify/inventory", HttpMethod.Patch, request, session, ct);
    }
    public Task<ShopifyStoreFilesPage> FilesAsync(ShopifySession session, string? cursor, CancellationToken ct) => ListStoreFilesAsync(session, cursor, ct);
    /// <summary>
    /// Requires write_files and a GID of one of five file types. The alt text may be at most 512
    /// characters, and the empty string is accepted. Only id and alt are sent in the update.
    /// </summary>
    public async Task UpdateFileAltAsync(ShopifySession session, string fileId, string alt, CancellationToken ct)
    {
        if (!session.CanWriteFiles) throw new ShopifyGatewayException("Autorisez write_files pour modifier le texte ALT des fichiers Shopify.", 403);
        if (!System.Text.RegularExpressions.Regex.IsMatch(fileId, "^gid://shopify/(?:MediaImage|GenericFile|Video|ExternalVideo|Model3d)/[0-9]{1,20}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new ArgumentException("Identifiant de fichier Shopify invalide.");
        if (alt.Length > 512) throw new ArgumentException("Le texte ALT ne peut pas dépasser 512 caractères.");
        await UpdateShopifyFileAsync(session, fileId, new { id = fileId, alt }, ct);
    }
    /// <summary>
    /// Awaits the upload variant that returns a result and discards that result.
    /// </summary>
    public async Task UploadStoreFileAsync(ShopifySession session, string filePath, string mimeType, CancellationToken ct) => await UploadStoreFileWithResultAsync(session, filePath, mimeType, ct);
}
