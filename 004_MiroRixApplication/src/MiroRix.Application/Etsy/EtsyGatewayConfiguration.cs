namespace MiroRix.Application.Etsy;

/// <summary>
/// Configuration des identifiants Etsy App gérés côté serveur. Le ClientSecret n'en fait pas partie.
/// </summary>
public record EtsyGatewayConfiguration(string ClientId, string RedirectUri, List<string> Scopes, int Version);
