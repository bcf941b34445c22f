using Valtavex.Feedback.Core.Contracts;

namespace Valtavex.Feedback.Avalonia;

/// <summary>
/// Services fournis par l'application hôte au bouton et à la fenêtre de retour :
/// contexte applicatif, envoi et brouillons locaux.
/// </summary>
public sealed class FeedbackServices(
    IFeedbackContextProvider context,
    IFeedbackSubmissionService submission,
    ILocalDraftStore draftStore)
{
    public IFeedbackContextProvider Context { get; } = context;

    public IFeedbackSubmissionService Submission { get; } = submission;

    public ILocalDraftStore DraftStore { get; } = draftStore;
}
