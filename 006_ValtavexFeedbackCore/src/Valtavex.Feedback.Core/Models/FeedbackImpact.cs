/*
 * Reported severity; Unspecified, the zero value, is what an unset field holds.
 */
namespace Valtavex.Feedback.Core.Models;

public enum FeedbackImpact
{
    Unspecified = 0,
    Minor,
    Annoying,
    Blocking
}
