/*
 * Aggregates per-rule results into a 0–100 score, a coverage percentage and a tier label, counting
 * only applicable rules, and for the score only those also evaluable.
 */
namespace MiroRix.Domain.Scoring;

public sealed record ScoreResult(string Label, List<ScoreRuleResult> Rules, string RulesetVersion)
{
    public decimal ApplicableWeight => Rules.Where(r => r.Applicable).Sum(r => r.MaxPoints);
    public decimal EvaluableWeight => Rules.Where(r => r.Applicable && r.Evaluable).Sum(r => r.MaxPoints);
    public decimal EarnedWeight => Rules.Where(r => r.Applicable && r.Evaluable).Sum(r => r.EarnedPoints);
    /// <summary>
    /// Example: 30 earned of 40 evaluable points gives 75; with no evaluable weight the score is
    /// null instead of dividing by zero.
    /// </summary>
    public int? Score => EvaluableWeight == 0 ? null : (int)Math.Round(100 * EarnedWeight / EvaluableWeight, MidpointRounding.AwayFromZero);
    public int? Coverage => ApplicableWeight == 0 ? null : (int)Math.Round(100 * EvaluableWeight / ApplicableWeight, MidpointRounding.AwayFromZero);
    public string ScoreDisplay => Score is { } s ? $"{s}/100" : "N/A";
    public string CoverageDisplay => Coverage is { } c ? $"{c} %" : "N/A";
    public bool IsPartialAudit => Coverage is { } c && c < 80;
    public bool HasInsufficientCoverage => Coverage is not { } c || c < 60;
    /// <summary>
    /// Coverage under 60, or a missing score, yields unknown, so a high score from a small share of
    /// rules is not tiered.
    /// </summary>
    public string Tier => HasInsufficientCoverage || Score is null
        ? "unknown"
        : Score >= 80 ? "good" : Score >= 60 ? "warning" : "bad";
}

public sealed record ScoreRuleResult(
    string RuleId,
    string Label,
    decimal MaxPoints,
    decimal EarnedPoints,
    bool Applicable,
    bool Evaluable,
    RuleStatus Status,
    string Advice,
    string? Evidence = null,
    decimal Confidence = 1m);
