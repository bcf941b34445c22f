/*
 * Holds one social post; its date, permalink and image URL are optional.
 */
namespace MiroRix.Application.Social;

public sealed record SocialPost(
    string Id,
    string Message,
    DateTimeOffset? CreatedAt,
    string? PermalinkUrl,
    string? ImageUrl);
