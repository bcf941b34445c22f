using MiroRix.Application.Listings;
using MiroRix.Domain.Scoring;
using System.Text.RegularExpressions;

namespace MiroRix.Application.Scoring;

/// <summary>
/// Etsy 100-point SEO score calculator. Pure and dependency-free so the
/// decision matrix is directly unit-testable. Rules whose input data or
/// analyzer SEO Studio doesn't have yet are excluded from the computable
/// denominator, and every result carries the ruleset version.
/// </summary>
public static class EtsySeoScoringService
{
    /// <summary>
    /// Returned with every ScoreResult at the end of Evaluate, so a stored score can be matched to
    /// the rule set that produced it.
    /// </summary>
    public const string RulesetVersion = "seo-studio-etsy-v1";

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "de", "des", "les", "une", "pour", "avec", "dans", "sur", "par", "aux",
        "the", "and", "for", "with", "et", "en", "à", "au", "un", "du", "le", "la", "d", "l"
    };

    /// <summary>
    /// Unicode-aware tokenizer, so accented French words aren't broken apart
    /// the way an ASCII-only /[^a-z0-9]/ split would.
    /// </summary>
    private static string[] Words(string text) =>
        Regex.Matches(text, @"[\p{L}\p{N}]+(?:['’\-][\p{L}\p{N}]+)*", RegexOptions.None, TimeSpan.FromMilliseconds(200))
            .Select(m => m.Value.ToLowerInvariant())
            .ToArray();

    /// <summary>A rule excluded from the computation because its input data are
    /// missing / incomplete — max excluded from the computable denominator.
    /// Non-penalised.</summary>
    private static ScoreRuleResult NotEvaluated(string id, string label, decimal max, string reason) =>
        new(id, label, max, 0m, Applicable: true, Evaluable: false, Status: RuleStatus.NotEvaluated, Advice: reason);

    /// <summary>A rule whose real Etsy content/intelligence contract isn't
    /// modelled in SEO Studio's data yet (title identity, traits, language,
    /// relevance, category, attributes, description facts, etc.) — excluded
    /// from the computable denominator rather than guessed from surrounding
    /// text. Non-penalised, non-applicable, so the UI can show ground truth
    /// is unavailable.</summary>
    private static ScoreRuleResult NotYetSupported(string id, string label, decimal max, string reason) =>
        new(id, label, max, 0m, Applicable: false, Evaluable: false, Status: RuleStatus.NotApplicable, Advice: reason);

    public static ScoreResult Evaluate(string? title, string? description, IReadOnlyList<string>? tags, string? focusKeyword = null)
    {
        var rules = new List<ScoreRuleResult>();

        // A null title is treated as empty. The title counts as present only if something is left
        // after trimming.
        var titleTrimmed = (title ?? "").Trim();
        var titleWords = Words(titleTrimmed);
        var titlePresent = titleTrimmed.Length > 0;

        // Title 25 (7+5+5+4+4)
        // Title identity/traits/language (15 pts) require the product's
        // declared type + language reference data SEO Studio doesn't model.
        // Excluded from the computable denominator rather than guessed.
        rules.Add(NotYetSupported("TITLE_PRODUCT", "Identifie sans ambiguïté l'article", 7,
            "Nécessite une évaluation IA, pas encore disponible dans SEO Studio."));
        // Gets titlePresent because an empty title has 0 words, which would otherwise fall in the
        // 5-point bracket.
        rules.Add(TitleLength(titlePresent, titleWords.Length));
        // Title rules rely on Words lowercasing every token, so "Bois" and "bois" count as the
        // same word.
        rules.Add(TitleRepeat(titlePresent, titleWords));
        rules.Add(NotYetSupported("TITLE_TRAITS", "Caractéristiques essentielles identifiables", 4,
            "Nécessite une évaluation IA, pas encore disponible dans SEO Studio."));
        rules.Add(NotYetSupported("TITLE_LANGUAGE", "Français naturel / cohérence langue boutique", 4,
            "Nécessite une évaluation IA, pas encore disponible dans SEO Studio."));

        // Tags 30 (10+6+6+5+3)
        var rawTags = (tags ?? System.Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(TagNormalizer.Normalize).Where(t => t.Length > 0).ToList();
        // Case-insensitive dedupe keeps the first spelling seen. TagLanguage later counts rawTags
        // minus this list as duplicates, so both lists must come from the same rawTags.
        var distinctTags = rawTags.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Validity is checked after dedupe, so TAG_COUNT, TAG_PHRASES and TAG_DIVERSITY never
        // count a duplicate twice.
        var validTags = distinctTags.Where(IsValidTag).ToList();

        rules.Add(TagCount(validTags));
        rules.Add(TagPhrases(validTags));
        rules.Add(TagDiversity(validTags));
        // Tag relevance (5 pts) requires AI product-contract evaluation —
        // excluded rather than guessed from the description.
        rules.Add(NotYetSupported("TAG_RELEVANCE", "Pertinence par rapport au produit", 5,
            "Nécessite une évaluation IA du produit, pas encore disponible dans SEO Studio."));
        // Takes the raw list, duplicates included, because this rule is the one that penalises
        // duplicates, invalid tags and more than 13 entries.
        rules.Add(TagLanguage(rawTags, distinctTags));

        // Category 10 and Attributes 15 (10+5): the Etsy category and
        // structured attributes aren't fetched yet.
        rules.Add(NotYetSupported("CATEGORY_SPECIFIC", "Catégorie exacte et la plus spécifique possible", 10,
            "La catégorie Etsy (taxonomy_id) n'est pas encore récupérée par SEO Studio."));
        // ATTR_COVERAGE (10) and ATTR_CONSISTENCY (5) make up the 15 attribute points.
        rules.Add(NotYetSupported("ATTR_COVERAGE", "Attributs applicables renseignés", 10,
            "Les attributs structurés Etsy ne sont pas encore récupérés par SEO Studio."));
        rules.Add(NotYetSupported("ATTR_CONSISTENCY", "Cohérence entre attributs, titre et produit", 5,
            "Les attributs structurés Etsy ne sont pas encore récupérés par SEO Studio."));

        // Description 20 over 5 criteria (6+5+4+3+2)
        // Opening sentence identifies the product (6) and facts (5)/
        // specifics (4) require AI product-contract evaluation — excluded
        // from the computable denominator.
        var descPlain = Content.HtmlDescriptionService.ToPlainText(description);
        // Presence is decided on the plain text, so a description made only of markup counts as
        // empty.
        var descPresent = descPlain.Length > 0;

        rules.Add(NotYetSupported("DESC_OPENING", "Première phrase identifie clairement le produit", 6,
            "Nécessite une évaluation IA, pas encore disponible dans SEO Studio."));
        rules.Add(NotYetSupported("DESC_FACTS", "Informations utiles au client", 5,
            "Nécessite une évaluation IA, pas encore disponible dans SEO Studio."));
        rules.Add(NotYetSupported("DESC_SPECIFICS", "Dimensions, matériau, contenu, usage selon produit", 4,
            "Nécessite une évaluation IA, pas encore disponible dans SEO Studio."));
        // The keyword and readability rules receive the original description, not descPlain,
        // because list and line-break detection needs the markup.
        rules.Add(DescKeywords(descPresent, titleTrimmed, description, distinctTags, focusKeyword));
        rules.Add(DescReadability(descPresent, description, distinctTags));

        return new ScoreResult("Score SEO Etsy", rules, RulesetVersion);
    }

    private static bool IsValidTag(string tag)
    {
        // The length limit applies to the normalised tag, so it is checked after TagNormalizer has
        // run.
        if (tag.Length == 0 || tag.Length > TagNormalizer.MaxLength) return false;
        // Unicode-aware — a generic /[^a-z0-9[\]]/ would wrongly reject
        // accented letters like é.
        return Regex.IsMatch(tag, @"^[\p{L}\p{M}\p{N}](?:[\p{L}\p{M}\p{N} '’\-]*[\p{L}\p{M}\p{N}])?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    }

    // ----- Title specifics -----

    private static ScoreRuleResult TitleLength(bool present, int wordCount)
    {
        // Word-count bracketing (5/3/1/0), not a character cap. The
        // bracketing itself is a SEO Studio scoring policy, not Etsy's own
        // scoring threshold.
        var points = !present ? 0 : wordCount <= 15 ? 5 : wordCount <= 18 ? 3 : wordCount <= 24 ? 1 : 0;
        // Examples: 15 words gives 5, 16 gives 3, 24 gives 1, 25 gives 0. Pass only at 5, Warning
        // at 1–3, Blocking at 0, which includes an empty title.
        return new ScoreRuleResult("TITLE_LENGTH", "Titre clair et concis", 5m, points,
            Applicable: true,
            Evaluable: true,
            Status: points == 5 ? RuleStatus.Pass : points > 0 ? RuleStatus.Warning : RuleStatus.Blocking,
            Advice: "Barème SEO Studio (pas un seuil officiel Etsy) : 5 pts pour 1–15 mots, 3 pts pour 16–18, 1 pt pour 19–24, 0 au-delà. La recommandation Etsy du 27 avril 2026 est « moins de 15 mots » à titre indicatif, pas une règle de classement absolue.",
            Evidence: $"{wordCount} mot(s)");
    }

    /// <summary>Public so the title-editing UI can warn about repetition live,
    /// as the seller types, without a save, using the exact same rule and
    /// diagnostic the scoring engine uses.</summary>
    public static ScoreRuleResult DiagnoseTitleRepetition(string title) =>
        TitleRepeat(!string.IsNullOrWhiteSpace(title), Words(title));

    /// <summary>The repeated significant words themselves, for UI mise en lien
    /// (each clickable "edit this word" affordance jumps to its occurrence).</summary>
    public static IReadOnlyList<string> RepeatedTitleWords(string title)
    {
        var titleWords = Words(title);
        // Same filter as TitleRepeat. Keep the two in step, or the live UI will highlight words
        // the score ignores.
        var eligible = titleWords.Where(w => w.Length >= 3 && !StopWords.Contains(w));
        // GroupBy yields groups in order of first appearance, so words come back in title order.
        return eligible.GroupBy(w => w).Where(g => g.Count() > 1).Select(g => g.Key).ToArray();
    }

    private static ScoreRuleResult TitleRepeat(bool present, string[] titleWords)
    {
        // Repeated identical words (stop-words and words under 3 characters
        // excluded) indicate keyword stuffing and score 0.
        var eligible = titleWords.Where(w => w.Length >= 3 && !StopWords.Contains(w));
        var repeats = eligible.GroupBy(w => w).Where(g => g.Count() > 1).ToList();
        // An empty title is never clean. It scores 0 but stays a Warning rather than Blocking.
        var clean = present && repeats.Count == 0;
        // Example: "collier argent collier" gives "collier (2×)".
        var detail = repeats.Count > 0
            ? string.Join(", ", repeats.Select(g => $"{g.Key} ({g.Count()}×)"))
            : null;
        return new ScoreRuleResult("TITLE_REPEAT", "Absence de répétitions inutiles", 5m, clean ? 5m : 0m,
            Applicable: true,
            Evaluable: true,
            Status: clean ? RuleStatus.Pass : RuleStatus.Warning,
            Advice: repeats.Count > 0
                ? $"Mots répétés : {detail}. Gardez une seule occurrence de chaque mot significatif."
                : "Une seule occurrence par mot significatif (3 caractères ou plus). Les petits mots comme de, pour, avec sont ignorés.",
            Evidence: detail);
    }

    // ----- Tag specifics -----

    private static ScoreRuleResult TagCount(List<string> validTags)
    {
        // Etsy's listing-creation limit is 13 tags; points scale with the
        // number of valid tags used.
        var awarded = decimal.Round(10m * Math.Min(13, validTags.Count) / 13m, MidpointRounding.AwayFromZero);
        // Example: 7 valid tags gives 10 × 7 / 13 ≈ 5.38, which rounds to 5. Counts above 13 are
        // capped at 10. Zero tags is Blocking.
        return new ScoreRuleResult("TAG_COUNT", $"Utilisation des 13 emplacements ({validTags.Count}/13)", 10m, awarded,
            Applicable: true,
            Evaluable: true,
            Status: validTags.Count >= 13 ? RuleStatus.Pass : validTags.Count > 0 ? RuleStatus.Warning : RuleStatus.Blocking,
            Advice: "Etsy accepte jusqu'à 13 tags : complétez avec des expressions pertinentes et distinctes.",
            Evidence: $"{validTags.Count} tag(s) valide(s)");
    }

    private static ScoreRuleResult TagPhrases(List<string> validTags)
    {
        if (validTags.Count == 0)
        {
            // Returning early also avoids a division by zero in the ratio below.
            return new ScoreRuleResult("TAG_PHRASES", "Expressions multi-mots utiles", 6m, 0, Applicable: true, Evaluable: false, Status: RuleStatus.NotEvaluated, Advice: "Aucun tag à évaluer.");
        }
        // Counted with Words, so a hyphenated tag such as "porte-clés" is one word and not a
        // phrase.
        var multiWord = validTags.Count(t => Words(t).Length >= 2);
        // Example: 4 multi-word tags out of 13 gives 6 × 4 / 13 ≈ 1.85, which rounds to 2.
        var awarded = decimal.Round(6m * multiWord / validTags.Count, MidpointRounding.AwayFromZero);
        return new ScoreRuleResult("TAG_PHRASES", $"Expressions multi-mots ({multiWord}/{validTags.Count})", 6m, awarded,
            Applicable: true,
            Evaluable: true,
            Status: multiWord == validTags.Count ? RuleStatus.Pass : RuleStatus.Warning,
            Advice: "Les expressions de plusieurs mots décrivent souvent mieux un produit qu'un mot isolé, quand elles restent pertinentes — ne forcez pas une phrase artificielle.");
    }

    private static ScoreRuleResult TagDiversity(List<string> validTags)
    {
        if (validTags.Count < 2)
        {
            // A single tag cannot overlap anything, so it gets the full 6. Zero tags is
            // NotEvaluated with 0.
            return new ScoreRuleResult("TAG_DIVERSITY", "Diversité sémantique", 6m, validTags.Count == 1 ? 6m : 0m,
                Applicable: true,
                Evaluable: validTags.Count == 1,
                Status: validTags.Count == 1 ? RuleStatus.Pass : RuleStatus.NotEvaluated,
                Advice: "Pas assez de tags pour évaluer la diversité.");
        }
        var wordSets = validTags.Select(t => Words(t).ToHashSet(StringComparer.OrdinalIgnoreCase)).ToList();
        var similarPairs = 0;
        for (var i = 0; i < wordSets.Count; i++)
        {
            for (var j = i + 1; j < wordSets.Count; j++)
            {
                var intersection = wordSets[i].Intersect(wordSets[j], StringComparer.OrdinalIgnoreCase).Count();
                var union = wordSets[i].Union(wordSets[j], StringComparer.OrdinalIgnoreCase).Count();
                // Jaccard similarity of at least 0.8. "collier perles" and "perles collier" give
                // 1.0 (similar). "bague or" and "bague or rose" give 2/3 (not similar). The union
                // check guards tags that produce no tokens.
                if (union > 0 && (double)intersection / union >= 0.8) similarPairs++;
            }
        }
        // The number of pairs can reach n(n−1)/2, which is more than the tag count, so the ratio
        // is capped at 1. Example: 3 similar pairs across 13 tags gives 6 × (1 − 3/13) ≈ 4.62,
        // which rounds to 5.
        var penaltyRatio = Math.Min(1.0, (double)similarPairs / validTags.Count);
        var awarded = decimal.Round(6m * (1m - (decimal)penaltyRatio), MidpointRounding.AwayFromZero);
        return new ScoreRuleResult("TAG_DIVERSITY", "Diversité sémantique des tags", 6m, awarded,
            Applicable: true,
            Evaluable: true,
            Status: similarPairs == 0 ? RuleStatus.Pass : RuleStatus.Warning,
            Advice: similarPairs > 0
                ? $"{similarPairs} paire(s) de tags quasi identiques détectée(s) (≥ 80 % de mots communs). Variez les intentions/attributs plutôt que de dupliquer une variante proche."
                : "Bonne diversité détectée entre vos tags (peu de recoupement de mots).");
    }

    private static ScoreRuleResult TagLanguage(List<string> rawTags, List<string> distinctTags)
    {
        if (rawTags.Count == 0)
        {
            return new ScoreRuleResult("TAG_LANGUAGE", "Langue, redondances et syntaxe", 3m, 0,
                Applicable: true,
                Evaluable: false,
                Status: RuleStatus.NotEvaluated,
                Advice: "Aucun tag à évaluer.");
        }

        // Checked over rawTags, so an invalid tag entered twice counts twice.
        var invalidTags = rawTags.Where(t => !IsValidTag(t)).ToList();
        var duplicateCount = rawTags.Count - distinctTags.Count;
        // All or nothing: any invalid tag, any duplicate, or more than 13 raw entries drops the
        // rule to 0.
        var ok = invalidTags.Count == 0 && duplicateCount == 0 && rawTags.Count <= 13;

        return new ScoreRuleResult("TAG_LANGUAGE", "Langue, redondances et syntaxe", 3m, ok ? 3m : 0m,
            Applicable: true,
            Evaluable: true,
            Status: ok ? RuleStatus.Pass : RuleStatus.Blocking,
            Advice: ok
                ? "Tags conformes : longueur, caractères et absence de doublons."
                : $"Problèmes détectés : {(invalidTags.Count > 0 ? $"{invalidTags.Count} tag(s) invalide(s) (longueur/caractères)" : "")}{(invalidTags.Count > 0 && duplicateCount > 0 ? ", " : "")}{(duplicateCount > 0 ? $"{duplicateCount} doublon(s)" : "")}{(rawTags.Count > 13 ? ", plus de 13 tags" : "")}.");
    }

    // ----- Description specifics -----

    private static ScoreRuleResult DescKeywords(bool present, string title, string? description, List<string> distinctTags, string? focusKeyword)
    {
        if (!present)
        {
            // Unlike NotEvaluated, an empty description stays in the denominator and scores 0.
            return new ScoreRuleResult("DESC_KEYWORDS", "Expressions pertinentes naturelles", 3m, 0, Applicable: true, Evaluable: true, Status: RuleStatus.Blocking, Advice: "Description vide : aucune expression ne peut être intégrée naturellement.");
        }

        var rawLists = Application.SEO.ListingQualityAnalysis.RawKeywordLists(description, distinctTags);
        // A raw keyword or hashtag block overrides any phrases found, scoring 0. Evidence
        // truncates each block to 180 characters plus an ellipsis.
        if (rawLists.Count > 0)
        {
            return new ScoreRuleResult("DESC_KEYWORDS", "Expressions pertinentes naturelles", 3m, 0,
                Applicable: true,
                Evaluable: true,
                Status: RuleStatus.Blocking,
                Advice: "Suite de mots-clés ou hashtags bruts détectée : reformulez-les en phrases naturelles plutôt qu'en liste.",
                Evidence: string.Join(" ; ", rawLists.Select(t => t.Length > 180 ? t[..180] + "…" : t)));
        }

        // Delegates to ListingQualityAnalysis.Introduction rather than
        // re-deriving its own count — one source of truth for what the user
        // sees per-card and what the score is computed from.
        var intro = Application.SEO.ListingQualityAnalysis.Introduction(title, description, distinctTags, focusKeyword);
        // Points are capped at 3, while the label shows the full count. Example: 4 phrases found
        // gives 3 points and "(4)".
        var found = Math.Min(3, intro.Found.Count);
        return new ScoreRuleResult("DESC_KEYWORDS", $"Expressions intégrées naturellement ({intro.Found.Count})", 3m, found,
            Applicable: true,
            Evaluable: true,
            Status: found >= 3 ? RuleStatus.Pass : found > 0 ? RuleStatus.Warning : RuleStatus.Blocking,
            Advice: "Intégrez 3 à 4 expressions communes au titre et aux tags dans les 150 premiers caractères visibles, sans bourrage.",
            Evidence: intro.Found.Count == 0 ? "aucune" : string.Join(", ", intro.Found));
    }

    private static ScoreRuleResult DescReadability(bool present, string? description, List<string> distinctTags)
    {
        if (!present)
        {
            return new ScoreRuleResult("DESC_READABILITY", "Structure et lisibilité", 2m, 0, Applicable: true, Evaluable: true, Status: RuleStatus.Blocking, Advice: "Description vide : aucune structure à évaluer.");
        }
        // A raw-keyword/hashtag block isn't a real bullet list, even though it
        // may use <br>/•-line breaks — see RawKeywordLists.
        var hasRawKeywordBlock = Application.SEO.ListingQualityAnalysis.RawKeywordLists(description, distinctTags).Count > 0;
        // The raw-block check runs first, so HasBulletList is consulted only when no keyword block
        // was found.
        var hasList = !hasRawKeywordBlock && Application.SEO.ListingQualityAnalysis.HasBulletList(description);
        return new ScoreRuleResult("DESC_READABILITY", "Structure et lisibilité", 2m, hasList ? 2m : 0m,
            Applicable: true,
            Evaluable: true,
            Status: hasList ? RuleStatus.Pass : RuleStatus.Warning,
            Advice: hasList
                ? "Liste à puces ou numérotée détectée pour présenter les caractéristiques."
                : "Utilisez les outils de liste de l'éditeur (puces ou numéros) pour présenter caractéristiques, dimensions et matières. Une liste de mots-clés bruts ne compte pas.");
    }
}
