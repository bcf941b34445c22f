using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MiroRix.Application.Etsy;
using MiroRix.Application.SEO;

namespace MiroRix.Infrastructure.Etsy;

// Protocole de la passerelle Etsy (le serveur garde le secret de l’application Etsy et appelle l’API Etsy v3).
// Origine : https uniquement, sans chemin (EtsyAuthorizationRequest.ValidateBackend). JSON en camelCase.
// Authentification : « Authorization: Bearer <accessToken> » sur toutes les routes, sauf config, token et search.
// Dates en ISO 8601 ; min*/max* en secondes Unix.
//   GET    api/etsy/config                                      → {clientId, redirectUri, scopes[], version:1}
//   POST   api/etsy/token {code, verifier}                      → {accessToken, refreshToken, expiresAt, scopes}
//   POST   api/etsy/token {refreshToken}                        → idem (scopes : chaîne séparée par des espaces)
//   GET    api/etsy/shop                                        → {remoteId, name, currency}
//   GET    api/etsy/shop/sections                               → [{remoteId, title}]
//   GET    api/etsy/listings?state=&offset=&limit=100           → {count, results[EtsyListingData : remoteId, shopId, title,
//          description, price, currency, quantity, state, tags[], materials, reference, updatedAt,
//          media{photos[{width, height, altText, url, etsyImageId, thumbnailUrl}], videos[{width, height, url, thumbnailUrl, etsyVideoId}]},
//          shopSectionId, views, language]}
//   PATCH  api/etsy/listings/{id} {title, description, tags[], price, quantity, sku}   → 2xx (corps ignoré)
//   GET    api/etsy/listings/{id}/images                        → réponse Etsy telle quelle : {count, results[{listing_image_id,
//          url_fullxfull, url_570xN, url_170x135, full_width, full_height, alt_text}]}
//   POST   api/etsy/listings/{id}/images  multipart : image (fichier), rank, altText?, overwrite=true?   → 2xx
//   DELETE api/etsy/listings/{id}/images/{imageId}             → 2xx
//   DELETE api/etsy/listings/{id}/images?url=                  → 2xx (photo désignée par son URL)
//   GET    api/etsy/listings/{id}/videos                        → réponse Etsy telle quelle : {count, results[{video_id, video_url,
//          thumbnail_url, width, height, video_state}]}
//   POST   api/etsy/listings/{id}/videos  multipart : video (fichier), name   → 2xx
//   DELETE api/etsy/listings/{id}/videos/{videoId}             → 2xx
//   GET    api/etsy/receipts?offset=&limit=100[&minCreated=&maxCreated=]              → {count, results[EtsyOrderData]}
//   GET    api/etsy/receipts?offset=&limit=100&minModified=&maxModified=             → {count, results[EtsyOrderData]}
//          EtsyOrderData : remoteId, shopId, status, totalAmount, currency, buyerUserId, buyerName, updatedAt,
//          items[{listingId, title, quantity, unitPrice, options, personalization}], isPaid, isCanceled, transactionsComplete,
//          createdAt, shippingName, shippingAddress, shippingPhone, buyerEmail, trackingCode, carrierName, shippedAt,
//          buyerMessage, giftMessage, isShipped
//   POST   api/etsy/receipts/{id}/tracking {carrierName, trackingCode}               → EtsyOrderData
//   GET    api/etsy/search?keywords=&offset=&limit=100 (sans jeton)                  → {count, results[{listingId, shopId, title, price, currency, url}]}
// Page du navigateur (jamais appelée par ce client) : GET api/etsy/oauth/callback?state=&code=&error= — retour d’Etsy ;
//          renvoie vers mirorix://…?state=&code=&error= et affiche le code à coller dans l’application.
// Erreurs : statut HTTP non 2xx (401/403 : reconnexion), corps facultatif {error:"message lisible"} repris pour 400/409/422 ;
//          en-tête Retry-After (secondes) sur 429/503.
public sealed class EtsyGatewayClient(HttpClient http) : IEtsyGateway
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<EtsyGatewayConfiguration> ConfigurationAsync(Uri backend, CancellationToken ct) =>
        Read<EtsyGatewayConfiguration>(await Request(backend.AbsoluteUri, "api/etsy/config", HttpMethod.Get, null, null, ct));

    public async Task<EtsySession> ExchangeAsync(Uri backend, string code, string verifier, CancellationToken ct) =>
        Token(backend.AbsoluteUri, null, await Request(backend.AbsoluteUri, "api/etsy/token", HttpMethod.Post, new { code, verifier }, null, ct));

    public async Task<EtsySession> RefreshAsync(EtsySession session, CancellationToken ct) =>
        Token(session.BackendUrl, session.Shop, await Request(session.BackendUrl, "api/etsy/token", HttpMethod.Post, new { refreshToken = session.RefreshToken }, null, ct));

    public async Task<EtsyShopData> ShopAsync(EtsySession session, CancellationToken ct) =>
        Read<EtsyShopData>(await Request(session.BackendUrl, "api/etsy/shop", HttpMethod.Get, null, session, ct));

    public async Task<List<EtsyShopSection>> ShopSectionsAsync(EtsySession session, CancellationToken ct) =>
        Read<List<EtsyShopSection>>(await Request(session.BackendUrl, "api/etsy/shop/sections", HttpMethod.Get, null, session, ct));

    public async Task<EtsyListingPage> ListingsAsync(EtsySession session, string state, int offset, CancellationToken ct) =>
        Read<EtsyListingPage>(await Request(session.BackendUrl, $"api/etsy/listings?state={Uri.EscapeDataString(state)}&offset={offset}&limit=100", HttpMethod.Get, null, session, ct));

    public Task UpdateListingAsync(EtsySession session, long remoteId, EtsyListingUpdate update, CancellationToken ct) =>
        Request(session.BackendUrl, $"api/etsy/listings/{remoteId}", HttpMethod.Patch, update, session, ct);

    public async Task<ListingMediaAudit> ListingImagesAsync(EtsySession session, long remoteId, CancellationToken ct) =>
        ListingMediaAuditService.FromEtsyJson((await Request(session.BackendUrl, $"api/etsy/listings/{remoteId}/images", HttpMethod.Get, null, session, ct)).GetRawText());

    public Task UploadListingImageAsync(EtsySession session, long remoteId, string filePath, int rank, string altText, CancellationToken ct, bool overwrite = false)
    {
        var form = Upload("image", filePath);
        form.Add(new StringContent(rank.ToString(CultureInfo.InvariantCulture)), "rank");
        if (altText is not null) form.Add(new StringContent(altText), "altText");
        if (overwrite) form.Add(new StringContent("true"), "overwrite");
        return Request(session.BackendUrl, $"api/etsy/listings/{remoteId}/images", HttpMethod.Post, form, session, ct);
    }

    public Task DeleteListingImageAsync(EtsySession session, long remoteId, string imageUrl, CancellationToken ct) =>
        Request(session.BackendUrl, $"api/etsy/listings/{remoteId}/images?url={Uri.EscapeDataString(imageUrl)}", HttpMethod.Delete, null, session, ct);

    public Task DeleteListingImageAsync(EtsySession session, long remoteId, long imageId, CancellationToken ct) =>
        Request(session.BackendUrl, $"api/etsy/listings/{remoteId}/images/{imageId}", HttpMethod.Delete, null, session, ct);

    public async Task<ListingMediaAudit> ListingVideosAsync(EtsySession session, long remoteId, CancellationToken ct) =>
        ListingMediaAuditService.FromEtsyVideosJson((await Request(session.BackendUrl, $"api/etsy/listings/{remoteId}/videos", HttpMethod.Get, null, session, ct)).GetRawText());

    public Task UploadListingVideoAsync(EtsySession session, long remoteId, string filePath, CancellationToken ct)
    {
        var form = Upload("video", filePath);
        form.Add(new StringContent(Path.GetFileName(filePath)), "name");
        return Request(session.BackendUrl, $"api/etsy/listings/{remoteId}/videos", HttpMethod.Post, form, session, ct);
    }

    public Task DeleteListingVideoAsync(EtsySession session, long remoteId, long videoId, CancellationToken ct) =>
        Request(session.BackendUrl, $"api/etsy/listings/{remoteId}/videos/{videoId}", HttpMethod.Delete, null, session, ct);

    public async Task<EtsyCompetitorSearchPage> SearchActiveListingsAsync(Uri backend, string keywords, int offset, CancellationToken ct) =>
        Read<EtsyCompetitorSearchPage>(await Request(backend.AbsoluteUri, $"api/etsy/search?keywords={Uri.EscapeDataString(keywords)}&offset={offset}&limit=100", HttpMethod.Get, null, null, ct));

    public Task<EtsyOrderPage> ReceiptsAsync(EtsySession session, int offset, CancellationToken ct) => Receipts(session, offset, "", ct);

    public Task<EtsyOrderPage> ReceiptsAsync(EtsySession session, int offset, long minCreated, long maxCreated, CancellationToken ct) =>
        Receipts(session, offset, $"&minCreated={minCreated}&maxCreated={maxCreated}", ct);

    public Task<EtsyOrderPage> ModifiedReceiptsAsync(EtsySession session, int offset, long minModified, long maxModified, CancellationToken ct) =>
        Receipts(session, offset, $"&minModified={minModified}&maxModified={maxModified}", ct);

    public async Task<EtsyOrderData> CreateReceiptShipmentAsync(EtsySession session, long receiptId, string carrierName, string trackingCode, CancellationToken ct) =>
        Read<EtsyOrderData>(await Request(session.BackendUrl, $"api/etsy/receipts/{receiptId}/tracking", HttpMethod.Post, new { carrierName, trackingCode }, session, ct));

    private async Task<EtsyOrderPage> Receipts(EtsySession session, int offset, string range, CancellationToken ct) =>
        Read<EtsyOrderPage>(await Request(session.BackendUrl, $"api/etsy/receipts?offset={offset}&limit=100{range}", HttpMethod.Get, null, session, ct));

    private static MultipartFormDataContent Upload(string name, string filePath)
    {
        var form = new MultipartFormDataContent();
        form.Add(new StreamContent(File.OpenRead(filePath)), name, Path.GetFileName(filePath));
        return form;
    }

    private static EtsySession Token(string backend, EtsyShopData? shop, JsonElement result)
    {
        var token = Read<EtsySession>(result);
        if (string.IsNullOrWhiteSpace(token.AccessToken)) throw new EtsyGatewayException("L’autorisation reçue du serveur est incomplète. Relancez la connexion Etsy.", 0);
        return new EtsySession
        {
            BackendUrl = EtsyAuthorizationRequest.ValidateBackend(new Uri(backend)).AbsoluteUri,
            AccessToken = token.AccessToken,
            RefreshToken = token.RefreshToken,
            ExpiresAt = token.ExpiresAt,
            Scopes = token.Scopes,
            Shop = shop
        };
    }

    private static T Read<T>(JsonElement value)
    {
        try { return value.Deserialize<T>(Json) ?? throw new JsonException(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { throw new EtsyGatewayException("Réponse Etsy illisible. Aucune donnée locale n’a été remplacée.", 0); }
    }

    private async Task<JsonElement> Request(string backend, string path, HttpMethod method, object? body, EtsySession? session, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(EtsyAuthorizationRequest.ValidateBackend(new Uri(backend)), path));
        if (body is not null) request.Content = body as HttpContent ?? JsonContent.Create(body, options: Json);
        if (session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var response = await http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "La connexion Etsy a expiré ou a été révoquée. Reconnectez la boutique.",
                HttpStatusCode.Forbidden => "Cette connexion ne permet pas cette opération. Reconnectez la boutique Etsy avec les autorisations nécessaires.",
                HttpStatusCode.NotFound => "La passerelle Etsy n’est pas déployée sur ce serveur, ou l’élément est introuvable.",
                HttpStatusCode.TooManyRequests => "Etsy limite temporairement les requêtes. Réessayez dans quelques instants.",
                HttpStatusCode.ServiceUnavailable => "La connexion Etsy doit être configurée sur le serveur avant de connecter une boutique.",
                _ => "L’opération Etsy n’a pas abouti. Vos données locales sont conservées."
            };
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity)
                try
                {
                    using var failure = JsonDocument.Parse(text);
                    if (failure.RootElement.ValueKind == JsonValueKind.Object && failure.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String && error.GetString() is { Length: > 0 and <= 500 } reason && reason.Contains(' '))
                        message = reason;
                }
                catch (JsonException) { }
            throw new EtsyGatewayException(message, (int)response.StatusCode, response.Headers.RetryAfter?.Delta is { } wait ? (int)wait.TotalSeconds : null);
        }
        if (text.Length == 0) return default;
        try { using var doc = JsonDocument.Parse(text); return doc.RootElement.Clone(); }
        catch (JsonException) { throw new EtsyGatewayException("Réponse Etsy illisible. Aucune donnée locale n’a été remplacée.", 0); }
    }
}
