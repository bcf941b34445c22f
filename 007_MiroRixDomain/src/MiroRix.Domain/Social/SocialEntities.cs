/*
 * Persistent records for posting shop products to social networks: linked accounts, stored media
 * files, and publications that fan out into per-account targets. Each target holds its text,
 * ordered media, state, remote result and a list of publish attempts. A schedule job pairs a
 * target id with a target version number. All share a base with a new Guid id, UTC timestamps and
 * an integer row version.
 */
namespace MiroRix.Domain.Social;

public abstract class SocialEntity
{
    /// <summary>
    /// Id and both timestamps are set when the object is constructed; nothing here changes
    /// UpdatedAt or RowVersion afterwards.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public int RowVersion { get; set; }
}

public sealed class SocialAccount : SocialEntity
{
    public SocialNetwork Network { get; set; }
    public string ShopKey { get; set; } = "";
    public string ProviderAccountId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public SocialAccountState State { get; set; }
    public string PermissionsCsv { get; set; } = "";
    public string? CredentialRef { get; set; }
    public DateTimeOffset? LastVerifiedAt { get; set; }
    public string? IneligibleReason { get; set; }
}

public sealed class SocialMediaAsset : SocialEntity
{
    public string OwnerKey { get; set; } = "";
    public string Hash { get; set; } = "";
    public string MimeType { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public long SizeBytes { get; set; }
    public string LocalPath { get; set; } = "";
    public string? RemoteKey { get; set; }
    public DateTimeOffset? RetainUntil { get; set; }
}

public sealed class SocialPublication : SocialEntity
{
    public string ShopKey { get; set; } = "";
    public string? ProductId { get; set; }
    public string InternalTitle { get; set; } = "";
    public string? ProductTitle { get; set; }
    public string? ProductUrl { get; set; }
    public decimal? ProductPrice { get; set; }
    public string? ProductCurrency { get; set; }
    public int Version { get; set; } = 1;
    public List<SocialPublicationTarget> Targets { get; set; } = [];
}

public sealed class SocialPublicationTarget : SocialEntity
{
    public Guid PublicationId { get; set; }
    /// <summary>
    /// The null! initializer only silences nullability warnings, so this reference is null until
    /// assigned or loaded.
    /// </summary>
    public SocialPublication Publication { get; set; } = null!;
    public Guid AccountId { get; set; }
    public SocialNetwork Network { get; set; }
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string? BoardId { get; set; }
    public string? Link { get; set; }
    public string? AltText { get; set; }
    public PublicationTargetState State { get; set; }
    public int Version { get; set; } = 1;
    /// <summary>
    /// The scheduled time is stored as an offset value, while TimezoneId keeps a zone name
    /// separately; both are optional.
    /// </summary>
    public DateTimeOffset? ScheduledAtUtc { get; set; }
    public string? TimezoneId { get; set; }
    public string? RemoteId { get; set; }
    public string? RemoteUrl { get; set; }
    public string? LastErrorCode { get; set; }
    public List<SocialTargetMedia> Media { get; set; } = [];
    public List<SocialPublishAttempt> Attempts { get; set; } = [];
}

public sealed class SocialTargetMedia : SocialEntity
{
    public Guid TargetId { get; set; }
    public Guid AssetId { get; set; }
    public SocialMediaAsset Asset { get; set; } = null!;
    /// <summary>
    /// Order sets this asset's position among the target's media; nothing here enforces unique or
    /// contiguous values.
    /// </summary>
    public int Order { get; set; }
    public string? CropVariant { get; set; }
}

public sealed class SocialPublishAttempt : SocialEntity
{
    public Guid TargetId { get; set; }
    /// <summary>
    /// Number is supplied by callers; nothing here assigns or checks it.
    /// </summary>
    public int Number { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; set; }
    public PublishOutcome Outcome { get; set; }
    public string? CorrelationId { get; set; }
    public string? ProviderContainerId { get; set; }
    public string? ErrorCode { get; set; }
}

public sealed class SocialScheduleJob : SocialEntity
{
    public Guid TargetId { get; set; }
    /// <summary>
    /// TargetVersion is stored beside the target's own Version, which starts at 1, so the two
    /// values can be compared.
    /// </summary>
    public int TargetVersion { get; set; }
    public DateTimeOffset DueAtUtc { get; set; }
    public DateTimeOffset? NextAttemptUtc { get; set; }
    /// <summary>
    /// LeaseUntil and NextAttemptUtc are optional; AttemptCount starts at zero.
    /// </summary>
    public DateTimeOffset? LeaseUntil { get; set; }
    public ScheduleJobState State { get; set; }
    public int AttemptCount { get; set; }
}
