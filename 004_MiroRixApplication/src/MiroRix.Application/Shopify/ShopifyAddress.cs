using System.Text.RegularExpressions;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Normalise les adresses fournies par l'opérateur et les identifiants Shopify.
/// Aucun appel réseau n'est effectué dans ce module.
/// </summary>
public static partial class ShopifyAddress
{
    /// <summary>
    /// Accepte uniquement le domaine canonique <c>handle.myshopify.com</c>.
    /// Un préfixe HTTPS, éventuellement suivi d'un slash final, est toléré pour fluidifier la saisie.
    /// </summary>
    public static string Shop(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.StartsWith("https://", StringComparison.Ordinal))
            normalized = normalized[8..].TrimEnd('/');

        if (!ShopRegex().IsMatch(normalized))
            throw new ArgumentException(
                "Indiquez le domaine de la boutique, par exemple ma-boutique.myshopify.com.");
        return normalized;
    }

    /// <summary>Valide une origine HTTPS nue, sans chemin, requête ni identifiants.</summary>
    public static Uri Backend(string value)
    {
        if (!Uri.TryCreate(value.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/")
            throw new ArgumentException(
                "Le serveur de connexion doit être une adresse HTTPS sans chemin ni identifiants.");

        return uri;
    }

    /// <summary>Extrait l'identifiant numérique d'un GID Shopify de produit.</summary>
    public static string ProductNumber(string id)
    {
        if (!ProductGidRegex().IsMatch(id))
            throw new ArgumentException("Identifiant produit Shopify invalide.");
        var parts = id.Split('/');
        return parts[^1];
    }

    /// <summary>Extrait l'identifiant numérique d'un GID Shopify de collection.</summary>
    public static string CollectionNumber(string id)
    {
        if (!CollectionGidRegex().IsMatch(id))
            throw new ArgumentException("Identifiant collection Shopify invalide.");
        var parts = id.Split('/');
        return parts[^1];
    }

    /// <summary>
    /// The handle must be 1 to 59 characters and start with a letter or digit. The input is
    /// lowercased first, so no case-insensitive option is needed.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,58}\\.myshopify\\.com$", RegexOptions.CultureInvariant)]
    private static partial Regex ShopRegex();

    [GeneratedRegex("^gid://shopify/Product/[0-9]{1,20}$")]
    private static partial Regex ProductGidRegex();

    [GeneratedRegex("^gid://shopify/Collection/[0-9]{1,20}$")]
    private static partial Regex CollectionGidRegex();
}
