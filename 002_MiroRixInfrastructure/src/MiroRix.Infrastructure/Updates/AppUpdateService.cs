// Réponse attendue du serveur de mises à jour (GET sur l'adresse donnée, JSON, noms en camelCase) :
// la dernière version publiée de l'installateur Windows.
//   {
//     "version": "1.4.0",                                   // obligatoire, comparée à la version en cours
//     "url": "https://…/SEO-Studio-Setup-1.4.0.exe",       // obligatoire, adresse absolue de l'installateur
//     "releaseNotes": "Nouveautés…",                        // facultatif
//     "sha256": "9F86D081…"                                 // facultatif, empreinte hexadécimale de l'installateur
//   }
using System.Net.Http.Json;
using MiroRix.Application.Updates;

namespace MiroRix.Infrastructure.Updates;

/// <summary>Vérifie auprès du site si une version plus récente que celle en cours est publiée.</summary>
public sealed class AppUpdateService : IAppUpdateService
{
    private readonly HttpClient _http;
    private readonly string _endpointUrl;
    private readonly string _userAgent;

    public AppUpdateService(HttpClient http, string currentVersion, string endpointUrl, string userAgent)
    {
        _http = http;
        CurrentVersion = currentVersion;
        _endpointUrl = endpointUrl;
        _userAgent = userAgent;
    }

    public string CurrentVersion { get; }

    /// <summary>
    /// Never throws except when ct itself is cancelled. Network errors, non-2xx status, bad JSON, a
    /// non-absolute url or an unreadable version all return the failure result.
    /// </summary>
    public async Task<AppUpdateResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _endpointUrl);
            request.Headers.UserAgent.ParseAdd(_userAgent);
            using var response = await _http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            var release = await response.Content.ReadFromJsonAsync<AppRelease>(ct);
            if (release is null || !Uri.TryCreate(release.Url, UriKind.Absolute, out _)
                || !Version.TryParse(release.Version?.TrimStart('v', 'V'), out var latest))
                return new AppUpdateResult(false, null, true);
            // The comparison is numeric per component, so 1.10.0 > 1.9.0. A missing component
            // counts as lower, so "1.4.0" is newer than a current "1.4". A current version that
            // doesn't parse throws here and ends up as a failure.
            return latest > Version.Parse(CurrentVersion)
                ? new AppUpdateResult(true, release)
                : new AppUpdateResult(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new AppUpdateResult(false, null, true);
        }
    }
}
