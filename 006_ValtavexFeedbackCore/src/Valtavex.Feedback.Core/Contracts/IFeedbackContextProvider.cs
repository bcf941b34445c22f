namespace Valtavex.Feedback.Core.Contracts;

using Valtavex.Feedback.Core.Models;

// Implemented by each integrating app to supply its version, channel, current
// module and diagnostics.
public interface IFeedbackContextProvider
{
    string AppId { get; }

    string AppVersion { get; }

    ReleaseChannel ReleaseChannel { get; }

    string? CurrentModule { get; }

    string AccentColor { get; }

    /// <summary>
    /// includeRedactedLog asks for a redacted log in the result; cancellation goes through ct.
    /// </summary>
    Task<SafeDiagnostics> GetSafeDiagnosticsAsync(bool includeRedactedLog, CancellationToken ct = default);
}
