/*
 * Scores a Shopify product's SEO out of 100 using six pass/fail checks: title, title shown in
 * results, meta description, description word count, images and ALT text. Evaluate first merges
 * the text fields, taking each draft field unless it is null. It then builds each check with its
 * label, help text and measured value. The score is the share of passed checks, truncated to an
 * integer. The bucket comes from ShopifyDashboardQueries.BucketFor unless the title is empty.
 */
using MiroRix.Application.Content;

namespace MiroRix.Application.Shopify;

/// <summary>Résultat d'un score SEO Shopify : note sur 100, catégorie et contrôles détaillés.</summary>
public record ShopifyScoreResult(int Score, ShopifyScoreBucket Bucket, IReadOnlyList<ShopifyScoreCheck> Checks);

/// <summary>Un contrôle du score SEO : code, libellé, résultat, aide et valeur mesurée.</summary>
public record ShopifyScoreCheck(string Code, string Label, bool Passed, string Help, string Detail);

/// <summary>
/// Score SEO d'un produit Shopify sur les champs modifiables en natif (titre, titre SEO, méta description,
/// description, images et leur texte ALT). Le brouillon local, s'il existe, remplace les champs texte du produit.
/// </summary>
public static class ShopifySeoScoringService
{
    /// <summary>
    /// Bounds are inclusive, so titles of 30 or 60 characters pass and 29 or 61 fail; lengths are
    /// counted after Trim.
    /// </summary>
    public const int SeoTitleMin = 30;
    public const int SeoTitleMax = 60;
    /// <summary>
    /// The meta description follows the same inclusive rule: 70 to 160 characters pass.
    /// </summary>
    public const int SeoDescriptionMin = 70;
    public const int SeoDescriptionMax = 160;
    public const int DescriptionMinWords = 20;

    public static ShopifyScoreResult Evaluate(ShopifyProduct product, ShopifyDraft? draft)
    {
        // A draft field replaces the product's only when it is not null, so an empty draft title
        // hides a non-empty product title.
        var title = (draft?.Title ?? product.Title ?? "").Trim();
        var seoTitle = (draft?.SeoTitle ?? product.SeoTitle ?? "").Trim();
        var seoDescription = (draft?.SeoDescription ?? product.SeoDescription ?? "").Trim();
        // A null separator splits on any whitespace, and RemoveEmptyEntries stops runs of spaces
        // or line breaks from counting as words.
        var words = HtmlDescriptionService.ToPlainText(draft?.DescriptionHtml ?? product.DescriptionHtml)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        // This is the text shown in results: the SEO title when set, otherwise the product title.
        var shownTitle = seoTitle.Length > 0 ? seoTitle : title;
        // Only media whose Kind is exactly IMAGE count, so other media affect neither the IMAGE
        // nor the ALT check.
        var images = product.Media.Where(m => m.Kind == "IMAGE").ToArray();
        var withAlt = images.Count(m => !string.IsNullOrWhiteSpace(m.Alt));

        // With no image, the ALT check compares 0 with 0 and passes while IMAGE fails.
        var checks = new List<ShopifyScoreCheck>
        {
            new("TITLE", "Titre du produit renseigné", title.Length > 0,
                "Le titre du produit sert de repli pour la balise <title> si aucun titre SEO n'est défini.", $"{title.Length} caractères"),
            new("SEO_TITLE", $"Titre affiché dans les résultats entre {SeoTitleMin} et {SeoTitleMax} caractères",
                shownTitle.Length is >= SeoTitleMin and <= SeoTitleMax,
                "Si le champ SEO est vide, Shopify reprend le titre du produit et ajoute le nom de la boutique selon le thème.",
                $"{shownTitle.Length}/{SeoTitleMax} caractères · " + (seoTitle.Length > 0 ? "Titre SEO personnalisé" : "Titre du produit utilisé automatiquement")),
            new("SEO_DESCRIPTION", $"Méta description entre {SeoDescriptionMin} et {SeoDescriptionMax} caractères",
                seoDescription.Length is >= SeoDescriptionMin and <= SeoDescriptionMax,
                "Le texte affiché sous le lien dans les résultats de recherche ; au-delà de ~160 caractères il est coupé.",
                $"{seoDescription.Length}/{SeoDescriptionMax} caractères (recommandé {SeoDescriptionMin}–{SeoDescriptionMax})"),
            new("DESCRIPTION", $"Description d'au moins {DescriptionMinWords} mots", words >= DescriptionMinWords,
                "Une description courte donne peu de contexte aux moteurs de recherche sur le produit.", $"{words} mots (recommandé {DescriptionMinWords}+)"),
            new("IMAGE", "Au moins une image", images.Length > 0,
                "Les images du produit apparaissent dans la recherche d'images et les aperçus de partage.", $"{images.Length} image(s)"),
            new("ALT", "Texte ALT sur chaque image", withAlt == images.Length,
                "Le texte ALT décrit l'image aux moteurs de recherche et aux lecteurs d'écran.", $"{withAlt}/{images.Length} images avec ALT"),
        };

        // Integer division truncates: 5 of 6 checks gives 500 / 6 = 83, and 4 of 6 gives 66.
        var score = checks.Count(c => c.Passed) * 100 / checks.Count;
        // An empty title forces Unscored whatever the score, since other checks can still pass
        // without it.
        var bucket = title.Length == 0 ? ShopifyScoreBucket.Unscored : ShopifyDashboardQueries.BucketFor(score);
        return new ShopifyScoreResult(score, bucket, checks);
    }
}
