namespace Valtavex.Feedback.Core.Contracts;

// Lets the UI tell "you lost connection" apart from "the server said no".
public sealed class FeedbackSubmissionException(
    string message,
    bool isNetworkFailure,
    Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Read-only and fixed at construction, so it stays the same wherever the exception is caught.
    /// </summary>
    public bool IsNetworkFailure { get; } = isNetworkFailure;
}
