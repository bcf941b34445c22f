/*
 * Runs the desktop startup once the framework is ready. It opens a service scope that lives until
 * shutdown and checks the license. If the license is inactive, it shows a welcome window and waits
 * for it to close, then checks again. Only with an active license does it build the main window,
 * wire its feedback services, start order auto-refresh and begin a background update-check loop.
 * Shutdown stays explicit until the main window exists, so closing the welcome window cannot end
 * the process early. Any bootstrap exception is logged as fatal and ends the app with exit code 1.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MiroRix.Application.Licensing;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using Serilog;
using Microsoft.Extensions.DependencyInjection;

namespace MiroRix.Desktop;

public class App : Avalonia.Application
{
    /// <summary>
    /// Every service is resolved from this scope; it is created before bootstrap starts and
    /// disposed when shutdown is requested.
    /// </summary>
    private IServiceScope? _rootScope;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _rootScope = Program.Services.CreateScope();
            // Without explicit shutdown, closing the welcome window would leave no open window and
            // could end the app before the license is re-read.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Not awaited; RunBootstrapAsync catches every exception itself, so a failure is still
            // logged and shuts the app down.
            _ = RunBootstrapAsync(desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    private async Task RunBootstrapAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            await BootstrapAsync(desktop);
        }
        catch (Exception exception)
        {
            Log.Fatal(exception, "Échec du démarrage de l'application");
            desktop.Shutdown(1);
        }
    }

    private async Task BootstrapAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var provider = _rootScope!.ServiceProvider;
        var license = provider.GetRequiredService<ILicenseService>();
        await license.InitializeAsync();
        if (!license.Current.IsActive)
        {
            var welcomeModel = provider.GetRequiredService<LicenseWelcomeViewModel>();
            var welcome = new LicenseWelcomeWindow { DataContext = welcomeModel };
            // Completed by the Closed handler, so bootstrap can await the window like a dialog
            // without blocking the UI thread.
            var activationClosed = new TaskCompletionSource();
            welcome.Closed += (_, _) => activationClosed.TrySetResult();
            welcome.Show();
            await activationClosed.Task;
            // Re-read after the window closes, because closing it without activating means the app
            // cannot continue.
            if (!license.Current.IsActive)
            {
                desktop.Shutdown();
                return;
            }
        }
        var main = new MainWindow
        {
            DataContext = provider.GetRequiredService<MainViewModel>()
        };
        var feedbackHttp = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("VALTAVEX_FEEDBACK_API") ?? "https://feedback-service.example"),
            Timeout = TimeSpan.FromSeconds(30)
        };
        // The client is created here and disposed together with the main window that uses it.
        main.Closed += (_, _) => feedbackHttp.Dispose();
        main.SetFeedbackServices(new Valtavex.Feedback.Avalonia.FeedbackServices(
            new EtsyFeedbackContextProvider(),
            new Valtavex.Feedback.Client.Api.FeedbackApiClient(feedbackHttp),
            new Valtavex.Feedback.Client.Drafts.LocalDraftStore("etsy-studio", null)));
        // Publishes the main window through TopLevelProvider so services from the same scope can
        // reach it.
        provider.GetRequiredService<TopLevelProvider>().Current = main;
        desktop.MainWindow = main;
        // Now that a main window exists, closing it ends the app and raises ShutdownRequested,
        // which disposes the scope.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        desktop.ShutdownRequested += (_, _) => _rootScope?.Dispose();
        main.Show();
        var orderRefresh = provider.GetRequiredService<EtsyOrderAutoRefresh>();
        main.Closed += (_, _) => orderRefresh.Dispose();
        orderRefresh.Start();
        // Not awaited; the loop stops itself when the main window closes.
        _ = CheckForUpdatesAsync(main, provider);
    }

    private static async Task CheckForUpdatesAsync(Avalonia.Controls.Window owner, IServiceProvider provider)
    {
        using var cancellation = new CancellationTokenSource();
        void CancelWhenClosed(object? sender, EventArgs args) => cancellation.Cancel();
        owner.Closed += CancelWhenClosed;

        try
        {
            var checker = provider.GetRequiredService<AppUpdateChecker>();
            // While the window is visible, it checks every hour and retries after five minutes on
            // a failed result or exception. A hidden window skips the check but still waits an
            // hour.
            while (!cancellation.IsCancellationRequested)
            {
                var retry = TimeSpan.FromHours(1);
                if (owner.IsVisible)
                {
                    try
                    {
                        var result = await checker.CheckAsync(
                            cancellation.Token);
                        if (result.Failed) retry = TimeSpan.FromMinutes(5);
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception exception)
                    {
                        Log.Debug(exception, "Vérification automatique des mises à jour indisponible");
                        retry = TimeSpan.FromMinutes(5);
                    }
                }

                // When the window closes, the delay throws and the outer filtered catch ends the
                // loop quietly.
                await Task.Delay(retry, cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "Vérification automatique des mises à jour indisponible");
        }
        finally
        {
            // Detaches the handler so the closed window no longer refers to the disposed token
            // source.
            owner.Closed -= CancelWhenClosed;
        }
    }
}
