/*
 * Runs the licensing screen, which takes an e-mail and key to activate a license, start a trial or
 * open the purchase page through ILicenseService and the shell. Each service result is shown in
 * Status. CloseRequested fires only after a successful activation or on cancel. The expired-trial
 * notice is fixed at construction.
 */
using System.Diagnostics;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MiroRix.Application.Licensing;

namespace MiroRix.Desktop.ViewModels;

public partial class LicenseWelcomeViewModel : ViewModelBase
{
    private readonly ILicenseService _license;

    [ObservableProperty] private string email = "";
    [ObservableProperty] private string licenseKey = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool isBusy;

    public string? ExpiredTrialMessage { get; }

    /// <summary>Signal vers la fenêtre pour fermer l'écran.</summary>
    public event Action? CloseRequested;

    public LicenseWelcomeViewModel(ILicenseService license)
    {
        _license = license;
        var s = license.Current;
        // The notice appears only for an inactive trial. It is read once from Current and doesn't
        // follow later license changes.
        ExpiredTrialMessage = s is { IsTrial: true, IsActive: false }
            ? "Votre essai gratuit de 7 jours est terminé. Activez une licence achetée pour continuer."
            : null;
    }

    [RelayCommand]
    private async Task Activate()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(LicenseKey))
        {
            Status = "Renseignez votre e-mail et votre clé de licence.";
            return;
        }
        IsBusy = true;
        Status = "Activation en cours…";
        // Both fields are trimmed, so stray spaces from pasting don't reach the service.
        var r = await _license.ActivateAsync(Email.Trim(), LicenseKey.Trim());
        Status = r.Message;
        IsBusy = false;
        // The screen closes only on success, and a failed attempt stays open showing the service
        // message.
        if (r.Success) CloseRequested?.Invoke();
    }

    [RelayCommand]
    private async Task StartTrial()
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            Status = "Renseignez votre e-mail pour démarrer l'essai gratuit.";
            return;
        }
        IsBusy = true;
        Status = "Envoi en cours…";
        // Starting a trial only reports the outcome and never closes the screen.
        var r = await _license.StartTrialAsync(Email.Trim());
        Status = r.Message;
        IsBusy = false;
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke();

    [RelayCommand]
    private void Buy()
    {
        const string url = "https://shop.example/acheter?product=MIRORIX";
        // UseShellExecute lets the OS open the address in the default browser. If any exception
        // occurs, the address is shown in Status instead.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { Status = "Impossible d'ouvrir le navigateur. Rendez-vous sur shop.example/acheter."; }
    }
}
