/*
 * Downloads a release installer into a fixed directory, following redirects by hand and checking
 * its SHA-256 hash when the release gives one. DownloadAsync sends GET requests that read only the
 * headers, until a response is not a redirect. SaveAsync then streams the body into a .part file,
 * hashing it and reporting progress as it goes. The temp file is moved onto the final name only
 * after the hash check passes, and the finally block deletes any leftover temp file, so a failed
 * or cancelled download leaves no partial installer behind.
 */
using System.Net;
using System.Security.Cryptography;
using MiroRix.Application.Updates;

namespace MiroRix.Infrastructure.Updates;

/// <summary>
/// Télécharge l'installateur d'une release dans le dossier donné, en suivant lui-même les redirections
/// (jamais de https vers http), et vérifie son empreinte SHA-256 quand la release la donne.
/// </summary>
public sealed class AppUpdateDownloader : IAppUpdateDownloader
{
    /// <summary>
    /// Number of redirect hops followed: on the sixth redirect response, redirects is already 5 and
    /// the download throws.
    /// </summary>
    private const int MaxRedirects = 5;
    private readonly HttpClient _http;
    private readonly string _directory;
    private readonly string _userAgent;

    public AppUpdateDownloader(HttpClient http, string directory, string userAgent)
    {
        _http = http;
        _directory = directory;
        _userAgent = userAgent;
    }

    public async Task<DownloadedAppUpdate> DownloadAsync(AppRelease release, IProgress<UpdateDownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var uri = new Uri(release.Url);
        // Each pass sends one request. The loop ends only by returning the saved file or by
        // throwing.
        for (var redirects = 0; ; redirects++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd(_userAgent);
            // ResponseHeadersRead lets the status be checked and the body streamed without
            // buffering the whole installer in memory.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // A redirect status with no Location header falls through to EnsureSuccessStatusCode,
            // which throws because 3xx is not a success code.
            if (IsRedirect(response.StatusCode) && response.Headers.Location is { } location)
            {
                // Location may be relative, so it is resolved against the current URI.
                var next = new Uri(uri, location);
                // Refuses once MaxRedirects hops are used, or on any step down from https (for
                // example https to http); http to https is allowed.
                if (redirects >= MaxRedirects || (uri.Scheme == Uri.UriSchemeHttps && next.Scheme != Uri.UriSchemeHttps))
                    throw new HttpRequestException("Redirection refusée pour le téléchargement de la mise à jour.");
                uri = next;
                continue;
            }
            response.EnsureSuccessStatusCode();
            return await SaveAsync(release, uri, response, progress, ct);
        }
    }

    private static bool IsRedirect(HttpStatusCode status) =>
        status is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;

    private async Task<DownloadedAppUpdate> SaveAsync(AppRelease release, Uri uri, HttpResponseMessage response,
        IProgress<UpdateDownloadProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        // The name comes from the final URI after redirects. For example, "/download?id=3" gives
        // "download", which is not an .exe, so it becomes SEO-Studio-Setup-{version}.exe.
        var name = Path.GetFileName(uri.LocalPath);
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            name = $"SEO-Studio-Setup-{release.Version}.exe";
        var path = Path.Combine(_directory, name);
        var temp = path + ".part";
        // Null when the server sends no length; progress then reports an unknown total.
        var total = response.Content.Headers.ContentLength;
        try
        {
            string sha256;
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(temp))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                progress?.Report(new UpdateDownloadProgress(0, total));
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(new UpdateDownloadProgress(received, total));
                }
                // Produces uppercase hex, which the check below compares case-insensitively.
                sha256 = Convert.ToHexString(hash.GetHashAndReset());
            }
            // Runs after both streams are closed. A null or empty expected hash skips the check.
            if (release.Sha256 is { Length: > 0 } expected && !expected.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("L'empreinte de l'installateur téléchargé ne correspond pas à la release.");
            // Overwrites any earlier installer of the same name.
            File.Move(temp, path, true);
            return new DownloadedAppUpdate(path, sha256);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only cleans up after a
            // failure or a cancellation.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
