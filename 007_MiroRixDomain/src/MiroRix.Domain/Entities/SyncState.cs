/*
 * Per-shop, per-resource sync progress: last full and incremental sync times and an optional
 * cursor or page token.
 */
namespace MiroRix.Domain.Entities;

public class SyncState : BaseEntity
{
    public int ShopId { get; set; }
    public string ResourceType { get; set; } = string.Empty;
    public DateTimeOffset? LastFullSyncAt { get; set; }
    public DateTimeOffset? LastIncrementalSyncAt { get; set; }
    public string? CursorOrPageToken { get; set; }
}
