using Serilog;
using MiroRix.Application.Social;

namespace MiroRix.Infrastructure.Social.Auth;

/// <summary>
/// Fournit un jeton d'accès valide : relit le coffre, le rafraîchit s'il expire dans la marge,
/// puis réécrit le coffre.
/// </summary>
public sealed class VaultTokenProvider : ISocialTokenProvider
{
    /// <summary>
    /// A token expiring within 60 s is refreshed first. One expiring in 45 s is refreshed, one
    /// expiring in 90 s is not.
    /// </summary>
    private static readonly TimeSpan Skew = TimeSpan.FromSeconds(60);

    private readonly ISocialAccountRepository _accounts;
    private readonly ISocialTokenVault _vault;
    private readonly ISocialTokenExchange _exchange;
    private readonly IClock _clock;

    public VaultTokenProvider(ISocialAccountRepository accounts, ISocialTokenVault vault,
        ISocialTokenExchange exchange, IClock clock)
    {
        _accounts = accounts;
        _vault = vault;
        _exchange = exchange;
        _clock = clock;
    }

    public async Task<string?> GetAccessTokenAsync(AccountRef account, CancellationToken ct = default)
    {
        var domainAccount = await _accounts.GetAsync(account.AccountId, ct);
        var credentialRef = domainAccount?.CredentialRef;
        // An unknown account or one without a credential reference yields null rather than an
        // exception.
        if (string.IsNullOrEmpty(credentialRef)) return null;

        var tokens = await _vault.GetAsync(credentialRef, ct);
        if (tokens is null) return null;

        // Refresh seulement s'il est près d'expirer et qu'on a un refresh token.
        if (tokens.ExpiresAtUtc is { } expires && expires <= _clock.UtcNow + Skew && !string.IsNullOrEmpty(tokens.RefreshToken))
        {
            // A token with no expiry is never refreshed. The new tokens overwrite the same vault
            // entry. If the refresh throws, the old entry stays unchanged.
            tokens = await _exchange.RefreshAsync(account.Network, tokens.RefreshToken!, ct);
            await _vault.StoreAsync(credentialRef, tokens, ct);
        }

        return tokens.AccessToken;
    }
}
