/*
 * Builds five clarity checks for a listing from its title, HTML description, materials field,
 * focus keyword and media audit. Each check carries a label, help text and a three-state result:
 * true or false when the input decides it, and null when something it needs is missing, such as
 * the focus keyword or the retrieved alt texts. The description is reduced to plain text first,
 * and phrase matching reuses ListingQualityAnalysis.
 */
using System.Text.RegularExpressions;
using MiroRix.Application.Content;

namespace MiroRix.Application.SEO;

/// <summary>Un fait produit recherché dans la fiche : détecté, absent, ou indéterminable localement (null).</summary>
public record ListingClarityCheck(string Label, string Help, bool? Detected);

/// <summary>
/// Clarté produit : repère localement si la fiche nomme l'article et donne ses
/// faits d'achat (matières, dimensions), sans juger leur exactitude. Ce qui ne
/// peut pas être vérifié sans données reste « à vérifier » (Detected = null).
/// </summary>
public static class ListingClarityAnalysis
{
    /// <summary>
    /// Matches a number followed by a unit, optionally chained with x (for example 20x30cm or 250
    /// ml), or a size word. The lookahead stops a unit from matching the start of a longer word, so
    /// "5 min" is not read as metres. The 200 ms timeout bounds how long a match can run.
    /// </summary>
    private static readonly Regex Dimensions = new(
        @"\d+(?:[.,]\d+)?\s*(?:x\s*\d+(?:[.,]\d+)?\s*)*(?:mm|cm|m|km|ml|cl|l|g|kg|po|pouces?|in|inch(?:es)?|""|oz)(?![\p{L}\p{N}])|\b(?:taille|dimensions?|diamètre|hauteur|largeur|longueur|contenance)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Needs a materials word, or "en" followed by a listed material such as "en lin"; a bare
    /// material name on its own does not match.
    /// </summary>
    private static readonly Regex MaterialWords = new(
        @"\b(?:matières?|matériaux|matériau|composition|en (?:coton|lin|laine|soie|cuir|bois|métal|acier|argent|or|laiton|cuivre|verre|céramique|porcelaine|grès|résine|papier|carton|velours|polyester|bambou|liège))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    public static List<ListingClarityCheck> Evaluate(string? title, string? description, string? materials, string? focusKeyword, ListingMediaAudit? media)
    {
        var text = HtmlDescriptionService.ToPlainText(description);
        // A blank keyword becomes null, which turns the keyword-dependent checks into "to verify"
        // results.
        var focus = string.IsNullOrWhiteSpace(focusKeyword) ? null : focusKeyword.Trim();
        // Null when there is no audit or no photo list. Alt texts that were not retrieved (null)
        // are dropped, while empty strings are kept.
        var altTexts = media?.Photos?.Where(p => p.AltText is not null).Select(p => p.AltText!).ToList();

        // An empty description fails the introduction check before the keyword is even looked at.
        // The alt-text check stays null unless both alt texts and a keyword exist.
        return
        [
            new("Article nommé dans le titre",
                focus is null
                    ? "Choisissez un mot-clé principal : le nom courant de l’article, que le titre doit contenir."
                    : $"Le titre doit contenir « {focus} », le nom courant de l’article, de préférence au début.",
                focus is null ? null : ListingQualityAnalysis.PhraseIndex(title ?? "", focus) >= 0),
            new("Article nommé dès l’introduction",
                focus is null
                    ? "Choisissez un mot-clé principal pour vérifier que la première phrase nomme l’article."
                    : $"La première phrase de la description doit dire clairement ce qu’est l’article (« {focus} »).",
                text.Length == 0 ? false : focus is null ? null : ListingQualityAnalysis.Introduction(title ?? "", description ?? "", [], focus).FocusPresent),
            new("Matières indiquées",
                "Indiquez la matière principale dans le champ Matériaux ou la description, si elle est connue. Ne l’inventez pas.",
                !string.IsNullOrWhiteSpace(materials) || MaterialWords.IsMatch(text)),
            new("Dimensions, taille ou contenance",
                "Précisez les dimensions, la taille ou la contenance utiles à l’achat (ex. 20 × 30 cm, 250 ml).",
                Dimensions.IsMatch(text)),
            new("Article décrit dans les textes alternatifs",
                altTexts is null || altTexts.Count == 0
                    ? "Textes alternatifs non récupérés : à vérifier après connexion."
                    : "Au moins un texte alternatif doit décrire l’article photographié, avec son nom courant.",
                altTexts is null || altTexts.Count == 0 || focus is null ? null : altTexts.Any(a => ListingQualityAnalysis.PhraseIndex(a, focus) >= 0)),
        ];
    }
}
