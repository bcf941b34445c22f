namespace Valtavex.Feedback.Core.Contracts;

using Valtavex.Feedback.Core.Models;

// Persists an unsubmitted report, keyed by its client request id.
public interface ILocalDraftStore
{
    Task SaveAsync(FeedbackDraft draft, CancellationToken ct = default);

    /// <summary>
    /// The return type is non-nullable, so a missing id cannot be signalled by null.
    /// </summary>
    Task<FeedbackDraft> LoadAsync(string clientRequestId, CancellationToken ct = default);

    Task<IReadOnlyList<FeedbackDraft>> ListAsync(CancellationToken ct = default);

    Task DeleteAsync(string clientRequestId, CancellationToken ct = default);
}
