using MiroRix.Application.Content;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Service évaluant la qualité SEO des contenus Blogs, Articles et Pages sur Shopify.
/// </summary>
public static class ShopifyContentSeoScoringService
{
    /// <summary>Longueur recommandée minimale pour le titre affiché dans les résultats du moteur de recherche.</summary>
    public const int SeoTitleMin = 30;

    /// <summary>Longueur recommandée maximale pour le titre affiché dans les résultats du moteur de recherche.</summary>
    public const int SeoTitleMax = 60;

    /// <summary>Longueur recommandée minimale de la méta description.</summary>
    public const int SeoDescriptionMin = 70;

    /// <summary>Longueur recommandée maximale de la méta description.</summary>
    public const int SeoDescriptionMax = 160;

    /// <summary>Nombre minimum de mots recommandé pour le corps de la page.</summary>
    public const int BodyMinWords = 20;

    /// <summary>
    /// A null separator array splits on any whitespace. RemoveEmptyEntries keeps runs of spaces
    /// from counting as words.
    /// </summary>
    private static int WordCount(string? text)
        => string.IsNullOrWhiteSpace(text) ? 0 : text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Détermine si la ressource possède un corps de texte exploitable pour l'analyse de contenu.
    /// </summary>
    /// <param name="resource">Le type de ressource (pages, blogs, articles).</param>
    /// <returns>Vrai pour les pages et articles, Faux pour les blogs.</returns>
    public static bool HasBody(string? resource) => resource is "pages" or "articles";

    private static string Subject(string? resource) => resource switch
    {
        "articles" => "l'article",
        "blogs" => "le blog",
        _ => "la page"
    };

    /// <summary>
    /// Évalue le contenu transmis selon les constantes de score SEO.
    /// </summary>
    public static ShopifyScoreResult Evaluate(string? resource, string? title, string? seoTitle, string? seoDescription, string? plainBody)
    {
        string subject = Subject(resource);
        // A blank SEO title falls back to the trimmed page title, so the length check measures
        // what the results would show.
        string seoTitleText = string.IsNullOrWhiteSpace(seoTitle) ? (title ?? "").Trim() : seoTitle!.Trim();
        int titleLength = seoTitleText.Length;
        // The source label compares the trimmed titles case-insensitively, so "Shoes" and "shoes "
        // count as identical.
        string titleSource = string.IsNullOrWhiteSpace(seoTitle) ? "Titre de " + subject + " utilisé automatiquement"
            : string.Equals(seoTitleText, title?.Trim(), StringComparison.OrdinalIgnoreCase) ? "Identique au titre de " + subject
            : "Titre SEO personnalisé";
        // The description length is raw, including surrounding whitespace. A null description
        // counts as 0 and fails the check.
        int descLength = seoDescription?.Length ?? 0;

        var checks = new List<ShopifyScoreCheck>
        {
            new("TITLE", "Titre de " + subject + " renseigné", !string.IsNullOrWhiteSpace(title), "Le titre de " + subject + " sert de repli pour la balise <title> si aucun titre SEO n'est défini.",
                (title?.Length ?? 0) + " caractères"),
            new("SEO_TITLE", $"Titre affiché dans les résultats entre {SeoTitleMin} et {SeoTitleMax} caractères",
                titleLength is >= SeoTitleMin and <= SeoTitleMax, "Si le champ SEO est vide, Shopify reprend le titre de " + subject + " et ajoute le nom de la boutique selon le thème. Un titre différent n'est utile que s'il décrit mieux le contenu ou cible une expression pertinente.", $"{titleLength}/{SeoTitleMax} caractères · {titleSource}"),
            new("SEO_DESCRIPTION", $"Méta description entre {SeoDescriptionMin} et {SeoDescriptionMax} caractères",
                descLength is >= SeoDescriptionMin and <= SeoDescriptionMax, "Le texte affiché sous le lien dans les résultats de recherche ; au-delà de ~160 caractères il est coupé. Bornes recommandées, pas une règle Shopify officielle.", $"{descLength}/{SeoDescriptionMax} caractères (recommandé {SeoDescriptionMin}–{SeoDescriptionMax})")
        };

        // Blogs get only the three checks above, so each check there weighs a third of the score
        // instead of a quarter.
        if (HasBody(resource))
        {
            int bodyWords = WordCount(plainBody);
            checks.Add(new ShopifyScoreCheck("BODY", $"Contenu d'au moins {BodyMinWords} mots", bodyWords >= BodyMinWords, "Un contenu court donne peu de contexte aux moteurs de recherche sur le sujet de " + subject + " (bonne pratique générale, pas un minimum documenté par Shopify). Dans la liste, seul le début du contenu renvoyé par Shopify est compté.", $"{bodyWords} mots (recommandé {BodyMinWords}+)"));
        }

        // Integer division truncates: 3 of 4 passing gives 75, and 2 of 3 gives 66. There are
        // always at least three checks, so the divisor is never zero.
        int score = checks.Count(c => c.Passed) * 100 / checks.Count;
        // A blank title makes the content Unscored whatever its score. Otherwise the thresholds
        // are the dashboard's shared ones.
        var bucket = string.IsNullOrWhiteSpace(title) ? ShopifyScoreBucket.Unscored
            : score >= ShopifyDashboardQueries.GoodScoreMinimum ? ShopifyScoreBucket.Good
            : score >= ShopifyDashboardQueries.MediumScoreMinimum ? ShopifyScoreBucket.Medium
            : ShopifyScoreBucket.Low;
        return new ShopifyScoreResult(score, bucket, checks);
    }

    /// <summary>Évalue directement à partir d'un contenu détaillé Shopify.</summary>
    public static ShopifyScoreResult Evaluate(ShopifyContentDetail content)
        => Evaluate(content.Resource, content.Title, content.SeoTitle, content.SeoDescription,
            HasBody(content.Resource) ? Content.HtmlDescriptionService.ToPlainText(content.BodyHtml) : "");
}
