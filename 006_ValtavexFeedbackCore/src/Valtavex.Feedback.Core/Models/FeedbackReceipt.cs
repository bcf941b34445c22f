namespace Valtavex.Feedback.Core.Models;

/// <summary>
/// The result of a successful submission.
/// </summary>
public sealed record FeedbackReceipt
{
    /// <summary>Gets the public reference shown to the reporter, for example FB-2026-7K4M2Q.</summary>
    public required string PublicReference { get; init; }

    /// <summary>Gets the initial status.</summary>
    public required string Status { get; init; }

    /// <summary>Gets the creation timestamp, UTC.</summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
