/*
 * Drives the application update chain against a local HTTPS server, started by StandIn, that
 * serves one installer file with version 1.4.0 and release notes. The first test builds the main
 * window with the update checker, downloader and launcher swapped in through ProgramWith. It then
 * lets the checker find the newer version, clicks the prompt's install button and verifies that
 * the exact bytes and their SHA-256 reach the launcher. The second test covers the no-offer,
 * unreachable-server and hash-mismatch paths. Each test writes its installer and downloads into
 * its own temporary folder.
 */
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Updates;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using MiroRix.Infrastructure.Database;
using MiroRix.Infrastructure.Updates;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

/// <summary>The update chain against the stand-in update server on 127.0.0.1, which holds one installer.</summary>
[Collection(ProgramCollection.Name)]
public sealed class AppUpdateTests
{
    private const string UserAgent = "SEO-Studio-Setup";
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temporary
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private string Installer => Path.Combine(_folder, "SEO-Studio-Setup-1.4.0.exe");
    private string Downloads => Path.Combine(_folder, "Updates");

    private async Task<(WebApplication Server, Func<HttpClient> Client, string Endpoint)> StartAsync()
    {
        // One million random bytes give the installer a content hash that cannot match any other
        // file's.
        File.WriteAllBytes(Installer, RandomNumberGenerator.GetBytes(1_000_000));
        var (server, client) = await StandIn.StartHttpsAsync("--UpdateInstaller", Installer, "--UpdateVersion", "1.4.0", "--UpdateNotes", "Export CSV plus rapide.");
        // The endpoint is built from the single URL the server listens on, so a random port works.
        return (server, client, server.Urls.Single() + "/api/updates");
    }

    [AvaloniaFact]
    public async Task A_newer_version_shows_in_the_top_bar_and_its_prompt_downloads_the_installer_and_hands_it_to_the_launcher()
    {
        var (server, client, endpoint) = await StartAsync();
        await using var _ = server;
        var services = ProgramHost.Create();
        var launcher = new RecordingLauncher();
        var downloader = new AppUpdateDownloader(client(), Downloads, UserAgent);
        var prompt = new AppUpdatePromptService(services.GetRequiredService<TopLevelProvider>(), downloader, launcher);
        var checker = new AppUpdateChecker(new AppUpdateService(client(), "1.3.2", endpoint, UserAgent), prompt);
        // The main window as App builds it, with the checker, downloader and launcher pointed at the stand-in.
        var program = new ProgramWith(services, checker, downloader, launcher);
        var vm = new MainViewModel(services.GetRequiredService<IDbContextFactory<AppDbContext>>(), program,
            services.GetRequiredService<AppNavigator>(), services.GetRequiredService<ShopConnectionViewModel>());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        services.GetRequiredService<TopLevelProvider>().Current = window;

        var check = checker.CheckAsync();
        Dispatcher.UIThread.RunJobs();
        // Polls for up to 500 × 20 ms = 10 s until the prompt window appears, running UI jobs
        // before and after so bindings settle.
        for (var wait = 0; wait < 500 && window.OwnedWindows.Count == 0; wait++) await Task.Delay(20);
        Dispatcher.UIThread.RunJobs();

        Assert.True(vm.IsUpdateAvailable);
        Assert.True(Button(window, "Synchroniser").IsEffectivelyVisible);
        var promptWindow = Assert.IsType<AppUpdateWindow>(Assert.Single(window.OwnedWindows));
        Assert.True(Shows(promptWindow, "La version 1.4.0 est disponible.") && Shows(promptWindow, "Export CSV plus rapide."));
        var update = (AppUpdateViewModel)promptWindow.DataContext!;
        var percentages = new List<double>();
        update.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(update.DownloadPercentage)) percentages.Add(update.DownloadPercentage); };
        Click(Button(promptWindow, "Installer la mise à jour"));
        await update.DownloadAndInstallCommand.ExecutionTask!;
        await check;

        var handed = Assert.Single(launcher.Handed);
        Assert.Equal(File.ReadAllBytes(Installer), File.ReadAllBytes(handed.FilePath));
        // Convert.ToHexString gives uppercase hex, so the launcher's hash must use the same
        // format.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Installer))), handed.Sha256);
        Assert.Contains(percentages, p => p > 0);
        Assert.False(promptWindow.IsVisible);
        window.Close();
    }

    [Fact]
    public async Task The_same_version_is_not_offered_an_unreachable_server_fails_quietly_and_a_changed_installer_is_refused()
    {
        var (server, client, endpoint) = await StartAsync();
        await using var _ = server;

        Assert.Equal(new AppUpdateResult(false), await new AppUpdateService(client(), "1.4.0", endpoint, UserAgent).CheckAsync());

        var prompt = new RecordingPrompt();
        // ClosedPort supplies a port with nothing listening, so the request fails to connect.
        var offline = new AppUpdateChecker(new AppUpdateService(client(), "1.3.2", $"https://127.0.0.1:{StandIn.ClosedPort()}/api/updates", UserAgent), prompt);
        // The failed check returns a result with its third flag set and shows no prompt, rather
        // than throwing.
        Assert.Equal(new AppUpdateResult(false, null, true), await offline.CheckAsync());
        Assert.Empty(prompt.Shown);

        var release = (await new AppUpdateService(client(), "1.3.2", endpoint, UserAgent).CheckAsync()).Release!;
        // The release and its hash are read first, then the served file is replaced, so the
        // downloaded bytes no longer match the announced hash.
        File.WriteAllBytes(Installer, RandomNumberGenerator.GetBytes(300_000));
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => new AppUpdateDownloader(client(), Downloads, UserAgent).DownloadAsync(release));
        Assert.Equal("L'empreinte de l'installateur téléchargé ne correspond pas à la release.", refused.Message);
        // Directory.GetFiles throws if the folder is missing, so this also requires the downloader
        // to have created it; the refused download is not kept.
        Assert.Empty(Directory.GetFiles(Downloads));
    }

    private sealed class RecordingLauncher : IUpdateInstallerLauncher
    {
        public List<DownloadedAppUpdate> Handed { get; } = [];
        public Task InstallAsync(DownloadedAppUpdate update) { Handed.Add(update); return Task.CompletedTask; }
    }

    private sealed class RecordingPrompt : IAppUpdatePrompt
    {
        public List<AppRelease> Shown { get; } = [];
        public Task ShowAsync(AppRelease release) { Shown.Add(release); return Task.CompletedTask; }
    }

    private sealed class ProgramWith(IServiceProvider services, params object[] replacements) : IServiceProvider
    {
        /// <summary>
        /// The first replacement that can be assigned to the requested type wins over the real
        /// container, so replacement order matters if two of them match.
        /// </summary>
        public object? GetService(Type type) => replacements.FirstOrDefault(type.IsInstanceOfType) ?? services.GetService(type);
    }
}
