/*
 * Waits for one OAuth redirect on a local HttpListener and returns its code, state and error query
 * values. ListenAsync binds to the redirect URI's scheme, host and port and takes the first
 * request it receives. It answers that request with a small HTML page and disposes the listener on
 * return. Cancelling the token stops the listener, and the resulting exception becomes a callback
 * whose error is "cancelled".
 */
using System.Net;
using System.Text;
using MiroRix.Application.Social;

namespace MiroRix.Infrastructure.Social.Auth;

/// <summary>
/// Écouteur de callback <b>loopback</b> (RFC 8252) via <see cref="HttpListener"/>. Répond une page
/// « connexion terminée » finale pour fermer la boucle côté utilisateur.
/// </summary>
public sealed class HttpListenerLoopback : ILoopbackOAuthListener
{
    public async Task<OAuthCallback> ListenAsync(string redirectUri, CancellationToken ct = default)
    {
        var uri = new Uri(redirectUri);
        var prefix = $"{uri.Scheme}://{uri.Host}:{uri.Port}/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();

        try
        {
            // L'annulation ferme l'écoute pour débloquer GetContextAsync.
            using var reg = ct.Register(() => listener.Stop());
            var context = await listener.GetContextAsync();

            var query = ParseQuery(context.Request.Url?.Query ?? string.Empty);
            var callback = new OAuthCallback(
                query.GetValueOrDefault("code"),
                query.GetValueOrDefault("state"),
                query.GetValueOrDefault("error"));

            await WriteResponseAsync(context.Response, callback.Error is null
                ? "Connexion reçue. Vous pouvez revenir à l'application."
                : $"Connexion refusée ({callback.Error}). Vous pouvez revenir à l'application.");

            return callback;
        }
        catch (HttpListenerException) when (ct.IsCancellationRequested)
        {
            // This is reached only when cancellation was requested. Stop can surface as either
            // exception type, hence the two filters, and any other failure propagates.
            return new OAuthCallback(null, null, "cancelled");
        }
        catch (ObjectDisposedException) when (ct.IsCancellationRequested)
        {
            return new OAuthCallback(null, null, "cancelled");
        }
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys compare case-insensitively, a repeated key keeps its last value, and a key without
        // "=" maps to "". For example, "?a=1&b&a=%20x" gives a=" x" and b="".
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = part.IndexOf('=');
            if (idx < 0) dict[Uri.UnescapeDataString(part)] = "";
            else dict[Uri.UnescapeDataString(part[..idx])] = Uri.UnescapeDataString(part[(idx + 1)..]);
        }
        return dict;
    }

    private static async Task WriteResponseAsync(HttpListenerResponse response, string message)
    {
        var html = $"<!doctype html><meta charset=\"utf-8\"><title>Connexion</title>" +
                   $"<body style=\"font-family:sans-serif;padding:2rem\">{WebUtility.HtmlEncode(message)}</body>";
        var bytes = Encoding.UTF8.GetBytes(html);
        response.ContentType = "text/html; charset=utf-8";
        // The length is the UTF-8 byte count, not the character count, since accented characters
        // in the message take two bytes.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.OutputStream.Close();
    }
}
