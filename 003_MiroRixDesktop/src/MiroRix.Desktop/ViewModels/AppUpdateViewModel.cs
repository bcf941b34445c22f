/*
 * Downloads an app release and hands it to an installer, exposing progress and status for an
 * update dialog. DownloadAndInstallAsync runs the download, then the install, then raises
 * CloseRequested. IsBusy blocks re-entry, and IsInstalling selects the progress handling and the
 * error text. One CancellationTokenSource is shared by the download, Later and Dispose; once
 * cancelled it is never replaced, so any later download attempt returns at once.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Updates;
using MiroRix.Desktop.Services;
using Serilog;

namespace MiroRix.Desktop.ViewModels;

public partial class AppUpdateViewModel : ViewModelBase, IDisposable
{
    private readonly AppRelease _release;
    private readonly IAppUpdateDownloader _downloader;
    private readonly IUpdateInstallerLauncher _launcher;
    private readonly CancellationTokenSource _cancellation = new();

    public AppUpdateViewModel(AppRelease release, IAppUpdateDownloader downloader, IUpdateInstallerLauncher launcher)
    {
        _release = release;
        _downloader = downloader;
        _launcher = launcher;
    }

    public event Action? CloseRequested;
    public string VersionMessage => $"La version {_release.Version} est disponible.";
    public string ReleaseNotes => _release.ReleaseNotes ?? "";

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isInstalling;
    [ObservableProperty] private bool _isIndeterminate = true;
    [ObservableProperty] private double _downloadPercentage;
    [ObservableProperty] private string _statusMessage = "";

    [RelayCommand]
    private async Task DownloadAndInstallAsync()
    {
        if (IsBusy || _cancellation.IsCancellationRequested)
            return;

        IsBusy = true;
        IsIndeterminate = true;
        DownloadPercentage = 0;
        StatusMessage = "Téléchargement de la mise à jour…";

        try
        {
            // Progress<T> runs this callback through the context captured here, so reports can
            // arrive after the download has finished. The guards keep a late report from
            // overriding the install's indeterminate bar. A report of 42.5 gives a determinate bar
            // at 42.5, while a null percentage gives an indeterminate bar at 0.
            var progress = new Progress<UpdateDownloadProgress>(p =>
            {
                if (_cancellation.IsCancellationRequested || IsInstalling)
                    return;
                IsIndeterminate = !p.Percentage.HasValue;
                DownloadPercentage = p.Percentage ?? 0;
            });

            var downloaded = await _downloader.DownloadAsync(_release, progress, _cancellation.Token);
            // Stops before launching the installer if cancellation arrived after the download
            // returned.
            _cancellation.Token.ThrowIfCancellationRequested();
            IsInstalling = true;
            IsIndeterminate = true;
            StatusMessage = "Validez la demande Windows. L’application va se fermer puis se rouvrir après la mise à jour.";
            await _launcher.InstallAsync(downloaded);
            CloseRequested?.Invoke();
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            // Fermeture utilisateur pendant le téléchargement.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Échec de la mise à jour desktop");
            // IsInstalling is still set here because finally runs only after this block, so the
            // message can tell an install failure from a download or check failure.
            StatusMessage = IsInstalling
                ? "L’installation n’a pas abouti ou a été annulée. Vous pouvez réessayer."
                : "Impossible de télécharger ou de vérifier la mise à jour. Vous pouvez réessayer.";
        }
        finally
        {
            IsInstalling = false;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Later()
    {
        CancelDownload();
        CloseRequested?.Invoke();
    }

    public void CancelDownload() => _cancellation.Cancel();

    public void Dispose()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
