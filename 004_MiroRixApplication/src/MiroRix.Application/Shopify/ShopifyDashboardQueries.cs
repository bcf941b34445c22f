using MiroRix.Application.Content;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Requêtes et filtres utilisés par le tableau de bord principal des produits Shopify
/// pour faciliter l'identification et la correction manuelle ou assistée des erreurs SEO.
/// </summary>
public static class ShopifyDashboardQueries
{
    /// <summary>Seuil minimal du score SEO (inclus) pour la catégorie "Conforme".</summary>
    public const int GoodScoreMinimum = 80;

    /// <summary>Seuil minimal du score SEO (inclus) pour la catégorie "Moyen". Strictement en dessous : "Faible".</summary>
    public const int MediumScoreMinimum = 50;

    /// <summary>
    /// Détermine la catégorie de qualité SEO qui correspond au score transmis.
    /// </summary>
    /// <param name="score">Le score SEO global du produit (entre 0 et 100).</param>
    /// <returns>Catégorie de score correspondante (Good, Medium ou Low).</returns>
    public static ShopifyScoreBucket BucketFor(int score)
    {
        // BucketFor never returns Unscored; only the scoring services decide that.
        if (score >= GoodScoreMinimum)
        {
            return ShopifyScoreBucket.Good;
        }
        return score >= MediumScoreMinimum ? ShopifyScoreBucket.Medium : ShopifyScoreBucket.Low;
    }

    /// <summary>
    /// Vérifie si le produit est éligible à l'affichage dans le tableau de bord.
    /// Les produits archivés ou uniquement présents localement sont considérés comme non éligibles.
    /// </summary>
    public static bool Eligible(ShopifyProduct product) => product.Status is not ("ARCHIVED" or "LOCAL_ONLY");

    /// <summary>
    /// Évalue si le produit correspond à la condition de la requête du tableau de bord (ex: DASH_ACTIVE, DASH_SEO_TITLE, etc.).
    /// </summary>
    public static bool Matches(ShopifyProduct product, string id, IReadOnlyList<ShopifyProduct> catalog,
        ShopifyDraft? draft = null, IReadOnlySet<string>? duplicates = null)
    {
        // Drafts are tested before eligibility, so archived or local-only products that have a
        // draft still match this filter.
        if (id == "DASH_DRAFTS")
        {
            return draft is not null;
        }
        if (!Eligible(product))
        {
            return false;
        }

        // The score is computed only for score-based filters. That keeps it null for the others,
        // where the null-forgiving accesses below are never reached.
        ShopifyScoreResult? score = id is "DASH_OPTIMIZE" or "DASH_GOOD" or "DASH_MEDIUM" or "DASH_LOW" or "DASH_SCORED"
            ? ShopifySeoScoringService.Evaluate(product, draft)
            : null;
        // Products judged Unscored are excluded from every score-based filter.
        if (score?.Bucket == ShopifyScoreBucket.Unscored)
        {
            return false;
        }

        return id switch
        {
            "DASH_ACTIVE" => product.Status == "ACTIVE",
            "DASH_NO_IMAGE" => product.Status == "ACTIVE" && !product.Media.Any(m => m.Kind == "IMAGE"),
            "DASH_SEO_TITLE" => string.IsNullOrWhiteSpace(product.SeoTitle),
            "DASH_SEO_DESCRIPTION" => string.IsNullOrWhiteSpace(product.SeoDescription),
            "DASH_ALT" => product.Media.Any(m => m.Kind == "IMAGE" && string.IsNullOrWhiteSpace(m.Alt)),
            "DASH_DESCRIPTION" => string.IsNullOrWhiteSpace(HtmlDescriptionService.ToPlainText(product.DescriptionHtml)),
            "DASH_DUP_TITLE" => duplicates is null ? Duplicate(product.SeoTitle, catalog.Select(p => p.SeoTitle)) : duplicates.Contains(product.SeoTitle?.Trim() ?? ""),
            "DASH_DUP_DESCRIPTION" => duplicates is null ? Duplicate(product.SeoDescription, catalog.Select(p => p.SeoDescription)) : duplicates.Contains(product.SeoDescription?.Trim() ?? ""),
            "DASH_NO_COLLECTION" => product.Collections.Count == 0,
            "DASH_NO_LINK" => HtmlDescriptionService.ToPlainText(product.DescriptionHtml) is not "" && !product.DescriptionHtml.Contains("<a ", StringComparison.OrdinalIgnoreCase),
            "DASH_OPTIMIZE" => product.Status == "ACTIVE" && score!.Score < GoodScoreMinimum,
            "DASH_GOOD" => score!.Score >= GoodScoreMinimum,
            "DASH_MEDIUM" => score!.Score >= MediumScoreMinimum && score.Score < GoodScoreMinimum,
            "DASH_LOW" => score!.Score < MediumScoreMinimum,
            "DASH_SCORED" => true,
            _ => false
        };
    }

    /// <summary>
    /// Retourne l'ensemble des valeurs en doublon au sein du catalogue (insensible à la casse et ignorant les espaces).
    /// Exploité pour les filtres de duplication de balises title et descriptions.
    /// </summary>
    public static IReadOnlySet<string> DuplicateValues(IEnumerable<string?> values) => values.Where(v => !string.IsNullOrWhiteSpace(v))
        .Select(v => v!.Trim()).GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
        .Where(g => g.Skip(1).Any()).Select(g => g.Key)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The catalog includes the product itself, so a count above 1 means at least one other product
    /// shares the value. A blank value is never a duplicate.
    /// </summary>
    private static bool Duplicate(string? value, IEnumerable<string?> values)
        => !string.IsNullOrWhiteSpace(value) && values.Count(v => string.Equals(v?.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase)) > 1;

    /// <summary>Score affichable dans une colonne ou une liste, même pour un produit non éligible.</summary>
    public static int Score(ShopifyProduct product, ShopifyDraft? draft)
        => ShopifySeoScoringService.Evaluate(product, draft).Score;
}
