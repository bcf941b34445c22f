/*
 * Scores a Shopify collection's SEO out of 100 from four pass/fail checks: a non-blank title, a
 * displayed title of 30 to 60 characters, a meta description of 70 to 160 characters and a
 * description of at least 20 words. The detail overload converts the HTML description to plain
 * text and delegates to the string overload. That overload turns the pass count into a truncated
 * percentage and maps it to a bucket using the dashboard's thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiroRix.Application.Content;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Scoring SEO allégé pour les collections Shopify : uniquement les champs Shopify que l'on peut
/// modifier en natif (titre SEO + "URL et titre de la page" dans l'admin). Volontairement sans
/// balise H1 dans la description : ce champ est un Rich Text Editor qui imbrique le texte dans
/// <p>, pas un titre de page structuré.
/// </summary>
public static class ShopifyCollectionSeoScoringService
{
    /// <summary>
    /// All bounds are inclusive and are also interpolated into the check labels, so changing a
    /// value changes both the test and the displayed text.
    /// </summary>
    public const int SeoTitleMin = 30;
    public const int SeoTitleMax = 60;
    public const int SeoDescriptionMin = 70;
    public const int SeoDescriptionMax = 160;
    public const int DescriptionMinWords = 20;

    /// <summary>
    /// Splitting with no separator array cuts on any whitespace, and RemoveEmptyEntries drops the
    /// gaps, so "  deux   mots " counts 2; null or blank text counts 0.
    /// </summary>
    private static int WordCount(string text) =>
        string.IsNullOrWhiteSpace(text)
            ? 0
            : text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;

    public static ShopifyScoreResult Evaluate(
        string title,
        string? seoTitle,
        string? seoDescription,
        string? plainDescription)
    {
        // A blank SEO title falls back to the collection title, and the length is measured after
        // trimming, as the SEO_TITLE check uses it.
        var effectiveSeoTitle = string.IsNullOrWhiteSpace(seoTitle)
            ? title.Trim()
            : seoTitle.Trim();
        var seoTitleLength = effectiveSeoTitle.Length;
        // The comparison ignores case, so an SEO title that differs from the collection title only
        // in capitals is labelled identical.
        var seoTitleSourceLabel = string.IsNullOrWhiteSpace(seoTitle)
            ? "Titre de la collection utilisé automatiquement"
            : string.Equals(effectiveSeoTitle, title.Trim(), StringComparison.OrdinalIgnoreCase)
                ? "Identique au titre de la collection"
                : "Titre SEO personnalisé";
        // The meta description is measured untrimmed, so surrounding spaces count; null gives 0,
        // which fails the 70-character minimum.
        var seoDescriptionLength = seoDescription?.Length ?? 0;
        var words = WordCount(plainDescription ?? "");

        var checks = new List<ShopifyScoreCheck>
        {
            new(
                "TITLE",
                "Titre de la collection renseigné",
                !string.IsNullOrWhiteSpace(title),
                "Le titre de la collection sert de repli pour la balise <title> si aucun titre SEO n'est défini.",
                $"{title.Length} caractères"),
            new(
                "SEO_TITLE",
                $"Titre affiché dans les résultats entre {SeoTitleMin} et {SeoTitleMax} caractères",
                seoTitleLength >= SeoTitleMin && seoTitleLength <= SeoTitleMax,
                "Si le champ SEO est vide, Shopify reprend le titre de la collection et ajoute le nom de la boutique selon le thème. Un titre différent n'est utile que s'il décrit mieux la collection ou cible une expression pertinente ; le simple fait d'être différent n'améliore pas le référencement.",
                $"{seoTitleLength}/{SeoTitleMax} caractères · {seoTitleSourceLabel}"),
            new(
                "SEO_DESCRIPTION",
                $"Méta description entre {SeoDescriptionMin} et {SeoDescriptionMax} caractères",
                seoDescriptionLength >= SeoDescriptionMin && seoDescriptionLength <= SeoDescriptionMax,
                "Le texte affiché sous le lien dans les résultats de recherche ; au-delà de ~160 caractères il est coupé. Bornes recommandées, pas une règle Shopify officielle.",
                $"{seoDescriptionLength}/{SeoDescriptionMax} caractères (recommandé {SeoDescriptionMin}–{SeoDescriptionMax})"),
            new(
                "DESCRIPTION",
                $"Description d'au moins {DescriptionMinWords} mots",
                words >= DescriptionMinWords,
                "Une description courte donne peu de contexte aux moteurs de recherche sur le thème de la collection (bonne pratique générale, pas un minimum documenté par Shopify).",
                $"{words} mots (recommandé {DescriptionMinWords}+)"),
        };

        var passed = checks.Count(c => c.Passed);
        // Integer division truncates: 3 of 4 checks gives 75 and 1 of 4 gives 25; the list always
        // holds four checks, so the divisor is never zero.
        var score = passed * 100 / checks.Count;
        // A blank title yields Unscored whatever the score, even when the other checks pass.
        var bucket = string.IsNullOrWhiteSpace(title) ? ShopifyScoreBucket.Unscored :
            score >= ShopifyDashboardQueries.GoodScoreMinimum ? ShopifyScoreBucket.Good :
            score >= ShopifyDashboardQueries.MediumScoreMinimum ? ShopifyScoreBucket.Medium : ShopifyScoreBucket.Low;

        return new ShopifyScoreResult(score, bucket, checks);
    }

    public static ShopifyScoreResult Evaluate(ShopifyCollectionDetail collection) =>
        Evaluate(
            collection.Title,
            collection.SeoTitle,
            collection.SeoDescription,
            HtmlDescriptionService.ToPlainText(collection.DescriptionHtml));
}
