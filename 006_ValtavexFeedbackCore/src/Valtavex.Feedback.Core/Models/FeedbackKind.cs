/*
 * Report categories; Bug is zero, so it is the default value.
 */
namespace Valtavex.Feedback.Core.Models;

public enum FeedbackKind
{
    Bug,
    Idea,
    Experience
}
