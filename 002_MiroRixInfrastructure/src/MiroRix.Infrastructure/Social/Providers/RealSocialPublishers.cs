/*
 * Builds the registry of live publishers. It walks Facebook, Instagram and Pinterest in that
 * order, looks up each network's config in the options and creates the matching publisher, all
 * sharing one HttpClient and token provider. A network with no config is skipped, so the registry
 * can end up empty.
 */
using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Providers;

/// <summary>
///     O registro dos publishers reais (Facebook Pages, Instagram, Pinterest): um publisher para cada provider
///     presente nas opções.
/// </summary>
public static class RealSocialPublishers
{
    public static SocialPublisherRegistry Registry(HttpClient http, SocialProvidersOptions options, ISocialTokenProvider tokens)
    {
        var publishers = new List<ISocialPublisher>();
        foreach (var network in new[] { SocialNetwork.Facebook, SocialNetwork.Instagram, SocialNetwork.Pinterest })
        {
            var config = options.For(network);
            if (config is null) continue;
            // The default arm is reached only by Pinterest, because the array holds just these
            // three networks.
            publishers.Add(network switch
            {
                SocialNetwork.Facebook => new FacebookPagePublisher(http, config, tokens),
                SocialNetwork.Instagram => new InstagramPublisher(http, config, tokens),
                _ => new PinterestPublisher(http, config, tokens),
            });
        }
        return new SocialPublisherRegistry(publishers, isSimulation: false);
    }
}
