/*
 * Reports the running version and checks for an update, then downloads a chosen release with
 * optional progress reporting and cancellation.
 */
namespace MiroRix.Application.Updates;

public interface IAppUpdateService
{
    /// <summary>Version en cours.</summary>
    string CurrentVersion { get; }
    Task<AppUpdateResult> CheckAsync(CancellationToken ct = default);
}

public interface IAppUpdateDownloader
{
    Task<DownloadedAppUpdate> DownloadAsync(AppRelease release, IProgress<UpdateDownloadProgress>? progress = null, CancellationToken ct = default);
}
