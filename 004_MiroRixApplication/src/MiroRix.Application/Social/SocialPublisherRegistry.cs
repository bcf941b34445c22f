/*
 * Resolves the publisher for each social network from a lookup table built once from the given
 * publishers, keyed by each publisher's own Network. Simulation() fills it with fake publishers
 * for three networks and sets the simulation flag.
 */
using MiroRix.Domain.Social;
using MiroRix.Application.Social.Simulation;

namespace MiroRix.Application.Social;

/// <summary>
/// Registre des publishers : un publisher par réseau, résolu par table de lookup.
/// </summary>
public sealed class SocialPublisherRegistry : ISocialPublisherRegistry
{
    private readonly IReadOnlyDictionary<SocialNetwork, ISocialPublisher> _publishers;

    /// <summary>
    /// Taken as given by the caller; it is not derived from the publishers.
    /// </summary>
    public bool IsSimulation { get; }

    public SocialPublisherRegistry(IEnumerable<ISocialPublisher> publishers, bool isSimulation)
    {
        // Two publishers with the same network make ToDictionary throw, so duplicates fail at
        // construction.
        _publishers = publishers.ToDictionary(p => p.Network);
        IsSimulation = isSimulation;
    }

    /// <summary>
    /// Registre ne connaissant que des fakes.
    /// </summary>
    public static SocialPublisherRegistry Simulation() => new(
        [
            new FakeSocialPublisher(SocialNetwork.Facebook),
            new FakeSocialPublisher(SocialNetwork.Pinterest),
            new FakeSocialPublisher(SocialNetwork.Instagram),
        ],
        isSimulation: true);

    public bool Supports(SocialNetwork network) => _publishers.ContainsKey(network);

    public ISocialPublisher For(SocialNetwork network)
    {
        // Unknown networks throw; callers can check Supports first to avoid this.
        if (!_publishers.TryGetValue(network, out var pub))
            throw new InvalidOperationException($"Aucun publisher enregistré pour {network}.");
        return pub;
    }
}
