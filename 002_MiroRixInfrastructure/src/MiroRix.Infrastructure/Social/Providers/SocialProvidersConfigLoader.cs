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
        foreach (var (n, c) in options.Providers)
        {
            var (clientId, redirect) = n == SocialNetwork.Pinterest
                ? (pinterestClientId, pinterestRedirectUri)
                : (metaClientId, metaRedirectUri);
            providers[n] = c with
            {
                ClientId = string.IsNullOrWhiteSpace(clientId) ? c.ClientId : clientId,
                RedirectUri = string.IsNullOrWhiteSpace(redirect) ? c.RedirectUri : redirect,
                ConfigId = n == SocialNetwork.Pinterest || string.IsNullOrWhiteSpace(metaConfigId) ? c.ConfigId : metaConfigId,
            };
        }

        return options with { Providers = providers };
    }
}
