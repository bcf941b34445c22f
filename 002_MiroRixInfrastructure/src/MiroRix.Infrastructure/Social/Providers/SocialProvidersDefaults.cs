using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Providers;

/// <summary>
///     Os providers reais conhecidos: as versões da Graph API e do Pinterest, os scopes mínimos de cada um,
///     uma data de validade das versões e o endereço do backend.
/// </summary>
public static class SocialProvidersDefaults
{
    public static SocialProvidersOptions Create(string? backendBaseUrl = null)
    {
        // Facebook and Instagram publish through the same Graph API base URL, version and OAuth
        // dialog; they differ only in scopes. Instagram also needs the pages_* scopes to reach its
        // account.
        var providers = new Dictionary<SocialNetwork, SocialProviderConfig>
        {
            [SocialNetwork.Facebook] = new(SocialNetwork.Facebook, "https://graph.facebook.com", "v26.0", "https://www.facebook.com/v26.0/dialog/oauth",
                new[] { "pages_show_list", "pages_read_engagement", "pages_manage_posts" }),
            [SocialNetwork.Instagram] = new(SocialNetwork.Instagram, "https://graph.facebook.com", "v26.0", "https://www.facebook.com/v26.0/dialog/oauth",
                new[] { "instagram_basic", "instagram_content_publish", "pages_show_list", "pages_read_engagement" }),
            [SocialNetwork.Pinterest] = new(SocialNetwork.Pinterest, "https://api.pinterest.com", "v5", "https://www.pinterest.com/oauth/",
                new[] { "boards:read", "pins:read", "pins:write" }),
        };

        // The backend URL may be null when Create is called without one.
        return new SocialProvidersOptions(providers, new DateOnly(2026, 11, 15), backendBaseUrl);
    }
}
