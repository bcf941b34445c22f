namespace Valtavex.Feedback.Core.Models;

/// <summary>
/// A feedback report the user is composing.
/// </summary>
public sealed partial class FeedbackDraft
{
    /// <summary>Gets or sets the application identifier, for example "Valtavex.ToolKit".</summary>
    public string AppId { get; set; } = string.Empty;

    /// <summary>Gets or sets the application version.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>Gets or sets the release channel.</summary>
    public ReleaseChannel ReleaseChannel { get; set; }

    /// <summary>Gets or sets the report kind.</summary>
    public FeedbackKind Kind { get; set; }

    /// <summary>Gets or sets the short title, 10 to 120 characters.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Gets or sets the detailed description, 20 to 10,000 characters.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Gets or sets the affected module area, optional.</summary>
    public string? Module { get; set; }

    /// <summary>Gets or sets the reproduction steps for a bug, optional.</summary>
    public string? Steps { get; set; }

    /// <summary>Gets or sets the behaviour the user expected, optional.</summary>
    public string? Expected { get; set; }

    /// <summary>Gets or sets the behaviour the user actually observed, optional.</summary>
    public string? Actual { get; set; }

    /// <summary>Gets or sets the user-assessed impact.</summary>
    public FeedbackImpact Impact { get; set; }

    /// <summary>Gets or sets the 1-to-5 rating; checked only for <see cref="FeedbackKind.Experience"/>.</summary>
    public int? Rating { get; set; }

    /// <summary>Gets or sets the optional contact e-mail.</summary>
    public string? ContactEmail { get; set; }

    /// <summary>Gets or sets the explicit user consent flags.</summary>
    public ConsentFlags Consent { get; set; }

    /// <summary>Gets or sets the redacted diagnostics block, or null when not opted in.</summary>
    public SafeDiagnostics? Diagnostics { get; set; }

    /// <summary>Gets and sets the up-to-3 attachments, each at most 10 MB.</summary>
    public List<FeedbackAttachment> Attachments { get; set; } = [];

    /// <summary>Gets or sets the client idempotency key, generated once when the draft opens.</summary>
    public string ClientRequestId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Gets or sets the last-modified timestamp, UTC.</summary>
    public DateTimeOffset LastModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
}
