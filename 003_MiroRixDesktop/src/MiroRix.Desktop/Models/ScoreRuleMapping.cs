/*
 * Maps scoring-engine rule results onto the checklist, suggestion and indicator view models.
 * Results that are not evaluable get a text instead of points, chosen by Applicable, in both
 * checklist labels and indicators.
 */
using System.Collections.Generic;
using System.Linq;
using MiroRix.Application.SEO;
using MiroRix.Domain.Scoring;

namespace MiroRix.Desktop.Models;

/// <summary>Moteur de règles ⇄ affichage existant (anneau, checklist, suggestions, indicateurs).</summary>
public static class ScoreRuleMapping
{
    /// <summary>
    /// Evaluable results show points with at most one decimal: 2.5 of 5 gives "2.5/5 pts".
    /// </summary>
    private static string StatusSuffix(ScoreRuleResult r) =>
        !r.Evaluable
            ? (r.Applicable ? "à vérifier après connexion" : "bientôt disponible")
            : $"{r.EarnedPoints:0.#}/{r.MaxPoints:0.#} pts";

    /// <summary>
    /// Passed is true only for Pass; an unevaluable result sets IsEvaluated false so it reads as
    /// unknown, not failed.
    /// </summary>
    public static SeoChecklistItemVm ToChecklistItem(ScoreRuleResult r) => new()
    {
        Label        = r.Label + " (" + StatusSuffix(r) + ")",
        Passed       = r.Status == RuleStatus.Pass,
        IsEvaluated  = r.Evaluable,
        Help         = r.Advice
    };

    /// <summary>Suggestions issues des règles (TOUTES évaluables) — même source que le score :
    /// plus de conseils exploitables sans rapport avec le score, ni l'inverse.</summary>
    public static IEnumerable<SeoSuggestionVm> ToSuggestions(IEnumerable<ScoreRuleResult> rules) =>
        rules.Where(r => r.Applicable && r.Evaluable
                         && (r.Status == RuleStatus.Blocking
                             || r.Status == RuleStatus.Warning))
             .Select(r => new SeoSuggestionVm
             {
                 Category = r.RuleId,
                 Title    = r.Label,
                 Message  = r.Advice,
                 Severity = r.Status == RuleStatus.Blocking ? "error" : "warning"
             });

    /// <summary>
    /// Evidence, when present, replaces the score or pending text entirely.
    /// </summary>
    public static QualityIndicator ToIndicator(ScoreRuleResult r) => new(
        r.Label,
        r.Evidence ?? (r.Evaluable ? $"{r.EarnedPoints:0.#}/{r.MaxPoints:0.#}" : (r.Applicable ? "À vérifier après connexion Etsy" : "Bientôt disponible")),
        r.Advice);
}
