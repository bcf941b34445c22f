/*
 * Runs one interactive connection from the configuration check to stored tokens. ConnectAsync
 * creates a PKCE verifier and state, builds the authorization URL, starts the loopback listener
 * and opens the browser. It then validates the callback, exchanges the code and stores the tokens
 * in the vault. The verifier and state live only within that call. Expected failures come back as
 * a ConnectionOutcome status rather than as an exception.
 */
using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Auth;

/// <summary>
/// Orchestrateur de connexion OAuth (client public + PKCE, ou échange via backend).
/// Réservé au client desktop : fonctionne avec un <c>ClientId</c> réel. Sans configuration, renvoie
/// <see cref="ConnectionStatus.NotConfigured"/> (clair, pas de plantage silencieux).
/// </summary>
public sealed class SocialConnectionFlow : ISocialConnectionFlow
{
    private readonly SocialProvidersOptions _options;
    private readonly ISystemBrowser _browser;
    private readonly ILoopbackOAuthListener _listener;
    private readonly ISocialTokenExchange _exchange;
    private readonly ISocialTokenVault _vault;

    public SocialConnectionFlow(SocialProvidersOptions options, ISystemBrowser browser,
        ILoopbackOAuthListener listener, ISocialTokenExchange exchange, ISocialTokenVault vault)
    {
        _options = options;
        _browser = browser;
        _listener = listener;
        _exchange = exchange;
        _vault = vault;
    }

    public async Task<ConnectionOutcome> ConnectAsync(SocialNetwork network, CancellationToken ct = default)
    {
        var config = _options.For(network);
        // Both values are checked here, so missing ones yield NotConfigured instead of the
        // exceptions SocialAuthorizeUrl.Build would throw.
        if (config is null || string.IsNullOrWhiteSpace(config.ClientId) || string.IsNullOrWhiteSpace(config.RedirectUri))
        {
            return new ConnectionOutcome(ConnectionStatus.NotConfigured, null, null,
                "Connexion réelle non configurée (ClientId/redirect requis — voir API_SETUP).");
        }

        var verifier = OAuthPkce.CreateVerifier();
        var state = OAuthPkce.CreateState();
        var url = SocialAuthorizeUrl.Build(config, state, OAuthPkce.Challenge(verifier));

        // Démarre d'abord l'écoute loopback, puis navigateur système, puis attend le code.
        var listenTask = _listener.ListenAsync(config.RedirectUri!, ct);
        // ListenAsync starts its listener before its first await, so the browser's redirect finds
        // the port already bound.
        await _browser.OpenAsync(url, ct);
        var callback = await listenTask;

        // "cancelled" is what the loopback listener reports after cancellation, while
        // access_denied comes from the provider.
        if (callback.Error is "access_denied" or "cancelled")
            return new ConnectionOutcome(ConnectionStatus.Cancelled, null, null, "Connexion annulée.");
        if (callback.Error is not null)
            return new ConnectionOutcome(ConnectionStatus.Error, null, null, $"Erreur du fournisseur : {callback.Error}.");
        if (string.IsNullOrEmpty(callback.Code))
            return new ConnectionOutcome(ConnectionStatus.Error, null, null, "Aucun code d'autorisation reçu.");
        // The state must exactly equal the value made in this call, and on a mismatch the code is
        // never exchanged.
        if (callback.State != state)
            return new ConnectionOutcome(ConnectionStatus.StateMismatch, null, null, "État OAuth invalide (anti-CSRF).");

        OAuthTokens tokens;
        // Only InvalidOperationException becomes BackendRequired, which also covers a reply
        // without access_token, while HTTP errors propagate.
        try
        {
            tokens = await _exchange.ExchangeCodeAsync(network, callback.Code, verifier, config.RedirectUri, ct);
        }
        catch (InvalidOperationException ex)
        {
            // Typiquement sans backend : pas d'échange possible du jeton.
            return new ConnectionOutcome(ConnectionStatus.BackendRequired, null, null, ex.Message);
        }

        var credentialRef = await _vault.StoreAsync(tokens, ct);
        return new ConnectionOutcome(ConnectionStatus.Success, credentialRef, tokens, null);
    }
}
