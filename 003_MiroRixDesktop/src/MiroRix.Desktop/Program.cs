using Avalonia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.AI;
using MiroRix.Application.Etsy;
using MiroRix.Application.Licensing;
using MiroRix.Application.Listings;
using MiroRix.Application.Media;
using MiroRix.Application.Updates;
using MiroRix.Application.Workspace;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.AI;
using MiroRix.Infrastructure.Database;
using MiroRix.Infrastructure.Database.Repositories;
using MiroRix.Infrastructure.Etsy;
using MiroRix.Infrastructure.Licensing;
using MiroRix.Infrastructure.Logging;
using MiroRix.Infrastructure.Media;
using MiroRix.Infrastructure.Updates;
using MiroRix.Infrastructure.Workspace;
using Serilog;

namespace MiroRix.Desktop;

internal sealed class Program
{
    /// <summary>
    /// Assigned once in Main before the UI starts; until then it is null, so any earlier access
    /// fails with a null reference.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    [STAThread]
    public static void Main(string[] args)
    {
        // Lien profond (launcher `mirorix://`) et instance unique.
        var deepLink = args.FirstOrDefault(a => a.StartsWith("mirorix://", StringComparison.OrdinalIgnoreCase));
        // The using declaration keeps the guard alive until Main returns, including the whole UI
        // run, and disposes it afterwards.
        using var instanceGuard = new SingleInstanceGuard();
        if (!instanceGuard.IsPrimaryInstance)
        {
            if (deepLink is not null)
            {
                // The send result is discarded: the secondary instance exits whether or not
                // delivery worked, and exits silently when it received no link.
                _ = SingleInstanceGuard.TrySendToPrimary(deepLink);
            }

            return;
        }

        // The logger is created only in the primary instance, so a forwarding launch writes no
        // log.
        Log.Logger = LoggerConfig.CreateLogger();

        try
        {
            Services = BuildServiceProvider();

            // The cast to the concrete type is needed because its Handle method is used as the
            // event handler; it throws InvalidCastException if the registration for
            // `IDeepLinkActivation` maps to another class.
            var deepLinks = (DeepLinkActivation)Services.GetRequiredService<IDeepLinkActivation>();
            instanceGuard.ActivationReceived += deepLinks.Handle;
            // The handler is attached before the server starts, so every activation the server
            // raises already has a subscriber.
            instanceGuard.StartServer();
            if (deepLink is not null)
            {
                // A link from this process's own command line goes through the same Handle path as
                // links forwarded by later launches.
                deepLinks.Handle(deepLink);
            }

            // The scoped repositories and `ListingEditService` resolved from this scope are
            // disposed when the block ends.
            using (var startupScope = Services.CreateScope())
            {
                // Migrate must finish before the data migrations below read or write any table.
                using var db = Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
                db.Database.Migrate();
                // WAL : le catalogue se rafraîchit en arrière-plan pendant l'édition.
                db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");

                var listings = startupScope.ServiceProvider.GetRequiredService<IListingRepository>();
                var editService = startupScope.ServiceProvider.GetRequiredService<ListingEditService>();
                // Sync-over-async is used because no UI thread exists yet; each migration
                // completes before the next one starts.
                TagNormalizationMigration.RunAsync(db, listings, editService).GetAwaiter().GetResult();

                // Recalcul du score SEO avec le nouveau modèle.
                var settings = startupScope.ServiceProvider.GetRequiredService<IAppSettingRepository>();
                SeoScoreMigration.RunAsync(listings, settings, editService).GetAwaiter().GetResult();

                // La langue enregistrée s'applique avant l'interface ; un argument explicite prime.
                var languageArgument = args.FirstOrDefault(a => a.StartsWith("--ui-language=", StringComparison.Ordinal));
                // `--ui-language=` is 14 characters long, so `[14..]` keeps only the value:
                // `--ui-language=en` gives "en". A bare `--ui-language=` yields "", which is not
                // null, so the stored setting is skipped. Without either value, null is passed to
                // Initialize.
                var language = languageArgument?[14..]
                    ?? settings.GetAsync("ui_language").GetAwaiter().GetResult();
                MiroRix.Desktop.Localization.UiText.Initialize(language);
            }

            // Social Studio : préparation de la base du module ; un échec (accès au profil restreint)
            // est consigné sans bloquer le démarrage.
            try
            {
                // Resolved from the root provider outside the startup scope; its registration is a
                // singleton.
                Services.GetRequiredService<MiroRix.Infrastructure.Social.SocialStudioModule>().EnsureDatabase();
            }
            catch (Exception socialError)
            {
                Log.Debug(socialError, "Initialisation de la base Social Studio différée (accès profil restreint)");
            }

            // Langue de l'éditeur rich-text, transmise par fonctions injectées.
            MiroRix.Desktop.Controls.EditorLocalization.CurrentLanguage =
                () => MiroRix.Desktop.Localization.UiText.CurrentLanguage;
            // These lambdas read UiText on every call, so a later language change reaches the
            // editor. The table built next maps French text to current-language text; ToDictionary
            // throws ArgumentException if two French entries share the same text.
            MiroRix.Desktop.Controls.EditorLocalization.Translate =
                text => MiroRix.Desktop.Localization.UiText.Translate(text);
            // Table inverse : texte français → texte dans la langue courante.
            MiroRix.Desktop.Controls.EditorLocalization.BuildTranslationTable = () =>
                MiroRix.Desktop.Localization.UiText.GetCatalog("fr")
                    .ToDictionary(p => p.Value, p => MiroRix.Desktop.Localization.UiText.Get(p.Key));

            Log.Information("SEO Studio Desktop démarre");
            // This call blocks until the desktop lifetime ends; the finally block then flushes the
            // logger.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Erreur fatale au démarrage");
            // The exception is rethrown after logging, and the finally block still flushes the log
            // first.
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Each call builds a new, independent container; Main stores the one it builds in `Services`.
    /// </summary>
    internal static IServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();

        // The pool keeps up to 1024 context instances for reuse, and a disposed context goes back
        // to the pool. Every repository below shares this single factory.
        services.AddPooledDbContextFactory<AppDbContext>(
            options => options.UseSqlite(LocalDataPaths.ConnectionString), poolSize: 1024);

        // Social Studio : module autonome, catalogue lu dans la base locale.
        services.AddSingleton<MiroRix.Infrastructure.Social.SocialStudioModule>(_ =>
        {
            // Social Studio data goes under LocalApplicationData/MiroRix, built directly here
            // rather than taken from `LocalDataPaths.DataDirectory`.
            var dataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroRix");
            // Un contexte créé à la demande au moment de l'appel : la source catalogue partage le fichier
            // de la base locale sans devoir connaître le cycle de vie DI du contexte.
            var sourceFactory = () => new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite(LocalDataPaths.ConnectionString).Options);
            var catalogSource = new MiroRix.Infrastructure.Social.Catalog.EtsyCatalogSource(sourceFactory);
            return MiroRix.Infrastructure.Social.SocialStudioModule.CreateLocalSimulation(dataDirectory, catalogSource);
        });

        // Scoped registration gives one repository per scope; the factory it receives is a
        // singleton shared across scopes.
        services.AddScoped<IListingRepository>(sp => new ListingRepository(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>()));
        services.AddScoped<ITemplateRepository>(sp => new TemplateRepository(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>()));
        services.AddScoped<IListingVersionRepository>(sp => new ListingVersionRepository(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>()));
        services.AddScoped<IAppSettingRepository>(sp => new AppSettingRepository(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>()));
        services.AddScoped<MiroRix.Domain.Interfaces.ICompetitorRepository>(sp => new CompetitorRepository(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>()));
        services.AddScoped<CompetitorDiscoveryService>();
        services.AddScoped<MiroRix.Domain.Interfaces.IOrderRepository>(sp => new OrderRepository(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>()));
        services.AddScoped<MiroRix.Domain.Interfaces.ICustomerRepository>(sp => new CustomerRepository(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>()));
        // This singleton receives a factory of plain, non-pooled contexts on the same connection
        // string, so it does not capture the scoped repositories, which a singleton must not hold.
        services.AddSingleton<EtsyOrderSync>(_ => new EtsyOrderSync(
            () => new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite(LocalDataPaths.ConnectionString).Options)));
        services.AddSingleton<MiroRix.Infrastructure.Etsy.EtsyOrderSynchronization>();
        // This service is scoped, so every scope that resolves it gets its own instance.
        services.AddScoped<MiroRix.Desktop.Services.EtsyOrderAutoRefresh>();
        services.AddScoped<CsvListingImportService>();
        services.AddScoped<CsvListingExportService>();
        services.AddScoped<BulkEditService>();
        services.AddScoped<ListingEditService>();
        services.AddScoped<MiroRix.Application.SEO.ListingMediaAuditService>();

