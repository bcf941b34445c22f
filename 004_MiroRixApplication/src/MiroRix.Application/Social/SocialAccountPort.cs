using MiroRix.Domain.Social;

namespace MiroRix.Application.Social;

/// <summary>Lightweight reference to a connected social account.</summary>
public sealed record AccountRef(
    Guid AccountId,
    SocialNetwork Network,
    string ProviderAccountId,
    string? BoardId = null);
