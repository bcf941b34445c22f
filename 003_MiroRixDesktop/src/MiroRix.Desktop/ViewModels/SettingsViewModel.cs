/*
 * Backs a settings screen, exposing license state, local data paths, the session OpenAI key, a
 * demo-mode toggle, the UI language choice and update checks as bindable properties and relay
 * commands. The constructor starts LoadAsync without awaiting it. LoadAsync reads demo_mode and
 * ui_language from the settings repository and only then sets _loaded, so the demo-mode change
 * handler does not persist the value being loaded. Commands that rely on an optional service
 * return early or fall back when it is null. CheckUpdate passes a found release to DownloadUpdate,
 * which opens the update prompt.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Licensing;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.Views;
using MiroRix.Domain.Enums;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Database;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MiroRix.Desktop.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    [ObservableProperty] private string _recoverEmail = "";

    private readonly IAppSettingRepository _settingsRepository;
    private readonly Application.Updates.IAppUpdateService? _updates;
    private readonly Services.IAppUpdatePrompt? _updatePrompt;
    private readonly Services.AppNavigator? _navigator;
    private readonly ILicenseService? _license;
    private readonly Func<LicenseWelcomeViewModel>? _welcomeFactory;
    private readonly TopLevelProvider? _topLevel;
    private readonly Application.AI.AiSessionSettings? _aiSession;
    /// <summary>
    /// Stays false until LoadAsync has applied the stored values; OnDemoModeChanged checks it so
    /// the initial load neither writes the value back nor shows the saved message.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set by CheckUpdate when a newer release is found and cleared at the start of every check;
    /// DownloadUpdate does nothing while it is null.
    /// </summary>
    private Application.Updates.AppRelease? _availableRelease;

    /// <summary>
    /// Starts at the entry whose code equals UiText.CurrentLanguage; Single throws if no entry or
    /// more than one entry has that code.
    /// </summary>
    [ObservableProperty] private AppLanguage _selectedLanguage = UiText.Languages.Single(l => l.Code == UiText.CurrentLanguage);
    [ObservableProperty] private string _languageStatusMessage = "";
    [ObservableProperty] private bool _isSavingLanguage;

    public IReadOnlyList<AppLanguage> Languages => UiText.Languages;

    /// <summary>
    /// Order matters: an inactive trial shows the no-license text because IsActive false is tested
    /// before IsTrial. A null service or a null Current both give an empty string.
    /// </summary>
    public string LicenseStatusDisplay => _license?.Current switch
    {
        null => "",
        { IsActive: false } => "Aucune licence active",
        { IsTrial: true } license => $"Essai gratuit actif — {license.DaysLeft} jour(s) restant(s)",
        _ => "Licence complète active"
    };

    public string? LicenseEmailDisplay => _license?.Current?.Email;

    public bool HasActiveLicense => _license?.Current?.IsActive ?? false;

    [RelayCommand]
    private void OpenEtsyConnection() => _navigator?.OpenEtsyConnection();

    [ObservableProperty] private string _licenseStatusMessage = "";

    [RelayCommand]
    private async Task ChangeLicense()
    {
        if (_welcomeFactory is null)
            return;

        var vm = _welcomeFactory();
        var window = new LicenseWelcomeWindow { DataContext = vm };

        // TaskCompletionSource so the caller can await the dialog closing.
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();

        // With a Window owner the dialog is modal. Without one, Show returns at once, and awaiting
        // the completion source is what holds the method until the window closes.
        if (_topLevel?.Current is Window owner)
            await window.ShowDialog(owner);
        else
            window.Show();

        await closed.Task;
        // These properties read the license service directly, so bindings only refresh through
        // these manual notifications after the dialog has closed.
        OnPropertyChanged(nameof(LicenseStatusDisplay));
        OnPropertyChanged(nameof(LicenseEmailDisplay));
        OnPropertyChanged(nameof(HasActiveLicense));
    }

    [RelayCommand]
    private async Task ReleaseThisDevice()
    {
        if (_license is null)
            return;
        await _license.DeactivateAsync();
        // The message is set after DeactivateAsync completes; if that call throws, the message and
        // notifications are skipped.
        LicenseStatusMessage = "Cet appareil a été libéré auprès du serveur de licences. " +
                               "Redémarrez l'application pour en activer une nouvelle.";
        OnPropertyChanged(nameof(LicenseStatusDisplay));
        OnPropertyChanged(nameof(HasActiveLicense));
    }

    [RelayCommand]
    private async Task RecoverLicense()
    {
        // Blank or whitespace-only emails are ignored; otherwise the trimmed address is sent and
        // the service's message is shown as is.
        if (_license is null || string.IsNullOrWhiteSpace(RecoverEmail))
            return;

        ActivateResult result = await _license.RecoverAsync(RecoverEmail.Trim());
        LicenseStatusMessage = result.Message;
    }

    /// <summary>Database/Log locations — read-only informational surface.</summary>
    public string DataDirectory => LocalDataPaths.DataDirectory;
    public string LogsDirectory => LocalDataPaths.LogsDirectory;
    public string DatabaseFile => LocalDataPaths.DatabaseFile;

    /// <summary>
    /// Shows kilobytes with one decimal in the current culture: a 153,600-byte file gives 150.0
    /// (150,0 under French culture), with "Ko" when the UI language is fr and "KB" otherwise. A
    /// missing file shows a dash.
    /// </summary>
    public string DatabaseSizeDisplay => File.Exists(DatabaseFile)
        ? string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0:0.0} {1}",
            new FileInfo(DatabaseFile).Length / 1024.0,
            UiText.CurrentLanguage == "fr" ? "Ko" : "KB")
        : "—";

    /// <summary>Clé OpenAI de la session : tenue par AiSessionSettings, jamais enregistrée en base ni dans un fichier.</summary>
    public string OpenAiApiKey
    {
        // Without a session the getter returns an empty string and the setter discards the value;
        // with one, the value is trimmed before it is stored.
        get => _aiSession?.ApiKey ?? "";
        set { if (_aiSession is not null) _aiSession.ApiKey = value.Trim(); }
    }

    [ObservableProperty]
    private bool _demoMode;

    [ObservableProperty] private string _statusMessage = "";

    public SettingsViewModel(
        IAppSettingRepository settingsRepository,
        AppNavigator? navigator = null,
        ILicenseService? license = null,
        Func<LicenseWelcomeViewModel>? welcomeFactory = null,
        TopLevelProvider? topLevel = null,
        Application.Updates.IAppUpdateService? updates = null,
        IAppUpdatePrompt? updatePrompt = null,
        Application.AI.AiSessionSettings? aiSession = null)
    {
        _settingsRepository = settingsRepository;
        _updates = updates;
        _updatePrompt = updatePrompt;
        _navigator = navigator;
        _license = license;
        _welcomeFactory = welcomeFactory;
        _topLevel = topLevel;
        _aiSession = aiSession;
        // Not awaited: until loading finishes, DemoMode is false and SelectedLanguage holds its
        // initial value.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        string? demo = await _settingsRepository.GetAsync("demo_mode");
        // Only the exact lowercase string "true" enables demo mode; a missing value or any other
        // text gives false.
        DemoMode = string.Equals(demo, "true", StringComparison.Ordinal);

        string? language = await _settingsRepository.GetAsync("ui_language");
        // A missing or unknown stored code keeps the current selection.
        if (UiText.Languages.FirstOrDefault(l => l.Code == language) is { } chosen)
            SelectedLanguage = chosen;

        _loaded = true;
    }

    partial void OnDemoModeChanged(bool value)
    {
        if (!_loaded)
            return;
        // Fire-and-forget; toggling this persists immediately.
        _ = _settingsRepository.SetAsync("demo_mode", value ? "true" : "false");
        StatusMessage = "Préférence enregistrée.";
    }

    [RelayCommand]
    private async Task SaveLanguage()
    {
        IsSavingLanguage = true;
        try
        {
            // Only the code is saved; the displayed language does not change here, which is why
            // the message asks for a restart.
            await _settingsRepository.SetAsync("ui_language", SelectedLanguage.Code);
            LanguageStatusMessage = "Langue enregistrée. Fermez puis rouvrez l’application pour appliquer ce choix. Vos annonces restent inchangées.";
        }
        catch
        {
            LanguageStatusMessage = "Impossible d’enregistrer la langue. Réessayez.";
        }
        finally
        {
            IsSavingLanguage = false;
        }
    }

    // -- Updates ------------------------------------------------------------

    public string AppVersion => _updates?.CurrentVersion ?? typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty] private string _releaseNotes = "";
    [ObservableProperty] private bool _isCheckingUpdate;
    [ObservableProperty] private bool _isUpdateAvailable;

    [RelayCommand]
    private async Task CheckUpdate()
    {
        // Ignores a new check while one is still running.
        if (IsCheckingUpdate)
            return;
        IsCheckingUpdate = true;
        // Clears the previous result so that stale notes or a stale release do not remain if this
        // check fails or finds nothing.
        IsUpdateAvailable = false;
        _availableRelease = null;
        ReleaseNotes = "";
        UpdateStatus = "Recherche des mises à jour…";
        try
        {
            // Without an update service, a result is built locally instead of calling CheckAsync.
            var result = _updates is null
                ? new Application.Updates.AppUpdateResult(false, null, true)
                : await _updates.CheckAsync();
            if (result.Failed)
            {
                UpdateStatus = "Impossible de vérifier les mises à jour. Réessayez plus tard.";
            }
            else if (result.IsUpdateAvailable && result.Release is { } release)
            {
                _availableRelease = release;
                ReleaseNotes = release.ReleaseNotes ?? "";
                IsUpdateAvailable = true;
                UpdateStatus = $"La version {release.Version} est disponible.";
                // Opens the prompt as soon as a release is found. DownloadUpdate catches its own
                // errors, so a prompt failure shows the download message instead of the
                // check-failure message.
                await DownloadUpdate();
            }
            else
            {
                UpdateStatus = "Votre application est à jour.";
            }
        }
        catch
        {
            UpdateStatus = "Impossible de vérifier les mises à jour. Réessayez plus tard.";
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    [RelayCommand]
    private async Task DownloadUpdate()
    {
        // With no release found or no prompt service, this returns and leaves UpdateStatus
        // unchanged.
        if (_availableRelease is null || _updatePrompt is null)
        {
            return;
        }

        try
        {
            await _updatePrompt.ShowAsync(_availableRelease);
        }
        catch
        {
            UpdateStatus = "Impossible d’ouvrir le téléchargement. Réessayez.";
        }
    }
}
