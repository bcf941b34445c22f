/*
 * Outcome of one scoring rule, from Pass through Blocking, plus states for rules not evaluated.
 */
namespace MiroRix.Domain.Scoring;

public enum RuleStatus
{
    Pass,
    Improve,
    Warning,
    Blocking,
    NotApplicable,
    NotEvaluated,
    AiReview
}
