/*
 * Builds a French prompt from seven fixed text criteria plus the listing's title, tags and
 * description, sends it as a single user turn through the assistant service, and maps the reply
 * back to per-rule score results. The reply is cut down to its outermost braces, deserialized, and
 * matched against the criteria by id, with each matched score and confidence clamped. A blank key
 * or model, an exception from the call, a reply without braces, invalid JSON or a missing item
 * list all give an empty dictionary.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiroRix.Application.AI;
using MiroRix.Domain.Scoring;

namespace MiroRix.Application.Scoring;

/// <summary>
/// Évaluation sémantique texte via l'IA : titre, tags, description. AVIS indicatif
/// non confirmé uniquement.
/// Dégrade silencieusement (résultat vide) en cas d'absence de clé API, d'erreur réseau ou de
/// réponse non exploitable.
/// </summary>
public static class AiSemanticEvaluator
{
    /// <summary>
    /// Id is the rule_id the model must echo back and also the key in the result dictionary; Max is
    /// the upper clamp bound for earned points.
    /// </summary>
    private sealed record RuleSpec(string Id, string Label, decimal Max, string Question);

    /// <summary>
    /// The maximums add up to 35 points. This array's order sets both the order of criteria in the
    /// prompt and the order in which results are built.
    /// </summary>
    private static readonly RuleSpec[] TextRules =
    [
        new("TITLE_PRODUCT", "Identifie sans ambiguïté l'article", 7m, "le titre identifie-t-il sans ambiguïté l'article vendu ?"),
        new("TITLE_TRAITS", "Caractéristiques essentielles identifiables", 4m, "le titre mentionne-t-il les caractéristiques essentielles utiles (couleur, matière, type) si pertinent ?"),
        new("TITLE_LANGUAGE", "Français naturel / cohérence langue boutique", 4m, "le titre est-il en français naturel, sans incohérence ni exagération trompeuse ?"),
        new("TAG_RELEVANCE", "Pertinence par rapport au produit", 5m, "les tags sont-ils réellement pertinents pour ce produit précis (pas seulement une comparaison de mots) ?"),
        new("DESC_OPENING", "Première phrase identifie clairement le produit", 6m, "la première phrase de la description identifie-t-elle clairement le produit ?"),
        new("DESC_FACTS", "Informations utiles au client", 5m, "la description donne-t-elle des informations utiles à la décision d'achat ?"),
        new("DESC_SPECIFICS", "Dimensions, matériau, contenu, usage selon produit", 4m, "la description précise-t-elle dimensions/matériau/contenu/usage quand c'est pertinent pour ce type de produit ?"),
    ];

    public static async Task<Dictionary<string, ScoreRuleResult>> EvaluateAsync(
        IAiAssistantService assistant,
        string apiKey,
        string model,
        string title,
        string description,
        IReadOnlyList<string> tags,
        CancellationToken ct)
    {
        // Returns before any prompt is built or the assistant is called.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(model))
            return [];

        // Each rule renders as "- TITLE_PRODUCT (max 7 pts) : question". The 0.# format drops a
        // zero fraction, so 7m prints as 7 and 4.5m would print as 4.5.
        var criteriaList = string.Join("\n", TextRules.Select(r => $"- {r.Id} (max {r.Max:0.#} pts) : {r.Question}"));
        var prompt = new StringBuilder();
        prompt.Append("Évalue cette fiche produit Etsy selon exactement ces critères. Réponds UNIQUEMENT avec un JSON valide, sans aucun texte autour, au format : {\"items\":[{\"rule_id\":\"TITLE_PRODUCT\",\"earned\":0,\"confidence\":0,\"comment\":\"...\"}, ...]} — un objet par critère ci-dessous, dans l'ordre.\n");
        prompt.Append('\n');
        prompt.Append("Critères :\n");
        prompt.Append(criteriaList);
        prompt.Append("\n\n");
        prompt.Append($"Titre : {title}\n");
        // Empty tags and a blank description become explicit placeholders, so the model sees that
        // the field is absent rather than an empty line.
        prompt.Append($"Tags : {(tags.Count > 0 ? string.Join(", ", tags) : "(aucun)")}\n");
        prompt.Append($"Description : {(string.IsNullOrWhiteSpace(description) ? "(vide)" : description)}\n");
        prompt.Append('\n');
        prompt.Append("earned est un nombre entre 0 et le maximum du critère (les notes partielles sont acceptées). confidence est ton niveau de confiance entre 0 et 1. comment : une phrase en français, 140 caractères maximum, concrète, sans promesse de classement. N'invente aucune caractéristique non mentionnée dans le titre, les tags ou la description.");

        string reply;
        try
        {
            // Any exception thrown here, cancellation included, is swallowed and gives an empty
            // result.
            reply = await assistant.ReplyAsync(apiKey, model,
                [new AssistantTurn("user", prompt.ToString())], null, ct);
        }
        catch
        {
            return [];
        }

        var json = ExtractJson(reply);
        if (json is null) return [];

        AiResponse? parsed;
        try
        {
            // Web defaults bind the camelCase names items, earned, confidence and comment. They
            // also accept numbers sent as strings. rule_id binds only through the explicit
            // attribute.
            parsed = JsonSerializer.Deserialize<AiResponse>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            return [];
        }

        // Covers a null body and a response with no items property.
        if (parsed?.Items is null) return [];

        var result = new Dictionary<string, ScoreRuleResult>();
        foreach (var spec in TextRules)
        {
            // The first item whose id matches, ignoring case, wins. Later duplicates and unknown
            // ids are ignored, and a rule with no item is left out rather than scored zero.
            var item = parsed.Items.FirstOrDefault(i => string.Equals(i.RuleId, spec.Id, StringComparison.OrdinalIgnoreCase));
            if (item is null) continue;

            // For example, earned 9 on TITLE_PRODUCT becomes 7 and -1 becomes 0. A confidence of
            // 1.4 becomes 1 and is shown as a whole percentage by P0.
            var earned = Math.Clamp(item.Earned, 0m, spec.Max);
            var confidence = Math.Clamp(item.Confidence, 0m, 1m);
            var comment = string.IsNullOrWhiteSpace(item.Comment) ? "Avis IA sans commentaire détaillé." : item.Comment.Trim();
            result[spec.Id] = new ScoreRuleResult(
                spec.Id, spec.Label, spec.Max, earned, Applicable: true, Evaluable: true, Status: RuleStatus.AiReview,
                Advice: $"Avis IA (non confirmé, confiance {confidence:P0}) : {comment}",
                Evidence: $"{earned:0.#}/{spec.Max:0.#} (IA)", Confidence: confidence);
        }

        return result;
    }

    /// <summary>Extrait le premier objet JSON de la réponse (tolère une éventuelle enveloppe markdown ```json ... ```).</summary>
    private static string? ExtractJson(string reply)
    {
        // A fenced reply loses its first line (such as ```json) and everything from the last ```
        // onward.
        var trimmed = reply.Trim();
        if (trimmed.StartsWith("```"))
        {
            var firstNewline = trimmed.IndexOf('\n');
            if (firstNewline > 0) trimmed = trimmed[(firstNewline + 1)..];
            var closingFence = trimmed.LastIndexOf("```", StringComparison.Ordinal);
            if (closingFence >= 0) trimmed = trimmed[..closingFence];
        }

        trimmed = trimmed.Trim();
        // Taking the first opening brace through the last closing brace keeps nested objects whole
        // and drops any prose around them. It returns null when no such pair exists.
        var start = trimmed.IndexOf('{');
        var end = trimmed.LastIndexOf('}');
        return start >= 0 && end > start ? trimmed[start..(end + 1)] : null;
    }

    private sealed record AiResponse(List<AiItem> Items);
    private sealed record AiItem(
        [property: JsonPropertyName("rule_id")] string RuleId,
        decimal Earned,
        decimal Confidence,
        string Comment);
}
