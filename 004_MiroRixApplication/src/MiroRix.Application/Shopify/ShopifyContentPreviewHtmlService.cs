using System.Net;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Service générant un document HTML sécurisé destiné à l'aperçu des articles et pages Shopify.
/// Protège contre les scripts, frames, formulaires et connexions tiers grâce à une Content-Security-Policy stricte.
/// </summary>
public static class ShopifyContentPreviewHtmlService
{
    /// <summary>
    /// Construit un DOCUMENT HTML complet à partir du contenu.
    /// </summary>
    /// <param name="title">Titre du contenu.</param>
    /// <param name="summaryHtml">Résumé HTML.</param>
    /// <param name="bodyHtml">Contenu HTML principal.</param>
    /// <param name="shopDomain">Domaine de la boutique Shopify pour résoudre les liens relatifs.</param>
    /// <returns>Chaîne de caractères contenant le document HTML sécurisé.</returns>
    public static string Build(string? title, string? summaryHtml, string? bodyHtml, string? shopDomain)
    {
        // The shop domain feeds the base href, so relative links and images resolve against the
        // public storefront.
        string shop = ShopifyAddress.Shop(shopDomain);
        // The title is encoded once and placed in both <title> and <h1>.
        string safeTitle = WebUtility.HtmlEncode(title ?? "");
        // Summary and body go through Sanitize before being inserted unencoded into the document.
        string summary = Content.HtmlDescriptionService.Sanitize(summaryHtml ?? "", true);
        string body = Content.HtmlDescriptionService.Sanitize(bodyHtml ?? "", true);
        
        // The CSP meta blocks scripts, objects, frames, network connections and form posts. Images
        // and fonts load only over https or data:. Inline style is allowed so the embedded <style>
        // block applies.
        return "<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\">" +
               "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
               "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; script-src 'none'; object-src 'none'; frame-src 'none'; connect-src 'none'; form-action 'none'; base-uri https:; img-src https: data:; style-src 'unsafe-inline'; font-src https: data:\">" +
               $"<base href=\"https://{shop}/\">" +
               $"<title>{safeTitle}</title>" +
               "<style>body{font:16px/1.65 system-ui,Segoe UI,sans-serif;color:#24332b;margin:0;padding:24px;max-width:900px;margin-inline:auto;overflow-wrap:anywhere}h1{font-size:2em;line-height:1.2}img{max-width:100%;height:auto}table{max-width:100%;border-collapse:collapse}td,th{border:1px solid #d7dfd9;padding:6px}a{color:#176b47}pre{white-space:pre-wrap;overflow-wrap:anywhere}</style></head>" +
               $"<body><article><h1>{safeTitle}</h1><section>{summary}</section><main>{body}</main></article></body></html>";
    }
}
