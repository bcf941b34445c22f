/*
 * Builds the authorization URL for the PKCE code flow. It checks the redirect URI and client id,
 * lists the fixed parameters, adds either config_id or scope, then escapes each key and value and
 * appends them to the configured authorize endpoint.
 */
using MiroRix.Application.Social;

namespace MiroRix.Infrastructure.Social.Auth;

/// <summary>
/// Assemblage de l'URL d'autorisation (PKCE S256). <b>Facebook + Instagram</b> : si un
/// <c>config_id</c> (configuration Login) est fourni, il est envoyé à la place des scopes.
/// </summary>
public static class SocialAuthorizeUrl
{
    public static string Build(SocialProviderConfig config, string state, string codeChallenge,
        string? redirectUri = null)
    {
        // An explicit redirectUri overrides the configured one, and with neither the method
        // throws.
        var finalRedirect = redirectUri ?? config.RedirectUri
            ?? throw new InvalidOperationException($"Aucune redirect URI configurée pour {config.Network}.");

        if (string.IsNullOrWhiteSpace(config.ClientId))
        {
            throw new InvalidOperationException($"Aucun ClientId configuré pour {config.Network} (connexion réelle non configurée).");
        }

        var parameters = new List<(string Key, string Value)>
        {
            ("response_type", "code"),
            ("client_id", config.ClientId),
            ("redirect_uri", finalRedirect),
            ("state", state),
            ("code_challenge", codeChallenge),
            ("code_challenge_method", "S256"),
        };

        if (!string.IsNullOrWhiteSpace(config.ConfigId))
        {
            parameters.Add(("config_id", config.ConfigId));
        }
        else
        {
            // Scopes are joined with spaces, which escaping turns into %20, so ["a","b"] gives
            // "scope=a%20b".
            parameters.Add(("scope", string.Join(" ", config.Scopes)));
        }

        var query = string.Join("&", parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
        // An endpoint that already has a query gets "&" instead of a second "?".
        var separator = config.AuthorizeUrl.Contains('?') ? "&" : "?";
        return config.AuthorizeUrl + separator + query;
    }
}
