/*
 * Gets OAuth tokens from a configured backend, either by exchanging an authorization code or by
 * refreshing one. Both public methods post a JSON body to "oauth/{network}/token" or
 * "oauth/{network}/refresh", with the network name lowercased. They go through PostAsync, which
 * requires a backend, throws on any non-success status and reads the reply into OAuthTokens. It
 * turns expires_in into an absolute time with the injected clock.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Auth;

/// <summary>
/// Échange de jeton via le <b>backend d'intégration</b>, seule voie sûre (le secret applicatif
/// reste côté serveur). Contrat : <c>POST {Backend}/oauth/{fournisseur}/token</c>
/// avec <c>{ code, code_verifier, redirect_uri }</c> → <c>{ access_token, expires_in,
/// refresh_token?, scope? }</c>. Sans backend configuré, lève une erreur claire.
/// </summary>
public sealed class BackendTokenExchange : ISocialTokenExchange
{
    private readonly HttpClient _http;
    private readonly SocialProvidersOptions _options;
    private readonly IClock _clock;

    public BackendTokenExchange(HttpClient http, SocialProvidersOptions options, IClock clock)
    {
        _http = http;
        _options = options;
        _clock = clock;
    }

    public Task<OAuthTokens> ExchangeCodeAsync(SocialNetwork network, string code, string codeVerifier,
        string redirectUri, CancellationToken ct = default)
        => PostAsync($"oauth/{network.ToString().ToLowerInvariant()}/token",
            new { code, code_verifier = codeVerifier, redirect_uri = redirectUri }, ct);

    public Task<OAuthTokens> RefreshAsync(SocialNetwork network, string refreshToken, CancellationToken ct = default)
        => PostAsync($"oauth/{network.ToString().ToLowerInvariant()}/refresh",
            new { refresh_token = refreshToken }, ct);

    private async Task<OAuthTokens> PostAsync(string path, object body, CancellationToken ct)
    {
        // With no backend configured nothing is sent, and SocialConnectionFlow turns this
        // InvalidOperationException into a BackendRequired outcome.
        if (!_options.HasBackend)
        {
            throw new InvalidOperationException(
                "Backend requis pour l'échange de jeton (le client secret reste côté serveur). Aucun backend configuré.");
        }

        var url = _options.BackendBaseUrl!.TrimEnd('/') + "/" + path;
        using var response = await _http.PostAsJsonAsync(url, body, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;

        var access = Field(root, "access_token") ?? throw new InvalidOperationException("Réponse backend sans access_token.");
        var refresh = Field(root, "refresh_token");
        var scope = Field(root, "scope");
        // expires_in must be a JSON number that fits Int64. A value of 3600 read at 10:00 UTC
        // gives 11:00 UTC, while "3600" as a string or 3600.5 leaves the expiry null.
        DateTimeOffset? expires = root.TryGetProperty("expires_in", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var sec)
            ? _clock.UtcNow.AddSeconds(sec)
            : null;
        return new OAuthTokens(access, refresh, expires, scope);
    }

    /// <summary>
    /// Returns null both when the property is absent and when it is not a JSON string, so a numeric
    /// scope reads as null.
    /// </summary>
    private static string? Field(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
