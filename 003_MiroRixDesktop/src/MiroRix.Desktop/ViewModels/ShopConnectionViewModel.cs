/*
 * Drives the shop-connection screen: it checks an HTTPS gateway, runs an Etsy authorization
 * through it, pairs extra devices with short codes, and imports the whole listing catalogue
 * locally. Every action goes through RunAsync, which refuses to start while IsBusy is set,
 * supplies a ten-minute cancellation token and turns exceptions into StatusMessage text.
 * Connection state lives in _session (an authorized session) and in _pending with _pendingBackend
 * (an authorization started but not finished). NotifyConnection must follow any change to these
 * fields so derived properties and command availability refresh. An authorization finishes through
 * CompleteAsync, from either a pasted response or a deep-link callback.
 */
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Connections;
using MiroRix.Application.Etsy;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Etsy;

namespace MiroRix.Desktop.ViewModels;

public partial class ShopConnectionViewModel : ViewModelBase
{
    private readonly IEtsyGateway _gateway;
    private readonly IEtsySessionStore _sessions;
    private readonly EtsyCatalogSync _catalog;
    private readonly IAppSettingRepository _settings;
    private readonly IExternalBrowser _browser;
    private readonly IDialogService _dialog;
    private readonly IDeepLinkActivation _deepLink;
    /// <summary>
    /// Set by InitializeAsync, by redeeming a device code or by CompleteAsync; IsConnected also
    /// requires its Shop to be non-null.
    /// </summary>
    private EtsySession? _session;
    /// <summary>
    /// The authorization in flight, whose Verifier is sent with the code exchange; cleared by
    /// CompleteAsync, Cancel and DisconnectAsync.
    /// </summary>
    private EtsyAuthorizationRequest? _pending;
    /// <summary>
    /// Gateway the pending authorization was started against, so completion exchanges the code with
    /// that server even if BackendUrl is edited meanwhile.
    /// </summary>
    private Uri? _pendingBackend;
    /// <summary>
    /// Points at RunAsync's current token source so Cancel can stop the running operation; null
    /// when idle.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    [ObservableProperty]
    private string deviceCode = "";

    [ObservableProperty]
    private string generatedDeviceCode = "";

    [RelayCommand(CanExecute = nameof(CanSynchronize))]
    private Task CreateDeviceCodeAsync() => RunAsync(async ct =>
    {
        var session = _session ?? throw new ArgumentException("Connectez votre boutique avant de créer un code appareil.");
        // A session already holding a shared token is used as is; otherwise the token is refreshed
        // and persisted before being sent to the gateway for sharing.
        if (!MiroRix.Application.Connections.SharedConnectionClient.IsShared(session.AccessToken))
        {
            session = await _gateway.RefreshAsync(session, ct);
            await _sessions.SaveAsync(session);
            _session = session;
        }

        // Automatic redirects are off, so a redirect response reaches SharedConnectionClient
        // instead of being followed; the 55-second timeout sits inside RunAsync's ten-minute
        // limit.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(55) };
        var pairing = await new SharedConnectionClient(http).CreateAsync("etsy", session.AccessToken, ct);
        GeneratedDeviceCode = pairing.Code;
        StatusMessage = $"Sur le nouvel appareil, choisissez « Associer cet appareil » et saisissez ce code. Valable jusqu’à {pairing.ExpiresAt.LocalDateTime:HH:mm}.";
    });

