using MiroRix.Domain.Social;

namespace MiroRix.Application.Social;

public sealed record SocialProviderConfig(
    SocialNetwork Network,
    string ApiBaseUrl,
    string ApiVersion,
    string AuthorizeUrl,
    IReadOnlyList<string> Scopes,
    string? ClientId = null,
    string? RedirectUri = null,
    string? ConfigId = null);

/// <summary>
/// Options des providers sociaux : configuration par réseau, date de dernière
/// vérification des limites et backend OAuth éventuel.
/// </summary>
/// <param name="Providers">Configuration de chaque réseau.</param>
/// <param name="VerifiedOn">
/// Les limites bougent et dépendent de l'app enregistrée : la dernière
/// vérification n'est pas une garantie, elle doit vieillir visiblement.
/// </param>
/// <param name="BackendBaseUrl">
/// Backend OAuth. Absent tant qu'aucun host backend n'a été choisi.
/// </param>
public sealed record SocialProvidersOptions(
    IReadOnlyDictionary<SocialNetwork, SocialProviderConfig> Providers,
    DateOnly VerifiedOn,
    string? BackendBaseUrl = null)
{
    /// <summary>
    /// Returns null for an unconfigured network instead of throwing; callers must handle it.
    /// </summary>
    public SocialProviderConfig? For(SocialNetwork network) =>
        Providers.GetValueOrDefault(network);

    /// <summary>
    /// A whitespace-only URL counts as no backend.
    /// </summary>
    public bool HasBackend => !string.IsNullOrWhiteSpace(BackendBaseUrl);
}
