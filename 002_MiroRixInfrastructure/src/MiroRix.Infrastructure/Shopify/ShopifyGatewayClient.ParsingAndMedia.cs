/*
 * Turns Shopify GraphQL product JSON into ShopifyProduct, ShopifyMedia and ShopifyMediaPage
 * values, and performs three product media writes: copying a CDN image onto a product, reordering
 * its media, and uploading a video. The three parsers repeat the same per-item media reading and
 * lean on the Text, Number and More helpers, which return null or false instead of throwing on
 * missing or mistyped fields. Each write first requires session.CanWrite and passes the product id
 * through ShopifyAddress.ProductNumber. After that, a write either sends a productUpdate mutation
 * through QueryAsync or calls the backend through Request and polls a job. Video upload stages a
 * target, POSTs the file there, then attaches the resulting resource URL with a second mutation.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text;
using System.Diagnostics;
using MiroRix.Application.Shopify;

namespace MiroRix.Infrastructure.Shopify;

public sealed partial class ShopifyGatewayClient : IShopifyCommercialGateway, IShopifyGateway, IShopifyProductMediaOrderingGateway, IShopifyFilesGateway, IShopifyProductVariantsGateway, IShopifyVariantMediaGateway, IShopifyProductDetailGateway, IShopifyCustomersGateway, IShopifyProductImageCopyGateway, IShopifyProductVideoGateway
{
    /// <summary>
    /// Fields read with GetProperty (id, seo, tags, and the edges of any connection that is
    /// present) must exist, or JsonElement throws. Optional fields go through Text and Number and
    /// become null.
    /// </summary>
    public static ShopifyProduct ParseProduct(JsonElement node)
    {
        var id = node.GetProperty("id").GetString() ?? "";
        ShopifyAddress.ProductNumber(id);
        var seo = node.GetProperty("seo");
        var media = new List<ShopifyMedia>();
        // When media, collections or variants are absent, the out variable stays a default
        // JsonElement whose ValueKind is Undefined. The matching *HasMore flag below then comes
        // out false through More.
        if (node.TryGetProperty("media", out var mediaList))
        {
            foreach (var edge in mediaList.GetProperty("edges").EnumerateArray())
            {
                var item = edge.GetProperty("node");
                var type = Text(item, "mediaContentType") ?? "UNKNOWN";
                // A missing or non-object image leaves a default element, so Text and Number on it
                // give null rather than throwing.
                var image = item.TryGetProperty("image", out var currentImage) && currentImage.ValueKind == JsonValueKind.Object
                    ? currentImage
                    : default;
                // Lecture commerciale indexable uniquement (aucun binaire ni original.src).
                var url = Text(image, "url");
                // The preview image is only a fallback. It is read only when the item has no
                // direct image URL, e.g. a video whose own image is absent but whose preview image
                // carries a url.
                if (item.TryGetProperty("preview", out var previewElement) && previewElement.ValueKind == JsonValueKind.Object &&
                    previewElement.TryGetProperty("image", out var previewImage) && url is null)
                {
                    url = Text(previewImage, "url");
                }
                // Images use their own URL as thumbnail; other types use embedUrl. Example: a
                // VIDEO with no embedUrl and sources [{}, {url:"a"}] gets "a" from the first
                // source that has a string url.
                var thumbnailUrl = type == "IMAGE" ? url : Text(item, "embedUrl");
                if (thumbnailUrl is null && item.TryGetProperty("sources", out var sources) && sources.ValueKind == JsonValueKind.Array)
                {
                    thumbnailUrl = sources.EnumerateArray().Select(source => Text(source, "url")).FirstOrDefault(value => value is not null);
                }
                // Alt text prefers the item's alt and falls back to the image's altText.
                media.Add(new ShopifyMedia(
                    type,
                    thumbnailUrl,
                    url,
                    Text(item, "alt") ?? Text(image, "altText"),
                    Number(image, "width"),
                    Number(image, "height"),
                    Text(item, "id"),
                    Text(item, "status")));
            }
        }
        // Collection id and title use GetString directly, so a JSON null there becomes a null
        // string and a non-string value throws.
        var collections = node.TryGetProperty("collections", out var collectionList)
            ? collectionList.GetProperty("edges").EnumerateArray()
                .Select(e => e.GetProperty("node")).Select(c => new ShopifyCollection(c.GetProperty("id").GetString(), c.GetProperty("title").GetString())).ToList()
            : new List<ShopifyCollection>();
        // Taxable stays null unless the JSON holds a real boolean. Variant media come from
        // ParseMedia, which is null when the variant has no media object. The last argument is
        // true only when that media connection reports a next page.
        var variants = node.TryGetProperty("variants", out var variantList)
            ? variantList.GetProperty("edges").EnumerateArray()
                .Select(e => e.GetProperty("node")).Select(v => new ShopifyVariant(
                    v.GetProperty("id").GetString(),
                    Text(v, "title") ?? "",
                    Text(v, "price") ?? "",
                    Text(v, "sku"),
                    v.TryGetProperty("taxable", out var taxable) && taxable.ValueKind is JsonValueKind.True or JsonValueKind.False ? taxable.GetBoolean() : null,
                    ParseMedia(v),
                    v.TryGetProperty("media", out var variantMedia) && More(variantMedia))).ToList()
            : new List<ShopifyVariant>();

        return new ShopifyProduct
        {
            Id = id,
            Title = Text(node, "title") ?? "",
            DescriptionHtml = Text(node, "descriptionHtml") ?? "",
            Handle = Text(node, "handle") ?? "",
            Status = Text(node, "status") ?? "",
            SeoTitle = Text(seo, "title"),
            SeoDescription = Text(seo, "description"),
            UpdatedAt = Text(node, "updatedAt"),
            PublishedAt = Text(node, "publishedAt"),
            OnlineStoreUrl = Text(node, "onlineStoreUrl"),
            Tags = JsonSerializer.Deserialize<string[]>(node.GetProperty("tags")) ?? Array.Empty<string>(),
            Media = media,
            Collections = collections,
            Variants = variants,
            MediaHasMore = More(mediaList),
            CollectionsHasMore = More(collectionList),
            VariantsHasMore = More(variantList)
        };
    }
    /// <summary>
    /// Returns null rather than an empty list when the node has no media object, so callers can
    /// tell "not requested" from "no media". The item mapping is the same as in ParseProduct.
    /// </summary>
    private static List<ShopifyMedia>? ParseMedia(JsonElement node)
    {
        if (!node.TryGetProperty("media", out var media) || media.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return media.GetProperty("edges").EnumerateArray().Select(edge =>
        {
            var item = edge.GetProperty("node");
            var type = Text(item, "mediaContentType") ?? "UNKNOWN";
            var image = item.TryGetProperty("image", out var currentImage) && currentImage.ValueKind == JsonValueKind.Object
                ? currentImage
                : default;
            var url = Text(image, "url");
            if (item.TryGetProperty("preview", out var previewElement) && previewElement.ValueKind == JsonValueKind.Object &&
                previewElement.TryGetProperty("image", out var previewImage) && url is null)
            {
                url = Text(previewImage, "url");
            }
            var thumbnailUrl = type == "IMAGE" ? url : Text(item, "embedUrl");
            if (thumbnailUrl is null && item.TryGetProperty("sources", out var sources) && sources.ValueKind == JsonValueKind.Array)
            {
                thumbnailUrl = sources.EnumerateArray().Select(source => Text(source, "url")).FirstOrDefault(value => value is not null);
            }
            return new ShopifyMedia(
                type,
                thumbnailUrl,
                url,
                Text(item, "alt") ?? Text(image, "altText"),
                Number(image, "width"),
                Number(image, "height"),
                Text(item, "id"),
                Text(item, "status"));
        }).ToList();
    }

    /// <summary>
    /// Unlike ParseMedia, this requires media, pageInfo and a boolean hasNextPage to be present.
    /// The cursor and product updatedAt may be null.
    /// </summary>
    private static ShopifyMediaPage ParseProductMediaPage(JsonElement product)
    {
        var media = product.GetProperty("media");
        var pageInfo = media.GetProperty("pageInfo");
        var mediaItems = media.GetProperty("edges").EnumerateArray().Select(edge =>
        {
            var item = edge.GetProperty("node");
            var type = Text(item, "mediaContentType") ?? "UNKNOWN";
            var image = item.TryGetProperty("image", out var currentImage) && currentImage.ValueKind == JsonValueKind.Object
                ? currentImage
                : default;
            var url = Text(image, "url");
            if (item.TryGetProperty("preview", out var previewElement) && previewElement.ValueKind == JsonValueKind.Object &&
                previewElement.TryGetProperty("image", out var previewImage) && url is null)
            {
                url = Text(previewImage, "url");
            }
            var thumbnailUrl = type == "IMAGE" ? url : Text(item, "embedUrl");
            if (thumbnailUrl is null && item.TryGetProperty("sources", out var sources) && sources.ValueKind == JsonValueKind.Array)
            {
                thumbnailUrl = sources.EnumerateArray().Select(source => Text(source, "url")).FirstOrDefault(value => value is not null);
            }
            return new ShopifyMedia(
                type,
                thumbnailUrl,
                url,
                Text(item, "alt") ?? Text(image, "altText"),
                Number(image, "width"),
                Number(image, "height"),
                Text(item, "id"),
                Text(item, "status"));
        }).ToList();
        // The end cursor and hasNextPage let a caller fetch the next page. updatedAt is read from
        // the product, not from the media.
        return new ShopifyMediaPage(
            mediaItems,
            pageInfo.GetProperty("hasNextPage").GetBoolean(),
            Text(pageInfo, "endCursor"),
            Text(product, "updatedAt"));
    }

    /// <summary>
    /// True only for an object whose pageInfo.hasNextPage is true. An Undefined element from a
    /// failed TryGetProperty yields false.
    /// </summary>
    private static bool More(JsonElement value) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty("pageInfo", out var info) && info.GetProperty("hasNextPage").GetBoolean();
    /// <summary>
    /// Null for non-objects, missing keys and any non-string value, including JSON null and
    /// numbers.
    /// </summary>
    private static string? Text(JsonElement value, string key) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    /// <summary>
    /// A missing or unparsable value gives null, because TryParse fails on a null string.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement value, string key) => DateTimeOffset.TryParse(Text(value, key), out var date) ? date : null;
    private static int? Number(JsonElement value, string key) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var p) && p.TryGetInt32(out var v) ? v : null;
    /// <summary>
    /// Picks the first quantity entry whose name matches case-insensitively and holds an Int32
    /// quantity. Matching entries without one are skipped, and a non-array list gives null.
    /// </summary>
    private static int? QuantityNumber(string name, ref AnalyticsResponse response) => response.quantities.ValueKind == JsonValueKind.Array ? response.quantities.EnumerateArray().Where(q => string.Equals(Text(q, "name"), name, StringComparison.OrdinalIgnoreCase)).Select(q => q.TryGetProperty("quantity", out var p) && p.TryGetInt32(out var v) ? (int?)v : null).FirstOrDefault(v => v is not null) : null;
    /// <summary>An analytics answer whose quantities list <see cref="QuantityNumber"/> reads.</summary>
    private readonly record struct AnalyticsResponse(JsonElement quantities);

    /// <summary>
    /// Adds one image to the product from a Shopify CDN URL without touching existing media.
    /// </summary>
    public async Task CopyImageToProductAsync(ShopifySession session, string productId, string sourceUrl, string alt, CancellationToken ct)
    {
        if (!session.CanWrite) throw new ShopifyGatewayException("Autorisez l’écriture des produits avant de copier une image.", (int)HttpStatusCode.Forbidden);
        ShopifyAddress.ProductNumber(productId);
        // The source must be an absolute https URL on exactly cdn.shopify.com with no user info.
        // Subdomains or http are rejected.
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "cdn.shopify.com" || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("L’image doit provenir du CDN Shopify.");
        if (alt.Length > 512) throw new ArgumentException("Le texte ALT est limité à 512 caractères.");
        var media = new[] { new { originalSource = uri.AbsoluteUri, mediaContentType = "IMAGE", alt } };
        // Aucun média n'est supprimé : Shopify ajoute seulement une nouvelle image à la fiche courante.
        const string query = "mutation CopyLibraryImage($product: ProductUpdateInput!, $media: [CreateMediaInput!]) {\n  productUpdate(product: $product, media: $media) {\n    product { id }\n    userErrors { field message }\n  }\n}";
        // The product is identified by its full id as passed in, and the media array holds the
        // single image built above.
        var data = await QueryAsync(session, query, new { product = new { id = productId }, media }, ct);
        var result = data.GetProperty("productUpdate");
        var errors = result.GetProperty("userErrors");
        // All user error messages are joined with " · " into one exception.
        if (errors.GetArrayLength() > 0)
            throw new ShopifyGatewayException(string.Join(" · ", errors.EnumerateArray().Select(error => error.GetProperty("message").GetString())));
        // An empty userErrors list is not enough: a null product is also treated as failure.
        if (result.GetProperty("product").ValueKind != JsonValueKind.Object)
            throw new ShopifyGatewayException("Shopify n’a pas confirmé la copie de l’image.");
    }

    public async Task ReorderProductMediaAsync(ShopifySession session, string productId, IReadOnlyList<ShopifyProductMediaMove> moves, CancellationToken ct)
    {
        if (!session.CanWrite) throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.", (int)HttpStatusCode.Forbidden);
        var productNumber = ShopifyAddress.ProductNumber(productId);
        // Accepts 1 to 250 moves with non-negative positions, media ids of four Shopify media
        // kinds, and no duplicate ids. Example: two moves for the same MediaImage id give 1
        // distinct out of 2 and are rejected.
        if (moves.Count is < 1 or > 250 || moves.Any(move => move.NewPosition < 0 || !Regex.IsMatch(move.MediaId, "^gid://shopify/(?:MediaImage|Video|ExternalVideo|Model3d)/[A-Za-z0-9_-]{1,80}$")) || moves.Select(move => move.MediaId).Distinct(StringComparer.Ordinal).Count() != moves.Count)
            throw new ArgumentException("La liste de déplacement des médias n’est pas valide.");
        // The reorder is asynchronous on Shopify's side, so this PATCH only returns a job id that
        // must be polled.
        var response = await Request(session.BackendUrl, "api/shopify/products/" + productNumber + "/media", HttpMethod.Patch, new
        {
            shop = session.ShopDomain,
            moves = moves.Select(move => new { id = move.MediaId, newPosition = move.NewPosition }).ToArray()
        }, session, ct);
        // The job id must be a Job gid with a 36-character hex-and-dash suffix before it is echoed
        // back in the polling URL.
        if (!response.TryGetProperty("jobId", out var job) || job.ValueKind != JsonValueKind.String || !Regex.IsMatch(job.GetString() ?? "", "^gid://shopify/Job/[0-9a-f-]{36}$", RegexOptions.IgnoreCase))
            throw new ShopifyGatewayException("Shopify n’a pas retourné le suivi du réordonnancement.");
        // The elapsed time is checked only after each poll, so at least one status request is
        // always made. A job that finishes in time returns even near the limit.
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var progress = await Request(session.BackendUrl, $"api/shopify/products/{productNumber}/media?shop={Uri.EscapeDataString(session.ShopDomain)}&jobId={Uri.EscapeDataString(job.GetString()!)}", HttpMethod.Get, null, session, ct);
            if (progress.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
                return;
            // After 30 seconds without done=true this gives up with an exception, though the job
            // may still complete on Shopify later.
            if (stopwatch.Elapsed >= TimeSpan.FromSeconds(30))
                throw new ShopifyGatewayException("Shopify traite encore le nouvel ordre des images. Actualisez la fiche dans quelques instants.");
            // The 750 ms pause honours the token, and cancellation is also checked at the top of
            // each loop.
            await Task.Delay(TimeSpan.FromMilliseconds(750), ct);
        }
    }

    /// <summary>
    /// A URI qualifies if IsShopifyUploadUri accepts it, or if it is https on the default port with
    /// no user info and either sits on the storage host under a path starting "/shopify-video-" or
    /// on the fixed originals bucket host.
    /// </summary>
    private static bool IsVideoUploadUri(Uri uri) => IsShopifyUploadUri(uri) ||
                                                      (uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) &&
                                                       ((uri.Host == "storage.googleapis.com" && uri.AbsolutePath.StartsWith("/shopify-video-", StringComparison.Ordinal)) ||
                                                        uri.Host == "shopify-video-production-core-originals.s3.amazonaws.com"));

    /// <summary>
    /// Stages a video upload target, sends the bytes there as a multipart POST, then attaches the
    /// staged resource to the product.
    /// </summary>
    public async Task UploadProductVideoAsync(ShopifySession session, string productId, string filename, string mimeType, Stream stream, long length, CancellationToken ct)
    {
        if (!session.CanWrite) throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.", (int)HttpStatusCode.Forbidden);
        ShopifyAddress.ProductNumber(productId);
        // Length is in bytes and must be 1 to 1,000,000,000, and only the three listed MIME types
        // pass.
        if (length is < 1 or > 1_000_000_000 || mimeType is not ("video/mp4" or "video/quicktime" or "video/webm")) throw new ArgumentException("Vidéo invalide : MP4, MOV ou WebM, 1 Go maximum.");
        const string stageQuery = "mutation StageProductVideo($input: [StagedUploadInput!]!) {\r\n  stagedUploadsCreate(input: $input) { stagedTargets { url resourceUrl parameters { name value } } userErrors { field message } }\r\n}";
        var staged = await QueryAsync(session, stageQuery, new
        {
            input = new[] { new { resource = "VIDEO", filename = Path.GetFileName(filename), mimeType, fileSize = length.ToString(System.Globalization.CultureInfo.InvariantCulture), httpMethod = "POST" } }
        }, ct);
        var stage = staged.GetProperty("stagedUploadsCreate");
        if (stage.GetProperty("userErrors").GetArrayLength() > 0) throw new ShopifyGatewayException("Shopify a refusé la préparation de cette vidéo.");
        // Only the first staged target is used, since one input was sent; an empty list makes
        // First throw.
        var target = stage.GetProperty("stagedTargets").EnumerateArray().First();
        var uploadUri = new Uri(target.GetProperty("url").GetString()!);
        var resourceUri = new Uri(target.GetProperty("resourceUrl").GetString()!);
        // Both the upload URL and the resource URL are checked before any bytes leave, so the file
        // is never posted to an unexpected host.
        if (!IsVideoUploadUri(uploadUri) || !IsVideoUploadUri(resourceUri)) throw new ShopifyGatewayException("Cible d’envoi Shopify invalide.");
        using var form = new MultipartFormDataContent();
        // The signed parameters go in before the file part, the order presigned POST forms expect.
        foreach (var parameter in target.GetProperty("parameters").EnumerateArray())
            form.Add(new StringContent(parameter.GetProperty("value").GetString()!), parameter.GetProperty("name").GetString()!);
        // The StreamContent is owned by the form, so disposing the form at the end of the method
        // also disposes the caller's stream.
        var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        form.Add(file, "file", Path.GetFileName(filename));
        // Uses uploadHttp when set, otherwise VideoUploadHttp.
        using var response = await (uploadHttp ?? VideoUploadHttp).PostAsync(uploadUri, form, ct);
        if (!response.IsSuccessStatusCode) throw new ShopifyGatewayException("Le transfert de la vidéo n’a pas abouti.", (int)response.StatusCode);
        const string mutation = "mutation AttachProductVideo($product: ProductUpdateInput!, $media: [CreateMediaInput!]!) {\r\n  productUpdate(product: $product, media: $media) { product { id } userErrors { field message } }\r\n}";
        // The video is attached by its staged resource URL with an empty alt text, and a user
        // error here means the upload succeeded but the link failed.
        var result = await QueryAsync(session, mutation, new
        {
            product = new { id = productId },
            media = new[] { new { originalSource = resourceUri.AbsoluteUri, mediaContentType = "VIDEO", alt = "" } }
        }, ct);
        if (result.GetProperty("productUpdate").GetProperty("userErrors").GetArrayLength() > 0)
            throw new ShopifyGatewayException("La vidéo transférée n’a pas pu être associée au produit.");
    }
}