    [RelayCommand(CanExecute = nameof(CanBegin))]
    private Task UseDeviceCodeAsync() => RunAsync(async ct =>
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(55) };
        // The redeemed session carries its own BackendUrl and Shop; that URL is shown and
        // persisted so later checks and connections target the server that issued the code.
        var session = await new SharedConnectionClient(http).RedeemEtsyAsync(DeviceCode, ct);
        await _sessions.SaveAsync(session);
        _session = session;
        DeviceCode = "";
        BackendUrl = session.BackendUrl;
        await _settings.SetAsync("etsy_gateway_url", session.BackendUrl);
        NotifyConnection();
        StatusMessage = $"Appareil associé à « {session.Shop!.Name} ». Les autres appareils restent connectés. Vous pouvez synchroniser.";
    });

    /// <summary>
    /// Empties both code fields, then asks the gateway to revoke the current access token; with no
    /// session nothing is sent.
    /// </summary>
    private async Task RevokeCurrentDeviceAsync(CancellationToken ct)
    {
        GeneratedDeviceCode = ""; DeviceCode = "";
        if (_session is null) return;
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        await new SharedConnectionClient(http).TryRevokeAsync(_session.AccessToken, ct);
    }

    public ShopConnectionViewModel(IEtsyGateway gateway, IEtsySessionStore sessions, EtsyCatalogSync catalog, IAppSettingRepository settings, IExternalBrowser browser, IDialogService dialog, IDeepLinkActivation deepLink)
    {
        _gateway = gateway;
        _sessions = sessions;
        _catalog = catalog;
        _settings = settings;
        _browser = browser;
        _dialog = dialog;
        _deepLink = deepLink;
        // CanConfigure depends on IsBusy but has no generated notification, so each IsBusy change
        // is forwarded here.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy))
                OnPropertyChanged(nameof(CanConfigure));
        };
        // Callbacks from the system browser arrive here; OnDeepLinkActivated ignores them unless
        // an authorization is pending.
        _deepLink.Activated += OnDeepLinkActivated;
        // Loading starts at once and is exposed so callers can await it; while it runs IsBusy is
        // true and RunAsync turns away other commands.
        Initialization = InitializeAsync();
    }

    public Task Initialization { get; }

    /// <summary>
    /// Raised after a successful synchronization or disconnect, once the local catalogue has
    /// changed.
    /// </summary>
    public event Action? CatalogueChanged;

    [ObservableProperty]
    private string backendUrl = "https://gateway.example";

    [ObservableProperty]
    private string authorizationResponse = "";

    [ObservableProperty]
    private string statusMessage = "Configurez le serveur puis autorisez l’accès depuis votre compte Etsy.";

    [ObservableProperty]
    private string progressDisplay = "";

    [ObservableProperty]
    private string lastSyncDisplay = "Aucune synchronisation effectuée";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BeginConnectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(CompleteConnectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(SynchronizeCommand))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckServerCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReconnectCommand))]
    private bool isBusy;

    /// <summary>
    /// Set after the gateway returns a usable configuration; OnBackendUrlChanged resets it whenever
    /// the address changes.
    /// </summary>
    [ObservableProperty]
    private bool serverReady;

    public string CallbackDisplay => Uri.TryCreate(BackendUrl.Trim(), UriKind.Absolute, out var backend) && backend.Scheme == Uri.UriSchemeHttps
        ? new Uri(backend, "/api/etsy/oauth/callback").AbsoluteUri
        : "Indiquez d’abord une adresse HTTPS valide.";

    public bool IsConnected => _session?.Shop is not null;
    public bool HasPendingAuthorization => _pending is not null;
    public string ShopDisplay => _session?.Shop?.Name ?? "Aucune boutique autorisée";
    public string StatusDisplay => IsConnected ? $"Etsy · {ShopDisplay}" : "Hors ligne · boutique non connectée";
    public bool CanConfigure => !IsBusy && !IsConnected && !HasPendingAuthorization;

    private async Task InitializeAsync() => await RunAsync(async _ =>
    {
        // A stored gateway URL overrides the default, then a stored session's URL overrides both
        // once ValidateBackend accepts it; if anything throws, the session is not restored and
        // RunAsync reports the error.
        var backend = await _settings.GetAsync("etsy_gateway_url");
        BackendUrl = backend ?? BackendUrl;
        var loaded = await _sessions.LoadAsync();
        if (loaded is not null)
        {
            EtsyAuthorizationRequest.ValidateBackend(new Uri(loaded.BackendUrl));
            BackendUrl = loaded.BackendUrl;
            _session = loaded;
        }
        // TryParse fails on a missing setting, leaving the default text.
        if (DateTimeOffset.TryParse(await _settings.GetAsync("etsy_last_sync"), out var lastSync))
            LastSyncDisplay = $"Dernière synchronisation : {lastSync.LocalDateTime:dd/MM/yyyy à HH:mm}";
        NotifyConnection();
        // No token refresh happens here; SynchronizeAsync refreshes it when needed.
        if (IsConnected)
            StatusMessage = "Autorisation locale restaurée. La prochaine synchronisation vérifiera l’accès Etsy et rafraîchira le jeton si nécessaire.";
    });

    private void NotifyConnection()
    {
        foreach (var property in new[] { nameof(IsConnected), nameof(HasPendingAuthorization), nameof(ShopDisplay), nameof(StatusDisplay), nameof(CanConfigure) })
            OnPropertyChanged(property);
        // The device-code commands are refreshed here too, since their availability follows
        // IsConnected.
        BeginConnectionCommand.NotifyCanExecuteChanged();
        CompleteConnectionCommand.NotifyCanExecuteChanged();
        SynchronizeCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        CreateDeviceCodeCommand.NotifyCanExecuteChanged();
        UseDeviceCodeCommand.NotifyCanExecuteChanged();
    }

    private bool CanBegin() => !IsBusy && !IsConnected;
    private bool CanComplete() => !IsBusy && HasPendingAuthorization;
    private bool CanSynchronize() => !IsBusy && IsConnected;
    private bool CanInteract() => !IsBusy;

    /// <summary>
    /// A call made while busy returns immediately without running the operation. Catch order
    /// matters: gateway errors and cancellations, including HttpClient timeouts, which surface as
    /// OperationCanceledException, are handled before the filtered and catch-all handlers. The
    /// finally block always clears progress and IsBusy.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> operation)
    {
        if (IsBusy) return;
        IsBusy = true;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        _cancellation = cancellation;
        try
        {
            await operation(cancellation.Token);
        }
        catch (EtsyGatewayException ex)
        {
            // RetryAfter is appended when the gateway supplied it; a 401 while connected keeps the
            // stored session and points the user to reauthorization.
            StatusMessage = ex.Message + (ex.RetryAfter is not null ? $" Délai : {ex.RetryAfter} secondes." : "");
            if (ex.StatusCode == 401 && IsConnected)
                StatusMessage += " La connexion mémorisée est conservée. Vous pouvez réautoriser l’accès Etsy depuis Connexion.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Opération annulée ou délai dépassé. Aucune publication n’a été effectuée.";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            StatusMessage = ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusMessage = "Le serveur de connexion est injoignable. Vérifiez son adresse HTTPS, son déploiement et votre connexion Internet.";
        }
        catch
        {
            StatusMessage = "La connexion n’a pas abouti. Vos annonces locales sont conservées. Vérifiez la configuration du serveur et réessayez.";
        }
        finally
        {
            // Cleared before the using block disposes the source, so Cancel never touches a
            // disposed source after the operation ends.
            _cancellation = null;
            ProgressDisplay = "";
            IsBusy = false;
        }
    }


    [RelayCommand(CanExecute = nameof(CanInteract))]
    private Task CheckServerAsync() => RunAsync(async ct =>
    {
        // Cleared first so a failed check leaves it false. Building an authorization URI and
        // discarding it confirms the configuration can produce one without starting a flow.
        ServerReady = false;
        var backend = EtsyAuthorizationRequest.ValidateBackend(new Uri(BackendUrl.Trim()));
        var config = await _gateway.ConfigurationAsync(backend, ct);
        _ = new EtsyAuthorizationRequest().AuthorizationUri(config, backend);
        await _settings.SetAsync("etsy_gateway_url", backend.AbsoluteUri);
        ServerReady = true;
        StatusMessage = $"Serveur prêt. L’application Etsy doit avoir enregistré exactement cette URL de retour : {config.RedirectUri}";
    });

    [RelayCommand(CanExecute = nameof(CanBegin))]
    private Task BeginConnectionAsync() => RunAsync(async ct =>
    {
        var backend = EtsyAuthorizationRequest.ValidateBackend(new Uri(BackendUrl.Trim()));
        var config = await _gateway.ConfigurationAsync(backend, ct);
        var pending = new EtsyAuthorizationRequest();
        var uri = pending.AuthorizationUri(config, backend);
        // URL and pending state are saved before the browser opens, so a fast deep-link callback
        // finds _pending already set.
        await _settings.SetAsync("etsy_gateway_url", backend.AbsoluteUri);
        _pending = pending;
        _pendingBackend = backend;
        AuthorizationResponse = "";
        ServerReady = true;
        NotifyConnection();
        _browser.Open(uri);
        StatusMessage = "Connectez-vous sur Etsy et autorisez la lecture : la connexion se termine automatiquement. Si rien ne se passe après quelques secondes, copiez le code de retour affiché par la page SEO Studio dans le champ ci-dessous. Cette demande expire après 10 minutes.";
    });

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private Task ReconnectAsync() => BeginConnectionAsync();

    [RelayCommand(CanExecute = nameof(CanComplete))]
    private Task CompleteConnectionAsync() => CompleteAsync(pending => pending.ValidateGrant(AuthorizationResponse.Trim()));

    private void OnDeepLinkActivated(Uri uri)
    {
        if (_pending is null) return;
        // Splitting on the first '=' only keeps '=' inside values; values are URL-decoded, so
        // "?code=a%2Bb&state=s" gives code "a+b". Absent keys leave their variable null for
        // ValidateCallback to judge.
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2)).ToDictionary(part => part[0], part => part.Length > 1 ? Uri.UnescapeDataString(part[1]) : "");
        query.TryGetValue("state", out var state);
        query.TryGetValue("code", out var code);
        query.TryGetValue("error", out var error);
        // Not awaited; RunAsync catches failures itself and reports them in StatusMessage.
        _ = CompleteAsync(pending => pending.ValidateCallback(state, code, error));
    }

    /// <summary>
    /// extractCode runs before the pending fields are cleared, so a rejected response keeps the
    /// authorization open for another try. Once a code is accepted, pending state is cleared before
    /// the network exchange, so a failed exchange means starting over.
    /// </summary>
    private Task CompleteAsync(Func<EtsyAuthorizationRequest, string> extractCode) => RunAsync(async ct =>
    {
        var pending = _pending ?? throw new ArgumentException("Lancez d’abord une nouvelle connexion Etsy.");
        var code = extractCode(pending);
        var backend = _pendingBackend ?? throw new ArgumentException("Relancez la connexion Etsy.");
        _pending = null; _pendingBackend = null; AuthorizationResponse = ""; NotifyConnection();
        var session = await _gateway.ExchangeAsync(backend, code, pending.Verifier, ct);
        var shop = await _gateway.ShopAsync(session, ct);
        // The exchanged session lacks a shop; this copy attaches the fetched Shop, which is what
        // makes IsConnected true once stored.
        session = new EtsySession
        {
            BackendUrl = session.BackendUrl,
            AccessToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            ExpiresAt = session.ExpiresAt,
            Scopes = session.Scopes,
            Shop = shop
        };
        await _sessions.SaveAsync(session);
        _session = session;
        NotifyConnection();
        StatusMessage = $"Boutique « {shop.Name} » autorisée. Cliquez sur Synchroniser pour importer le catalogue Etsy sans écraser votre catalogue CSV local.";
    });

    [RelayCommand(CanExecute = nameof(CanSynchronize))]
    private Task SynchronizeAsync() => RunAsync(async ct =>
    {
        var session = _session ?? throw new ArgumentException("Connectez une boutique avant de synchroniser.");
        // Tokens expiring within the next minute are refreshed and saved before any catalogue
        // call.
        if (session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
        {
            session = await _gateway.RefreshAsync(session, ct);
            await _sessions.SaveAsync(session);
            _session = session;
        }
        // The shop is fetched fresh so every listing page can be checked against its RemoteId.
        var freshShop = await _gateway.ShopAsync(session, ct);
        var all = new Dictionary<long, EtsyListingData>();
        foreach (var state in new[] { "active", "inactive", "sold_out", "draft", "expired" })
        {
            for (int offset = 0;;)
            {
                ct.ThrowIfCancellationRequested();
                ProgressDisplay = $"Lecture Etsy : {state} · {all.Count} annonces reçues…";
                var page = await _gateway.ListingsAsync(session, state, offset, ct);
                // A negative total, more than 100 results per page, or any listing from another
                // shop aborts the whole import before anything is applied.
                if (page.Count < 0 || page.Results.Count > 100 || page.Results.Any(l => l.ShopId != freshShop.RemoteId))
                    throw new InvalidDataException("Réponse de catalogue invalide : rien n’a été importé.");
                // Keyed by RemoteId, so a listing seen twice across pages or states keeps its last
                // copy.
                foreach (var listing in page.Results) all[listing.RemoteId] = listing;
                offset += page.Results.Count;
                // With Count 250 and pages of 100, 100, 50, offset reaches 250 and the loop ends.
                // An empty page or the 100000 cap while offset is still below Count throws instead
                // of importing a partial catalogue.
                if (offset >= page.Count || page.Results.Count == 0 || offset > 100000)
                {
                    if (offset < page.Count) throw new InvalidDataException("Le catalogue reçu est incomplet : import annulé pour préserver vos données.");
                    break;
                }
            }
        }
        IReadOnlyDictionary<long, string>? sectionTitles = null;
        try
        {
            ProgressDisplay = "Lecture des catégories de la boutique…";
            var sections = await _gateway.ShopSectionsAsync(session, ct);
            sectionTitles = sections.ToDictionary(s => s.RemoteId, s => s.Title);
        }
        catch
        {
            // Preserve the existing catalogue categories if section metadata is unavailable.
        }
        ProgressDisplay = "Enregistrement du catalogue et recalcul des scores…";
        // sectionTitles is null when section data could not be read; ApplyAsync receives the
        // deduplicated listings plus token expiry and scopes.
        var result = await _catalog.ApplyAsync(freshShop, all.Values.ToList(), session.ExpiresAt, session.Scopes, sectionTitles, ct);
        LastSyncDisplay = $"Dernière synchronisation : {DateTime.Now:dd/MM/yyyy à HH:mm}";
        ProgressDisplay = "";
        CatalogueChanged?.Invoke();
        StatusMessage = $"{result.Total} annonces lues : {result.Added} ajoutées, {result.Updated} actualisées, {result.Preserved} versions locales conservées ({result.Conflicts} conflits à vérifier). Aucun changement envoyé à Etsy.";
    });

    [RelayCommand(CanExecute = nameof(CanSynchronize))]
    private async Task DisconnectAsync()
    {
        // Confirmation comes before RunAsync, so declining changes nothing and never sets IsBusy.
        if (!await _dialog.ConfirmAsync("Déconnecter Etsy ?", "L’autorisation enregistrée sur cet ordinateur sera supprimée. Les annonces téléchargées seront conservées et le catalogue précédent sera réactivé si disponible. L’accès peut aussi être retiré depuis votre compte Etsy.", "Déconnecter", isDestructive: true))
            return;
        await RunAsync(async ct =>
        {
            // Remote revocation runs first while _session still holds the token, then the local
            // session is deleted, then the catalogue is switched back.
            await RevokeCurrentDeviceAsync(ct);
            await _sessions.DeleteAsync();
            _session = null; _pending = null; AuthorizationResponse = ""; NotifyConnection();
            await _catalog.DisconnectAsync(ct);
            CatalogueChanged?.Invoke();
            StatusMessage = "Connexion supprimée sur cet ordinateur. Les données des catalogues ont été conservées.";
        });
    }

    [RelayCommand]
    private void Cancel() { _cancellation?.Cancel(); _pending = null; _pendingBackend = null; AuthorizationResponse = ""; NotifyConnection(); }

    [RelayCommand]
    private void OpenDeveloperApps()
    {
        // If the browser cannot be opened, the address is shown in the status text instead.
        try { _browser.Open(new Uri("https://www.etsy.com/developers/your-apps")); }
        catch { StatusMessage = "Ouvrez https://www.etsy.com/developers/your-apps dans votre navigateur pour configurer l’application Etsy."; }
    }

    /// <summary>
    /// A new address invalidates any earlier server check and recomputes CallbackDisplay.
    /// </summary>
    partial void OnBackendUrlChanged(string value) { OnPropertyChanged(nameof(CallbackDisplay)); ServerReady = false; }
    /// <summary>
    /// The device-code commands are not in isBusy's notification list, so their availability is
    /// refreshed here.
    /// </summary>
    partial void OnIsBusyChanged(bool value) { CreateDeviceCodeCommand.NotifyCanExecuteChanged(); UseDeviceCodeCommand.NotifyCanExecuteChanged(); }
}
