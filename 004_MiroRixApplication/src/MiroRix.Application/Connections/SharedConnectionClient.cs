/*
 * Pairs devices through a shared connection held by a fixed backend. A device holding a shared
 * token asks for a pairing code, and another device redeems that code to receive a ready Etsy or
 * Shopify session. Every call goes through Request, which sends JSON, adds the bearer token when
 * one is given, and turns any failing status into one generic error. A redeemed session is
 * rejected unless its platform, backend address and token shape match this client. Revoking is
 * best effort, so sign-out goes ahead even when the backend cannot be reached.
 */
namespace MiroRix.Application.Connections;
using MiroRix.Application.Etsy;
using MiroRix.Application.Shopify;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using System.Text.Json;

public sealed class SharedConnectionClient
{
    private static readonly Uri Backend = new("https://backend.example/");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    public SharedConnectionClient(HttpClient http) => this.http = http;
    /// <summary>
    /// A token counts as shared when it starts with "sdc1_" or contains ".sdc1_" anywhere, so
    /// "abc.sdc1_x" matches. The check is ordinal and case-sensitive.
    /// </summary>
    public static bool IsShared(string token) => token.StartsWith("sdc1_", StringComparison.Ordinal) || token.Contains(".sdc1_", StringComparison.Ordinal);

    private async Task<JsonElement> Request(string path, object? body, string? token, CancellationToken ct, HttpMethod? method = null)
    {
        // POST is the default method, and the path is resolved against Backend, so
        // "api/connections/pair" becomes a URL under that base.
        using var request = new HttpRequestMessage(method ?? HttpMethod.Post, new Uri(Backend, path));
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, ct);
        // Every failing status gives this same pairing message, including on revocation, where
        // TryRevokeAsync catches it as an InvalidOperationException.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Le jumelage n’a pas abouti. Vérifiez le code, sa validité de cinq minutes et la connexion Internet.");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Clone copies the root element out of the document, so it stays usable after the using
        // statement disposes the document.
        return document.RootElement.Clone();
    }

    public async Task<DevicePairingCode> CreateAsync(string platform, string token, CancellationToken ct = default)
    {
        // Pairing codes are requested only with a shared token; any other token fails before a
        // request is sent.
        if (!IsShared(token)) throw new InvalidOperationException("Le jumelage des appareils n’est pas encore activé sur le serveur.");
        var result = await Request("api/connections/pair", new { platform }, token, ct);
        return JsonSerializer.Deserialize<DevicePairingCode>(result, Json) ?? throw new InvalidDataException("Code appareil invalide.");
    }

    public async Task<EtsySession> RedeemEtsyAsync(string code, CancellationToken ct = default)
    {
        var result = await Request("api/connections/pair/redeem", new { platform = "etsy", code = code.Trim() }, null, ct);
        var session = JsonSerializer.Deserialize<EtsySession>(result.GetProperty("session"), Json) ?? throw new InvalidDataException();
        // BackendUrl must equal Backend.AbsoluteUri exactly, trailing slash included, and an Etsy
        // shop must be present with a positive RemoteId. A missing "session" or "platform"
        // property makes GetProperty throw instead.
        if (result.GetProperty("platform").GetString() != "etsy" || session.BackendUrl != Backend.AbsoluteUri || !IsShared(session.AccessToken) || session.Shop is null || session.Shop.RemoteId <= 0)
            throw new InvalidDataException("Connexion appareil invalide.");
        return session;
    }

    public async Task<ShopifySession> RedeemShopifyAsync(string code, CancellationToken ct = default)
    {
        var result = await Request("api/connections/pair/redeem", new { platform = "shopify", code = code.Trim() }, null, ct);
        var session = JsonSerializer.Deserialize<ShopifySession>(result.GetProperty("session"), Json) ?? throw new InvalidDataException();
        if (result.GetProperty("platform").GetString() != "shopify" || session.BackendUrl != Backend.AbsoluteUri || !IsShared(session.AccessToken))
            throw new InvalidDataException("Connexion appareil invalide.");
        // The return value of this call is discarded. It runs before the session is returned, so
        // any exception it raises ends the redeem.
        ShopifyAddress.Shop(session.ShopDomain);
        return session;
    }

    /// <summary>Révoque un jeton partagé à la déconnexion. Un appareil hors ligne
    /// conserve sa durée limitée ; l’échec ne doit donc pas bloquer la déconnexion.</summary>
    public async Task TryRevokeAsync(string token, CancellationToken ct = default)
    {
        // A token that is not shared has nothing to revoke, so the method returns without sending
        // any request.
        if (!IsShared(token)) return;
        // This is a DELETE with no body. An empty success body makes JsonDocument.Parse throw a
        // JsonException, which is one of the ignored types along with failing statuses, network
        // errors and cancellation.
        try { await Request("api/connections/session", null, token, ct, HttpMethod.Delete); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or OperationCanceledException or JsonException) { }
    }
}