        // Mise à jour du logiciel : vérification auprès du site et téléchargement de l'installeur.
        const string UpdateEndpointUrl = "https://updates.example/api/updates";
        const string UpdateUserAgent = "SEO-Studio-Setup";
        services.AddSingleton<IAppUpdateService>(_ => new AppUpdateService(
            new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            typeof(Program).Assembly.GetName().Version!.ToString(3),
            UpdateEndpointUrl,
            UpdateUserAgent));
        services.AddSingleton<TopLevelProvider>();
        // With AllowAutoRedirect off, the downloader receives 3xx responses as they are instead of
        // following them. The 15-minute timeout covers the whole installer download.
        services.AddSingleton<IAppUpdateDownloader>(_ => new AppUpdateDownloader(
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) },
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MiroRix", "Updates"),
            UpdateUserAgent));
        services.AddSingleton<IUpdateInstallerLauncher, WindowsUpdateInstallerLauncher>();
        services.AddSingleton<IAppUpdatePrompt, AppUpdatePromptService>();
        services.AddSingleton<AppUpdateChecker>();
        services.AddSingleton<IFilePickerService, AvaloniaFilePickerService>();
        services.AddSingleton<IDialogService, AvaloniaDialogService>();
        services.AddSingleton<AppNavigator>();

        // Rangement du travail en cours sur le poste (sauvegarde automatique).
        // Dossier propre au poste, pas dans les Documents.
        services.AddSingleton<IWorkspaceStore>(_ => new JsonWorkspaceStore(
            Path.Combine(LocalDataPaths.DataDirectory, "Workspace")));

        // Modules autonomes.
        services.AddSingleton<PriceCalculatorViewModel>();
        services.AddSingleton<KeywordLibraryViewModel>();
        services.AddSingleton<ShopPlannerViewModel>();
        services.AddSingleton<ProfitabilityViewModel>();
        services.AddSingleton<VariantTrackingViewModel>();

        // Connexion Etsy : passerelle cloud, sans redirection automatique.
        services.AddSingleton<IEtsyGateway>(_ => new EtsyGatewayClient(new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
        })
        {
            Timeout = TimeSpan.FromSeconds(110),
        }));

        // Persistance de la session Etsy protégée par l'utilisateur Windows ; ailleurs, le fichier en clair
        // du stand-in (stubs/EtsySessionFileStore), sans protection.
        services.AddSingleton<IEtsySessionStore>(_ => OperatingSystem.IsWindows()
            ? new WindowsEtsySessionStore(Path.Combine(LocalDataPaths.DataDirectory, "Auth", "etsy-session.bin"))
            : new EtsySessionFileStore.PlainFileEtsySessionStore(Path.Combine(LocalDataPaths.DataDirectory, "Auth", "etsy-session.json")));

        // Synchronisation du catalogue Etsy dans la base locale.
        services.AddSingleton<EtsyCatalogSync>(_ => new EtsyCatalogSync(
            () => new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite(LocalDataPaths.ConnectionString).Options)));
        // Navigateur & liens profonds : lancement des pages du compte et du gestionnaire
        // Etsy sur le navigateur du poste, et réception du résultat renvoyé par le site (launcher
        // `mirorix://`, instance unique). L'abonnement à l'instance est fait par Program.Main, pas ici.
        services.AddSingleton<IExternalBrowser, ExternalBrowser>();
        // Main casts this service to `DeepLinkActivation`, so the concrete type registered here
        // must stay that class.
        services.AddSingleton<IDeepLinkActivation, DeepLinkActivation>();

        // Connexion à la boutique.
        services.AddSingleton<ShopConnectionViewModel>();

        // Licence payante + tutoriel d'accueil.
        services.AddSingleton<ILicenseStore>(_ => new WindowsLicenseStore(
            Path.Combine(LocalDataPaths.DataDirectory, "Auth", "license.bin")));
        // A singleton, so one HttpClient and one license store serve the whole app; the remaining
        // arguments are passed as literals.
        services.AddSingleton<ILicenseService>(sp => new LicenseEngine(
            new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            sp.GetRequiredService<ILicenseStore>(),
            // Clé publique de vérification des licences.
            "xLc4UKgDeuK5MZiZplXXeh+b9jnG0rUep6dLmzxVcOo=",
            "MIRORIX",
            null));
        services.AddTransient<LicenseWelcomeViewModel>();
        // The factory lets a consumer create a fresh transient `LicenseWelcomeViewModel` on each
        // call rather than receiving a single instance at construction; it resolves from the
        // provider that built the factory.
        services.AddTransient<Func<LicenseWelcomeViewModel>>(sp =>
            () => sp.GetRequiredService<LicenseWelcomeViewModel>());

        // ViewModels des pages.
        services.AddTransient<MainViewModel>();
        // Transient page view models are created anew on each resolve, unlike the singleton module
        // view models above, which keep their state for the app's lifetime.
        services.AddTransient<ListingsViewModel>();
        services.AddTransient<ListingEditorViewModel>();
        services.AddTransient<BulkEditorViewModel>();
        services.AddTransient<TemplatesViewModel>();
        services.AddTransient<HistoryViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<CompetitorsViewModel>();
        services.AddTransient<OrdersViewModel>();
        services.AddTransient<CustomersViewModel>();

        // Assistant de rédaction (OpenAI).
        services.AddSingleton<AiSessionSettings>();
        // The assistant service owns its own HttpClient with a 95-second timeout, independent of
        // the update and license clients.
        services.AddSingleton<IAiAssistantService>(sp => new OpenAiAssistantService(
            new HttpClient { Timeout = TimeSpan.FromSeconds(95) }));
        services.AddTransient<AiAssistantViewModel>();

        // Traitement des médias via FFmpeg.
        services.AddSingleton<IMediaProcessor>(_ => new FfmpegMediaProcessor());
        services.AddSingleton<IMediaFilePicker, AvaloniaMediaFilePicker>();

        // Photos & Vidéos.
        services.AddSingleton<PhotosViewModel>();
        services.AddSingleton<VideosViewModel>();

        // This root provider is the source of the startup scope in Main and of every singleton.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Used by Main to start the application: platform detection picks the backend, the Inter font
    /// is registered and Avalonia logs go to Trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
