/*
 * Sends a GraphQL query to Shopify and returns a detached copy of the response's "data" element.
 * Sessions with a shared-connection token go to the desktop backend relay, with a Bearer header
 * and the shop name in the body; all other sessions call the shop's own Admin GraphQL endpoint
 * with the access-token header. Throttling by HTTP 429 or a THROTTLED GraphQL error is retried.
 * HTTP failures and GraphQL errors become a ShopifyGatewayException carrying a status code.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using MiroRix.Application.Connections;
using MiroRix.Application.Shopify;

namespace MiroRix.Infrastructure.Shopify;

public sealed partial class ShopifyGatewayClient : IShopifyGateway, IShopifyProductMediaOrderingGateway, IShopifyFilesGateway, IShopifyProductVariantsGateway, IShopifyVariantMediaGateway, IShopifyProductDetailGateway, IShopifyCustomersGateway, IShopifyProductImageCopyGateway, IShopifyCommercialGateway, IShopifyProductVideoGateway
{
    private async Task<JsonElement> QueryAsync(ShopifySession session, string query, object? variables, CancellationToken ct, bool isLiveViewReport = false)
    {
        var shop = ShopifyAddress.Shop(session.ShopDomain);
        var shared = SharedConnectionClient.IsShared(session.AccessToken);
        var endpoint = shared
            ? new Uri("https://desktop-backend.example/api/shopify/desktop-reads")
            : new Uri($"https://{shop}/admin/api/2026-07/graphql.json");
        // The loop exits only by return or throw. Only attempts 0 and 1 may retry, so at most
        // three requests are sent. The request is rebuilt on each pass because an
        // HttpRequestMessage cannot be sent twice.
        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            if (shared)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                request.Content = JsonContent.Create(new { shop, query, variables });
            }
            else
            {
                request.Headers.Add("X-Shopify-Access-Token", session.AccessToken);
                request.Content = JsonContent.Create(new { query, variables });
            }
            using var response = await http.SendAsync(request, ct);
            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt < 2)
            {
                // The wait is the Retry-After delta clamped to 1–15 seconds; if the header is
                // missing or gives a date, the wait is 2 seconds. For example, Retry-After of 30
                // waits 15 seconds and 0 waits 1 second.
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 2, 1, 15)), ct);
                continue;
            }
            // A 429 on the third attempt falls through to here and is thrown with status 429.
            if (!response.IsSuccessStatusCode)
                throw new ShopifyGatewayException("La requête vers Shopify a échoué. Vérifiez que la connexion est active et que les autorisations requises sont accordées.", (int)response.StatusCode);
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            var root = document.RootElement;
            // An "errors" array that is present but empty is treated as success.
            if (root.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0)
            {
                var throttled = errors.EnumerateArray().Any(e => e.TryGetProperty("extensions", out var x) && Text(x, "code") == "THROTTLED");
                if (throttled && attempt < 2)
                {
                    // Linear backoff: 2 seconds after the first attempt, 4 seconds after the
                    // second.
                    await Task.Delay(TimeSpan.FromSeconds(2 * (attempt+1)), ct);
                    continue;
                }
                if (errors.EnumerateArray().Any(e => e.TryGetProperty("extensions", out var x) && (Text(x, "code") == "ACCESS_DENIED" || Text(x, "code") == "FORBIDDEN")))
                    throw new ShopifyGatewayException(isLiveViewReport ? "Shopify a refusé l’accès au rapport Live View. Vérifiez read_reports, le rôle de votre compte et l’approbation Shopify de niveau 2 pour les données client protégées." : "Shopify a refusé l’accès à cette requête. Vérifiez que l’autorisation OAuth requise est accordée et que votre compte Shopify a le rôle nécessaire.", 403);
                // Other GraphQL errors end up here. Throttling that persists past the retries is
                // reported as 429; anything else is reported as 403.
                throw new ShopifyGatewayException("Shopify a refusé cette requête. Vérifiez les autorisations de la connexion.", throttled ? 429 : 403);
            }
            // Clone is required because the JsonDocument is disposed when this scope ends.
            // GetProperty throws if "data" is absent.
            return root.GetProperty("data").Clone();
        }
    }
}
