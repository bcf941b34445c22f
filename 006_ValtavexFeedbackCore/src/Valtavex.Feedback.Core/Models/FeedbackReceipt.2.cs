/*
 * Model-side receipt holding the same three fields as FeedbackReceiptResponse.
 */
namespace Valtavex.Feedback.Core.Models;

public sealed record FeedbackReceipt(string PublicReference, string Status, DateTimeOffset CreatedAtUtc);
