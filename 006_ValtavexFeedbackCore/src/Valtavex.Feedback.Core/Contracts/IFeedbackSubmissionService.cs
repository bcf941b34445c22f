/*
 * Sends a draft and returns its receipt, cancellable through a token.
 */
namespace Valtavex.Feedback.Core.Contracts;

using Valtavex.Feedback.Core.Models;

public interface IFeedbackSubmissionService
{
    Task<FeedbackReceipt> SubmitAsync(FeedbackDraft draft, CancellationToken ct = default);
}
