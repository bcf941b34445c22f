/*
 * Builds provider options by layering environment variables over SocialProvidersDefaults. If
 * SOCIAL_BACKEND_URL is unset or blank, it returns null and reads nothing else. Otherwise every
 * default provider is copied with its client id and redirect URI replaced: Pinterest takes them
 * from the Pinterest variables, and Facebook and Instagram take them from the shared Meta
 * variables. An unset or whitespace-only variable keeps the default value.
 */
using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Providers;

/// <summary>
///     Junta os defaults de `SocialProvidersDefaults` com as credenciais de cada provider lidas do ambiente.
///     Retorna null se não há backend URL configurado.
/// </summary>
public static class SocialProvidersConfigLoader
{
    public static SocialProvidersOptions? FromEnvironment()
    {
        var backendUrl = Environment.GetEnvironmentVariable("SOCIAL_BACKEND_URL");
        if (string.IsNullOrWhiteSpace(backendUrl)) return null;

        var metaClientId = Environment.GetEnvironmentVariable("SOCIAL_META_CLIENT_ID");
        var metaRedirectUri = Environment.GetEnvironmentVariable("SOCIAL_META_REDIRECT_URI");
        var metaConfigId = Environment.GetEnvironmentVariable("SOCIAL_META_CONFIG_ID");
        var pinterestClientId = Environment.GetEnvironmentVariable("SOCIAL_PINTEREST_CLIENT_ID");
        var pinterestRedirectUri = Environment.GetEnvironmentVariable("SOCIAL_PINTEREST_REDIRECT_URI");

        var options = SocialProvidersDefaults.Create(backendUrl);
        var providers = new Dictionary<SocialNetwork, SocialProviderConfig>();
        foreach (var (network, config) in options.Providers)
        {
            var (clientId, redirect) = network == SocialNetwork.Pinterest
                ? (pinterestClientId, pinterestRedirectUri)
                : (metaClientId, metaRedirectUri);
            // ConfigId is overridden only for networks other than Pinterest. For example, with
            // SOCIAL_META_CONFIG_ID set, Facebook and Instagram both take that value while
            // Pinterest keeps its default.
            providers[network] = config with
            {
                ClientId = string.IsNullOrWhiteSpace(clientId) ? config.ClientId : clientId,
                RedirectUri = string.IsNullOrWhiteSpace(redirect) ? config.RedirectUri : redirect,
                ConfigId = network == SocialNetwork.Pinterest || string.IsNullOrWhiteSpace(metaConfigId) ? config.ConfigId : metaConfigId,
            };
        }

        return options with { Providers = providers };
    }
}
