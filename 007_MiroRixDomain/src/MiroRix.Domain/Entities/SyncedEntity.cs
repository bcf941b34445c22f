/*
 * Base for entities mirrored from a remote shop, adding a remote id, shop id, sync status and sync
 * timestamps.
 */
using MiroRix.Domain.Enums;

namespace MiroRix.Domain.Entities;

public abstract class SyncedEntity : BaseEntity
{
    public long? RemoteId { get; set; }
    public int ShopId { get; set; }
    /// <summary>
    /// Defaults to Offline rather than Synced, which is the enum's zero value.
    /// </summary>
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Offline;
    public DateTimeOffset? RemoteUpdatedAt { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
}
