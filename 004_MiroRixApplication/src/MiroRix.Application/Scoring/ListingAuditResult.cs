using MiroRix.Domain.Scoring;

namespace MiroRix.Application.Scoring;

/// <summary>
/// Résultat d'un audit de fiche : score SEO et score qualité (médias), distincts.
/// </summary>
public sealed record ListingAuditResult(ScoreResult Seo, ScoreResult Quality);
