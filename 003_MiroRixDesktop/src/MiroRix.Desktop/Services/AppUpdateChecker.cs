using MiroRix.Application.Updates;

namespace MiroRix.Desktop.Services;

/// <summary>
/// Checks for application updates while preventing concurrent checks and repeated
/// prompts for the same release. It owns no UI and performs no process exit.
/// </summary>
public sealed class AppUpdateChecker
{
    private readonly IAppUpdateService _updates;
    private readonly IAppUpdatePrompt _prompt;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _lastPromptedVersion;

    /// <summary>Raised with each newly found release, before its prompt.</summary>
    public event Action<AppRelease>? UpdateAvailable;

    public AppUpdateChecker(IAppUpdateService updates, IAppUpdatePrompt prompt)
    {
        _updates = updates;
        _prompt = prompt;
    }

    public async Task<AppUpdateResult> CheckAsync(CancellationToken ct = default)
    {
        // Only one check runs at a time, so two overlapping calls cannot both prompt for one
        // release. A cancelled wait throws before the try, so the gate is never released without
        // being taken.
        await _gate.WaitAsync(ct);
        try
        {
            var result = await _updates.CheckAsync(ct);
            // A check cancelled while the service was running still throws here, so no prompt is
            // shown for it.
            ct.ThrowIfCancellationRequested();

            if (result is { Failed: false, IsUpdateAvailable: true, Release: { } release }
                && release.Version != _lastPromptedVersion)
            {
                UpdateAvailable?.Invoke(release);
                await _prompt.ShowAsync(release);
                // The version is recorded only after the prompt completes. If the prompt throws,
                // the next check prompts for it again.
                _lastPromptedVersion = release.Version;
            }

            return result;
        }
        finally
        {
            _gate.Release();
        }
    }
}
