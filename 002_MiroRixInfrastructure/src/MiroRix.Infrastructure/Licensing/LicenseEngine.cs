/*
 * Manages the application's license: it loads a stored token, checks it offline through
 * LicenseTokenVerifier and the device fingerprint, and publishes the result as Current, raising
 * StateChanged when it changes. InitializeAsync runs first; it applies the stored token and starts
 * background revalidation against the licensing backend, which loops on a timer for subscriptions
 * and runs once otherwise. Activation, trial requests, key recovery, the billing portal and
 * deactivation are HTTP calls that turn server error codes into user messages and return failures
 * instead of throwing. The _token field is the shared state: ApplyToken sets or clears it, and
 * revalidation, billing and deactivation read it.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using MiroRix.Application.Licensing;

namespace MiroRix.Infrastructure.Licensing;

public sealed class LicenseEngine : ILicenseService
{
    /// Clé PRODUCTION — doit rester identique à LICENSE_PUBKEY côté serveur.
    public const string ProductionPublicKeyBase64 = "xLc4UKgDeuK5MZiZplXXeh+b9jnG0rUep6dLmzxVcOo=";
    /// <summary>
    /// The constructor's productCode default is the same literal, not a reference to this constant.
    /// </summary>
    public const string ProductCode = "MIRORIX";
    /// <summary>
    /// Every endpoint path is appended to this base by plain string concatenation.
    /// </summary>
    private const string BackendUrl = "https://licensing.example";

    private readonly HttpClient _http;
    private readonly ILicenseStore _store;
    private readonly LicenseTokenVerifier _verifier;
    private readonly string _productCode;
    /// <summary>
    /// Other product codes tried after _productCode during activation and also accepted by the
    /// verifier; the constructor removes the primary code and duplicates, ignoring case.
    /// </summary>
    private readonly string[] _legacyProductCodes;
    /// <summary>
    /// Last token that passed ApplyToken's checks, or null; null means no license is loaded, and it
    /// ends the subscription loop.
    /// </summary>
    private string? _token;

    public event Action? StateChanged;
    /// <summary>
    /// Cancelled by StopBackgroundRevalidation and linked with the caller's token in
    /// RevalidateSubscriptionAsync, so either one ends the loop.
    /// </summary>
    private readonly CancellationTokenSource _backgroundRevalidation = new();

    public LicenseState Current { get; private set; } = LicenseState.None;
    /// <summary>
    /// Computed once at construction and sent as device_id with every activation attempt.
    /// </summary>
    public string DeviceId { get; } = DeviceFingerprint.Compute();

    public LicenseEngine(
        HttpClient http,
        ILicenseStore store,
        string publicKeyBase64 = ProductionPublicKeyBase64,
        string productCode = "MIRORIX",
        string[]? legacyProductCodes = null)
    {
        _http = http;
        _store = store;
        _productCode = productCode;
        // Example: productCode "MIRORIX" with legacy codes ["mirorix", "OLD", "old"] gives
        // ["OLD"], because the case-insensitive match with the primary is dropped and Distinct
        // keeps the first of the two casings.
        _legacyProductCodes = (legacyProductCodes ?? [])
            .Where(code => !string.Equals(code, productCode, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _verifier = new LicenseTokenVerifier(publicKeyBase64, productCode, _legacyProductCodes);
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var token = await _store.LoadTokenAsync();
        // With no stored token the state is reset to None and subscribers still get one
        // notification.
        if (token is null)
        {
            Current = LicenseState.None;
            StateChanged?.Invoke();
            return;
        }
        ApplyToken(token);
        // Revalidation starts only when ApplyToken accepted the token; a rejected token leaves
        // Current as None, makes no server call and stays in the store.
        if (_token is not null)
            // Abonnement : tâche longue durée — re-validation initiale puis toutes les
            // 6 h (annulée par StopBackgroundRevalidation).
            // Licence perpétuelle : fire-and-forget unique.
            if (Current.IsSubscription)
                _ = Task.Run(() => RevalidateSubscriptionAsync(ct), ct);
            else
                _ = Task.Run(() => RevalidateAsync(token, ct), ct);
    }

    /// Décode + vérifie + empreinte + expiration (offline). Met Current à jour.
    private void ApplyToken(string token)
    {
        var p = _verifier.Verify(token);
        // A null payload or a device hash that does not match this machine rejects the token
        // entirely.
        if (p is null || !DeviceFingerprint.Matches(p.DeviceHash))
        {
            _token = null;
            Current = LicenseState.None;
            return;
        }
        _token = token;
        var trial = string.Equals(p.LicenseType, "TRIAL", StringComparison.OrdinalIgnoreCase);
        var subscription = string.Equals(p.LicenseType, "SUBSCRIPTION", StringComparison.OrdinalIgnoreCase);
        // A missing ExpiresAt means no expiry, and an expiry equal to now counts as expired. An
        // expired token is still kept in _token, so Current is inactive but revalidation can still
        // fetch a refreshed token.
        var expired = p.ExpiresAt is { } e && e <= DateTimeOffset.UtcNow;
        // Entitlements become a case-insensitive set; a null list stays null.
        Current = new LicenseState(
            IsActive: !expired,
            IsTrial: trial,
            Email: p.Email,
            ExpiresAt: p.ExpiresAt,
            MaxDevices: p.MaxDevices,
            ActiveDevices: null,        // renseigné par la validation serveur
            Entitlements: p.Entitlements?.ToHashSet(StringComparer.OrdinalIgnoreCase),
            Plan: p.Plan,
            IsSubscription: subscription);
        StateChanged?.Invoke();
    }

    private async Task RevalidateSubscriptionAsync(CancellationToken callerToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(callerToken, _backgroundRevalidation.Token);

        using var timer = new PeriodicTimer(TimeSpan.FromHours(6));

        while (!linked.IsCancellationRequested)
        {
            // _token is re-read on each pass, so a token refreshed in the previous pass is the one
            // sent next, and a cleared token ends the loop.
            var token = _token;

            if (token is null)
                return;

            // RevalidateAsync catches all its own exceptions, including cancellation, so a failed
            // pass never breaks the loop; the while condition then sees the cancellation.
            await RevalidateAsync(token, linked.Token);

            try
            {
                // Waits six hours between passes; cancellation surfaces as
                // OperationCanceledException and ends the task quietly.
                if (!await timer.WaitForNextTickAsync(linked.Token))
                    return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public void StopBackgroundRevalidation() => _backgroundRevalidation.Cancel();

    /// <summary>
    /// A non-success status, a null body or any exception leaves Current and the stored token
    /// untouched.
    /// </summary>
    private async Task RevalidateAsync(string token, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                BackendUrl + "/api/validate", new { token }, ct);
            if (!response.IsSuccessStatusCode) return;
            var r = await response.Content.ReadFromJsonAsync<ValidateResponse>(cancellationToken: ct);
            if (r is not null && !r.Valid)
            {
                // Expired or suspended only switches IsActive off, keeping _token and the stored
                // copy so later passes keep checking it; any other invalid notice, including none,
                // wipes the store and resets to None.
                if (r.Notice is "license_expired" or "license_suspended")
                {
                    Current = Current with { IsActive = false };
                }
                else
                {
                    await _store.ClearAsync();
                    _token = null;
                    Current = LicenseState.None;
                }
                StateChanged?.Invoke();
            }
            else if (r is { Valid: true, RefreshedToken: { Length: > 0 } refreshed })
            {
                // A refreshed token goes through the same offline checks and replaces Current and
                // _token either way, but it is saved only if the resulting state is active.
                ApplyToken(refreshed);
                if (Current.IsActive)
                    await _store.SaveTokenAsync(refreshed);
            }
        }
        catch
        {
            // Hors-ligne : on conserve le verdict hors-ligne, sans impacter l'utilisateur.
        }
    }

    public async Task<ActivateResult> ActivateAsync(string email, string licenseKey, CancellationToken ct = default)
    {
        try
        {
            // Always has at least the primary code, followed by the legacy codes in their
            // constructor order.
            var productCodes = new[] { _productCode }.Concat(_legacyProductCodes).ToArray();

            for (var i = 0; i < productCodes.Length; i++)
            {
                using var response = await _http.PostAsJsonAsync(BackendUrl + "/api/activate",
                    new
                    {
                        email,
                        key = licenseKey,
                        product_code = productCodes[i],
                        device_id = DeviceId,
                        os = "Windows",
                        os_version = Environment.OSVersion.VersionString,
                        device_name = Environment.MachineName,
                        app_version = typeof(LicenseEngine).Assembly.GetName().Version?.ToString()
                    }, ct);
                // The body is read before the status check so error codes from failed responses
                // are available; a body that is not JSON throws and lands in the catch.
                var ok = await response.Content.ReadFromJsonAsync<ActivateResponse>(cancellationToken: ct);
                // Example with codes [MIRORIX, OLD]: a 403 with invalid_license for MIRORIX moves
                // on to OLD; the same answer for OLD, the last code, falls through to
                // DescribeError.
                var isAcceptedLegacyKey = i < productCodes.Length - 1
                    && response.StatusCode == System.Net.HttpStatusCode.Forbidden
                    && ok?.Error == "invalid_license";
                if (isAcceptedLegacyKey)
                    continue;

                if (!response.IsSuccessStatusCode || ok?.Token is null)
                    return new ActivateResult(false, DescribeError(ok?.Error, ok?.MaxDevices));
                ApplyToken(ok.Token);
                // A token that the server issued but that fails the local checks is not saved, and
                // Current is left None or inactive.
                if (!Current.IsActive)
                    return new ActivateResult(false, "Le serveur a renvoyé une licence invalide. Réessayez ou contactez le support.");
                await _store.SaveTokenAsync(ok.Token);
                return new ActivateResult(true, "Licence activée.");
            }

            return new ActivateResult(false, "Clé de licence introuvable. Vérifiez l'e-mail et la clé saisis.");
        }
        catch
        {
            return new ActivateResult(false, "Impossible de contacter le serveur de licences. Vérifiez votre connexion et réessayez.");
        }
    }

    public async Task<TrialResult> StartTrialAsync(string email, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(BackendUrl + "/api/demo",
                new { email, product_code = _productCode }, ct);
            // Read before the status check because failed responses carry the error code used
            // below.
            var result = await response.Content.ReadFromJsonAsync<DemoResponse>(cancellationToken: ct);
            if (!response.IsSuccessStatusCode)
            {
                var message = result?.Error == "invalid_email"
                    ? "Adresse e-mail invalide."
                    : "L'essai gratuit est momentanément indisponible. Réessayez dans quelques instants.";
                return new TrialResult(false, message);
            }

            return new TrialResult(true,
                $"Vérifiez votre boîte mail : votre clé d'essai de {result?.TrialDays ?? 7} jours vient de vous être envoyée. Collez-la ci-dessus pour l'activer.");
        }
        catch
        {
            return new TrialResult(false, "Impossible de contacter le serveur de licences. Vérifiez votre connexion et réessayez.");
        }
    }

    public async Task<ActivateResult> RecoverAsync(string email, CancellationToken ct = default)
    {
        try
        {
            // Réponse volontairement opaque côté serveur (anti-énumération) : succès quoi qu'il arrive.
            await _http.PostAsJsonAsync(BackendUrl + "/api/license/recover",
                new { email }, ct);
        }
        catch { /* silencieux : on ne révèle jamais un problème réseau de manière distincte */ }

        return new ActivateResult(true,
            "Si cette adresse est associée à une licence, vous allez recevoir un e-mail avec votre clé.");
    }

    public async Task<BillingPortalResult> ManageSubscriptionAsync(CancellationToken ct = default)
    {
        // Needs a loaded token of type SUBSCRIPTION; that token is the only data sent to the
        // portal endpoint.
        if (_token is null || !Current.IsSubscription)
            return new BillingPortalResult(false, null,
                "Aucun abonnement Shopify Studio n’est associé à cette licence.");

        try
        {
            using var response = await _http.PostAsJsonAsync(
                BackendUrl + "/api/billing/portal", new { token = _token }, ct);
            var result = await response.Content.ReadFromJsonAsync<BillingPortalResponse>(cancellationToken: ct);

            // Success needs both a 2xx status and a non-blank Url; known error codes get specific
            // messages and anything else, including a null body, gets the generic one.
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(result?.Url))
            {
                var message = result?.Error switch
                {
                    "portal_not_configured" => "La gestion des abonnements n’est pas encore configurée. Contactez le support.",
                    "subscription_not_found" => "Aucun abonnement actif n’a été trouvé pour cette licence.",
                    _ => "Impossible d’ouvrir la gestion de l’abonnement. Réessayez ou contactez le support."
                };
                return new BillingPortalResult(false, null, message);
            }

            return new BillingPortalResult(true, result.Url, "Ouverture de la gestion de votre abonnement.");
        }
        catch
        {
            return new BillingPortalResult(false, null, "Impossible de contacter le service de facturation.");
        }
    }

    /// <summary>
    /// The server call is best-effort: the store, _token and Current are cleared even when it
    /// fails, throws or is cancelled.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        var token = _token;
        if (token is not null)
        {
            try
            {
                await _http.PostAsJsonAsync(BackendUrl + "/api/devices/deactivate", new { token }, ct);
            }
            catch { /* idempotent : on oublie le jeton localement quoi qu'il arrive */ }
        }
        await _store.ClearAsync();
        _token = null;
        Current = LicenseState.None;
    }

    /// <summary>
    /// Maps activation error codes to messages; maxDevices comes from the same response, and when
    /// it is null the device-limit message shows empty parentheses.
    /// </summary>
    private static string DescribeError(string? error, int? maxDevices) => error switch
    {
        "invalid_license" => "Clé de licence introuvable. Vérifiez l'e-mail et la clé saisis.",
        "email_mismatch" => "Cette clé n'est pas associée à cette adresse e-mail.",
        "license_expired" => "Cette licence a expiré.",
        "license_revoked" => "Cette licence a été révoquée. Contactez le support.",
        "license_suspended" => "Cette licence est suspendue. Contactez le support.",
        "device_limit_reached" => $"Le nombre maximal d'appareils ({maxDevices}) est déjà atteint pour cette licence. Libérez un appareil dans les Paramètres avant d'en activer un nouveau.",
        "invalid_request" => "Renseignez votre e-mail et votre clé de licence.",
        _ => "L'activation n'a pas abouti. Vérifiez vos informations et réessayez."
    };

    /// <summary>
    /// Properties without JsonPropertyName are matched by the web defaults of ReadFromJsonAsync,
    /// which ignore case.
    /// </summary>
    private sealed record ActivateResponse(
        string? Token,
        [property: JsonPropertyName("active_devices")] int? ActiveDevices,
        [property: JsonPropertyName("max_devices")] int? MaxDevices,
        string? Error);

    private sealed record DemoResponse(
        bool? Ok,
        string? DownloadUrl,
        string? Error,
        int? TrialDays);

    private sealed record BillingPortalResponse(
        string? Url,
        string? Error);

    /// <summary>
    /// Valid is non-nullable, so a response without it reads as false and is handled as invalid
    /// with whatever Notice it carries.
    /// </summary>
    private sealed record ValidateResponse(
        bool Valid,
        [property: JsonPropertyName("active_devices")] int? ActiveDevices,
        [property: JsonPropertyName("max_devices")] int? MaxDevices,
        string? Notice,
        [property: JsonPropertyName("refreshed_token")] string? RefreshedToken);
}
