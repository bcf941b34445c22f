using MiroRix.Domain.Entities;
using System.Collections.Generic;
using System.Linq;

namespace MiroRix.Application.SEO;

/// <summary>
/// Résultat de l’évaluation SEO d’un brouillon d’annonce
/// </summary>
public record SeoScoreResult(
    int Score,
    List<SeoSuggestionResult> Suggestions,
    List<SeoChecklistItemResult> Checklist)
{
    /// <summary>
    /// Points obtenus pour les critères évaluables
    /// </summary>
    public int EarnedPoints { get; init; }

    /// <summary>
    /// Points disponibles pour les critères évaluables
    /// </summary>
    public int AvailablePoints { get; init; }

    /// <summary>
    /// Indicateurs réalistes affichés dans l’application
    /// </summary>
    public List<QualityIndicator> Indicators { get; init; } = [];

    /// <summary>
    /// Résumé de la checklist
    /// </summary>
    public string ChecklistSummary =>
        $"Checklist SEO ({Checklist.Count(c => c.IsEvaluated && c.Passed)}/{Checklist.Count(c => c.IsEvaluated)}) · {Checklist.Count(c => !c.IsEvaluated)} à vérifier";

    /// <summary>
    /// Explication du score calculé en pourcentage
    /// </summary>
    public string Explanation => $"{EarnedPoints}/{AvailablePoints} points vérifiables, ramenés sur 100. Barème SEO Studio : titre 30, tags 35, description 25, objectif photos 10, résolution photos 5, textes alternatifs 5, présence vidéo 5 et résolution vidéo 5. Les critères sans données sont exclus, sans pénalité. Les seuils de lisibilité et les pondérations sont internes à SEO Studio.";
}
