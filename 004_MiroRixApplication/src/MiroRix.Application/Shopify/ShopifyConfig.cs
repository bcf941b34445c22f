namespace MiroRix.Application.Shopify;

/// <summary>
/// Configuration de l'app Shopify de l'utilisateur : Client ID, adresse de
/// redirection, périmètres demandés et version du format.
/// </summary>
public record ShopifyConfig(
    string ClientId, string RedirectUri, string[] Scopes, int Version = 1);
