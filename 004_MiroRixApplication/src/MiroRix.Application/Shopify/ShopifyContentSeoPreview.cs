using System.Net;
using System.Text.RegularExpressions;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Utilitaire pour analyser et générer les textes, les descriptions SEO et les URL en ligne
/// des sections de type Blog, Article et Page sur Shopify.
/// </summary>
public static partial class ShopifyContentSeoPreview
{
    /// <summary>
    /// Retire les blocs styles et scripts de la chaîne HTML.
    /// </summary>
    [GeneratedRegex("(?is)<(script|style)\\b[^>]*>.*?</\\1>", RegexOptions.CultureInvariant)]
    private static partial Regex ActiveContent();

    /// <summary>
    /// Suppression des balises HTML génériques.
    /// </summary>
    [GeneratedRegex("<[^>]*>", RegexOptions.CultureInvariant)]
    private static partial Regex Tags();

    /// <summary>
    /// Normalisation des espaces et retours à la ligne.
    /// </summary>
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    /// <summary>
    /// Extrait une chaîne de texte simple à partir du HTML, en décodant les entités HTML,
    /// supprimant les scripts/balises et limitant la longueur.
    /// </summary>
    /// <param name="html">Chaîne HTML brute.</param>
    /// <param name="maxLength">Longueur maximale autorisée.</param>
    /// <returns>Texte brut normalisé.</returns>
    public static string PlainText(string? html, int maxLength = 320)
    {
        // A value below 1 is rejected because truncation slices maxLength - 1 characters.
        if (maxLength < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxLength));
        }

        // Script and style blocks are removed with their content before tag stripping. Otherwise
        // their code would survive as visible text.
        string text = WebUtility.HtmlDecode(ActiveContent().Replace(html ?? "", " "));
        text = Whitespace().Replace(Tags().Replace(text, " "), " ").Trim();
        // The ellipsis counts toward the limit. With maxLength 5, "abcdefgh" becomes "abcd…",
        // which is 5 characters.
        return text.Length <= maxLength ? text : text[..(maxLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Sélectionne la meilleure description pour la méta description de Shopify.
    /// </summary>
    public static string Description(string? seoDescription, string? summaryHtml, string? bodyHtml)
        => PlainText(!string.IsNullOrWhiteSpace(seoDescription) ? seoDescription
            : !string.IsNullOrWhiteSpace(summaryHtml) ? summaryHtml : bodyHtml);

    /// <summary>
    /// Construit l'URL vers la page web publique d'un blog, article ou page Shopify.
    /// </summary>
    /// <param name="shopDomain">Nom de domaine de la boutique Shopify.</param>
    /// <param name="resource">Type de ressource (pages, articles ou blogs).</param>
    /// <param name="handle">Identifiant de l'URL (handle).</param>
    /// <param name="blogHandle">Identifiant URL du blog (indispensable pour les articles).</param>
    /// <returns>La chaîne HTTPS reliant la ressource sur la boutique publique, ou chaîne vide.</returns>
    public static string OnlineUrl(string? shopDomain, string resource, string? handle, string? blogHandle = null)
    {
        if (string.IsNullOrWhiteSpace(handle))
        {
            return "";
        }

        // The handle is trimmed and percent-encoded, and so is the blog handle below, so each
        // stays a single path segment.
        var escaped = Uri.EscapeDataString(handle.Trim());
        // An unknown resource, or an article with no blog handle, yields an empty path and
        // therefore an empty URL.
        string path = resource switch
        {
            "pages" => "pages/" + escaped,
            "blogs" => "blogs/" + escaped,
            "articles" when !string.IsNullOrWhiteSpace(blogHandle) => "blogs/" + Uri.EscapeDataString(blogHandle.Trim()) + "/" + escaped,
            _ => ""
        };
        // The scheme is always https, whatever the shop domain passed in.
        return path.Length == 0 ? "" : "https://" + ShopifyAddress.Shop(shopDomain) + "/" + path;
    }
}
