namespace Valtavex.Feedback.Core.Models;

/// <summary>
/// A small, already-redacted diagnostics block.
/// </summary>
public sealed record SafeDiagnostics
{
    /// <summary>Gets the application identifier.</summary>
    public string AppId { get; init; } = string.Empty;

    /// <summary>Gets the application version.</summary>
    public string AppVersion { get; init; } = string.Empty;

    /// <summary>Gets the release channel.</summary>
    public ReleaseChannel ReleaseChannel { get; init; }

    /// <summary>Gets the active module area, if any.</summary>
    public string? Module { get; init; }

    /// <summary>Gets the operating system description.</summary>
    public string OperatingSystem { get; init; } = string.Empty;

    /// <summary>Gets the process architecture.</summary>
    public string Architecture { get; init; } = string.Empty;

    /// <summary>Gets the app culture name.</summary>
    public string AppCulture { get; init; } = string.Empty;

    /// <summary>Gets the snapshot timestamp, UTC.</summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Gets the redacted log lines.</summary>
    public IReadOnlyList<string> RedactedLog { get; init; } = [];
}
