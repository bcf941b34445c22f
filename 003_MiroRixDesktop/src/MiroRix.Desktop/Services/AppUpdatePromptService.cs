/*
 * Shows the update dialog for a release modally over the main window, but only when the current
 * top level is a visible Window and no prompt is already open. The _showing flag blocks
 * overlapping calls and is reset in finally, even if the dialog throws.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using MiroRix.Application.Updates;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;

namespace MiroRix.Desktop.Services;

/// <summary>
/// Affiche la fenêtre de mise à jour quand la fenêtre principale est visible.
/// </summary>
public sealed class AppUpdatePromptService : IAppUpdatePrompt
{
    private readonly TopLevelProvider _topLevel;
    private readonly IAppUpdateDownloader _downloader;
    private readonly IUpdateInstallerLauncher _installerLauncher;
    private bool _showing;

    public AppUpdatePromptService(
        TopLevelProvider topLevel,
        IAppUpdateDownloader downloader,
        IUpdateInstallerLauncher launcher)
    {
        _topLevel = topLevel;
        _downloader = downloader;
        _installerLauncher = launcher;
    }

    public async Task ShowAsync(AppRelease release)
    {
        // A call made while a prompt is open or the owner is hidden simply returns; the release is
        // not kept for later.
        if (_showing
            || _topLevel.Current is not Window { IsVisible: true } owner)
        {
            return;
        }

        _showing = true;
        try
        {
            using var vm = new AppUpdateViewModel(release, _downloader, _installerLauncher);
            var window = new AppUpdateWindow { DataContext = vm };
            vm.CloseRequested += window.Close;
            // Closing the window by any means cancels a download in progress; the view model is
            // disposed once ShowDialog completes.
            window.Closing += (_, _) => vm.CancelDownload();
            await window.ShowDialog(owner);
        }
        finally
        {
            _showing = false;
        }
    }
}
