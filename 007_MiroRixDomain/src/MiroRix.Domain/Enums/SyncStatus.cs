/*
 * Sync states; values are implicit, so Synced is zero and reordering changes them.
 */
namespace MiroRix.Domain.Enums;

public enum SyncStatus
{
    Synced,
    LocalModified,
    RemoteModified,
    Conflict,
    PendingUpload,
    PendingDownload,
    Error,
    Offline
}
