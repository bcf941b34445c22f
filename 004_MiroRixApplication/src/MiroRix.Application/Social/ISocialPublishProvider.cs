/*
 * Immutable records that carry a post to a social network, describe what that network accepts,
 * report validation findings and return the publish outcome.
 */
namespace MiroRix.Application.Social;

using MiroRix.Domain.Social;

/// <summary>
/// BoardId and CorrelationId default to null, so callers may omit them.
/// </summary>
public sealed record PublishPayload(
    SocialNetwork Network,
    AccountRef Account,
    string Title,
    string Text,
    string? Link,
    string? AltText,
    IReadOnlyList<string> MediaPaths,
    string? BoardId = null,
    string? CorrelationId = null);

public sealed record ProviderCapabilities(
    SocialNetwork Network,
    int? MaxTitleLength,
    int? MaxTextLength,
    bool SupportsMultiplePhotos,
    bool SupportsLink,
    bool LinkClickableInBody,
    bool SupportsAltText,
    bool RequiresBoard,
    bool RequiresPublicHttpsMedia,
    IReadOnlyList<string> AcceptedMimeTypes);

public sealed record ValidationIssue(string Code, string Message, bool IsBlocking);

public sealed record ValidationResult(bool IsValid, IReadOnlyList<ValidationIssue> Issues)
{
    /// <summary>
    /// A single shared instance with an empty issue list.
    /// </summary>
    public static ValidationResult Ok { get; } = new(true, Array.Empty<ValidationIssue>());
    /// <summary>
    /// Marks the result invalid whatever the issues' IsBlocking flags are; called with no
    /// arguments, it gives an invalid result with no issues.
    /// </summary>
    public static ValidationResult Blocked(params ValidationIssue[] issues) => new(false, issues);
}

public sealed record PublishResult(
    bool Success,
    string? RemoteId,
    string? RemoteUrl,
    PublishOutcome Outcome,
    string? ErrorCode = null,
    string? CorrelationId = null);
