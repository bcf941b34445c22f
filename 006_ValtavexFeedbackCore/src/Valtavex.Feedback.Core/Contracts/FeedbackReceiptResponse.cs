namespace Valtavex.Feedback.Core.Contracts;

// Confirmation returned for a submitted report. It carries no database id;
// PublicReference is its only identifier.
public sealed record FeedbackReceiptResponse(
    string PublicReference,
    string Status,
    DateTimeOffset CreatedAtUtc);
