/*
 * Immutable wire record for one report: kind, app context, text, rating, consent, diagnostics and
 * attachments, all fixed at initialization.
 */
using Valtavex.Feedback.Core.Models;

namespace Valtavex.Feedback.Core.Contracts;

// The wire shape of a submitted report.
public sealed record FeedbackSubmissionRequest
{
    /// <summary>
    /// Left unset, Kind is Bug, the enum's zero member.
    /// </summary>
    public FeedbackKind Kind { get; init; }

    public string AppId { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    /// <summary>
    /// Left unset, this reads as Beta, the enum's zero member.
    /// </summary>
    public ReleaseChannel ReleaseChannel { get; init; }
    public string? Module { get; init; }

    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? Steps { get; init; }
    public string? Expected { get; init; }
    public string? Actual { get; init; }
    public FeedbackImpact Impact { get; init; }
    public int? Rating { get; init; }

    public string? ContactEmail { get; init; }
    public ConsentFlags Consent { get; init; }
    public SafeDiagnostics? Diagnostics { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset list is empty, not null.
    /// </summary>
    public IReadOnlyList<AttachmentWire> Attachments { get; init; } = Array.Empty<AttachmentWire>();

    public string ClientRequestId { get; init; } = string.Empty;
}
