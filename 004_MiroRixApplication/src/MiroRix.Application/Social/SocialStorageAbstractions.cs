namespace MiroRix.Application.Social;

/// <summary>
/// Each publisher reports the single network it handles through Network.
/// </summary>
public interface ISocialPublisher
{
    MiroRix.Domain.Social.SocialNetwork Network { get; }
    /// <summary>Lit les droits réels d'un compte, jamais déduits du réseau.</summary>
    Task<ProviderCapabilities> GetCapabilitiesAsync(AccountRef account, CancellationToken ct = default);
    /// <summary>Valide localement : médias, longueur, format, droits du compte.</summary>
    Task<ValidationResult> ValidateAsync(PublishPayload payload, CancellationToken ct = default);
    /// <summary>Publie avec la clé d'idempotence fournie. Une panne de réponse n'entraîne
    /// jamais de relance automatique de la requête de création.</summary>
    Task<PublishResult> PublishAsync(PublishPayload payload, CancellationToken ct = default);
    /// <summary>Recherche une publication ayant pu partir malgré l'échec de la réponse.</summary>
    Task<ReconcileResult> ReconcileAsync(PublishAttemptInfo attempt, CancellationToken ct = default);
}

/// <summary>Système de stockage des jetons.</summary>
public interface ISocialTokenVault
{
    /// <summary>
    /// This overload creates an entry and returns the reference later used to get, overwrite or
    /// delete it.
    /// </summary>
    Task<string> StoreAsync(OAuthTokens tokens, CancellationToken ct = default);
    /// <summary>
    /// This overload writes under a reference that already exists and returns nothing.
    /// </summary>
    Task StoreAsync(string credentialRef, OAuthTokens tokens, CancellationToken ct = default);
    Task<OAuthTokens> GetAsync(string credentialRef, CancellationToken ct = default);
    Task DeleteAsync(string credentialRef, CancellationToken ct = default);
}

public interface ISocialTokenExchange
{
    /// <summary>
    /// The code verifier and redirect URI must match those used when the browser authorization
    /// began, as OAuth PKCE requires.
    /// </summary>
    Task<OAuthTokens> ExchangeCodeAsync(
        MiroRix.Domain.Social.SocialNetwork network, string code, string codeVerifier, string redirectUri, CancellationToken ct = default);
    Task<OAuthTokens> RefreshAsync(
        MiroRix.Domain.Social.SocialNetwork network, string refreshToken, CancellationToken ct = default);
}

public interface ISystemBrowser { Task OpenAsync(string url, CancellationToken ct = default); }
