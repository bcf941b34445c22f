/*
 * Simulates publishing to one social network without any network call. Capabilities come from a
 * fixed per-network table, and validation checks the payload against that table through
 * PublishValidator. Publishing validates first, then builds an id and URL from a SHA-256 hash of
 * the payload, so the same payload gives the same result on every run. Reconciliation always
 * reports the target as published.
 */
using System.Security.Cryptography;
using System.Text;
using MiroRix.Domain.Social;

namespace MiroRix.Application.Social.Simulation;

/// <summary>
/// Provider de simulation, paramétré par le réseau. Résultat déterministe,
/// aucun appel réseau.
/// </summary>
public sealed class FakeSocialPublisher : ISocialPublisher
{
    public const string SimulatedIdPrefix = "SIM-";

    public SocialNetwork Network { get; }

    /// <summary>
    /// The network is not checked here: a value outside the three handled by CapabilitiesFor fails
    /// only later, when capabilities, validation or publishing are requested.
    /// </summary>
    public FakeSocialPublisher(SocialNetwork network) => Network = network;

    public Task<ProviderCapabilities> GetCapabilitiesAsync(AccountRef account, CancellationToken ct = default)
        => Task.FromResult(CapabilitiesFor(Network));

    /// <summary>
    /// Any network other than Facebook, Instagram or Pinterest throws ArgumentOutOfRangeException.
    /// </summary>
    public static ProviderCapabilities CapabilitiesFor(SocialNetwork network) => network switch
    {
        SocialNetwork.Facebook => new(SocialNetwork.Facebook,
            MaxTitleLength: null, MaxTextLength: 63206,
            SupportsMultiplePhotos: false, SupportsLink: true, LinkClickableInBody: true,
            SupportsAltText: false, RequiresBoard: false, RequiresPublicHttpsMedia: true,
            AcceptedMimeTypes: ["image/jpeg", "image/png"]),
        SocialNetwork.Instagram => new(SocialNetwork.Instagram,
            MaxTitleLength: null, MaxTextLength: 2200,
            SupportsMultiplePhotos: false, SupportsLink: true, LinkClickableInBody: false,
            SupportsAltText: false, RequiresBoard: false, RequiresPublicHttpsMedia: true,
            AcceptedMimeTypes: ["image/jpeg"]),
        SocialNetwork.Pinterest => new(SocialNetwork.Pinterest,
            MaxTitleLength: 100, MaxTextLength: 500,
            SupportsMultiplePhotos: false, SupportsLink: true, LinkClickableInBody: true,
            SupportsAltText: true, RequiresBoard: true, RequiresPublicHttpsMedia: true,
            AcceptedMimeTypes: ["image/jpeg", "image/png"]),
        _ => throw new ArgumentOutOfRangeException(nameof(network)),
    };

    public Task<ValidationResult> ValidateAsync(PublishPayload payload, CancellationToken ct = default)
        => Task.FromResult(PublishValidator.Validate(payload, CapabilitiesFor(Network)));

    public async Task<PublishResult> PublishAsync(PublishPayload payload, CancellationToken ct = default)
    {
        var validation = await ValidateAsync(payload, ct);
        if (!validation.IsValid)
        {
            // Reports the code of the first blocking issue, or "validation" if the result is
            // invalid with no blocking issue; the failure is permanent and carries no id or URL.
            var firstBlocking = validation.Issues.FirstOrDefault(i => i.IsBlocking)?.Code ?? "validation";
            return new(false, null, null, PublishOutcome.PermanentFailure, firstBlocking, payload.CorrelationId);
        }

        // For Pinterest this gives "SIM-PINTEREST-" followed by 12 uppercase hex characters.
        var id = SimulatedIdPrefix + Network.ToString().ToUpperInvariant() + "-" + DeterministicId(payload);
        var url = "https://simulation.local/" + Network.ToString().ToLowerInvariant() + "/" + id;
        return new(true, id, url, PublishOutcome.Success, null, payload.CorrelationId);
    }

    /// <summary>
    /// Echoes the attempt's ProviderContainerId back and ignores the rest of the attempt.
    /// </summary>
    public Task<ReconcileResult> ReconcileAsync(PublishAttemptInfo attempt, CancellationToken ct = default)
        => Task.FromResult(new ReconcileResult(true, PublicationTargetState.Published, attempt.ProviderContainerId, null, false));

    // Un hache de contenu — pas string.GetHashCode (randomisé par processus),
    // qui rendrait le double non déterministe d'un lancement à l'autre.
    private static string DeterministicId(PublishPayload payload)
    {
        const char Sep = '|';
        // CorrelationId is part of the hashed text, so two identical posts with different
        // correlation ids get different ids.
        var raw = string.Join(Sep,
            payload.Network, payload.Account.ProviderAccountId, payload.BoardId, payload.Title, payload.Text,
            payload.Link, string.Join(',', payload.MediaPaths), payload.CorrelationId);
        // Keeps the first 6 hash bytes, which gives 12 hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)), 0, 6);
    }
}
