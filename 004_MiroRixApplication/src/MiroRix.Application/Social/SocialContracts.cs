namespace MiroRix.Application.Social;

/// <summary>Résout un jeton valide, le rafraîchit si nécessaire, sans jamais l'exposer hors du processus.</summary>
public interface ISocialTokenProvider
{
    /// <summary>
    /// Only the token string is returned, so expiry and refresh stay inside the provider.
    /// </summary>
    Task<string> GetAccessTokenAsync(AccountRef account, CancellationToken ct = default);
}
