using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Social;
using MiroRix.Application.Social.Simulation;
using MiroRix.Domain.Social;
using MiroRix.Infrastructure.Social.Database;
using MiroRix.Infrastructure.Social.Repositories;

namespace MiroRix.Infrastructure.Social;

/// <summary>
/// Module Social Studio : comptes, catalogue de la boutique, composition, publication et
/// planification, sur sa propre base SQLite (<see cref="SocialDataPaths"/>).
/// </summary>
public sealed class SocialStudioModule
{
    private readonly Func<SocialStudioDbContext> _contextFactory;
    private readonly DuePublicationRunner _runner;
    private readonly IClock _clock = new SystemClock();

    /// <summary>Produits de la boutique.</summary>
    public IProductCatalogSource Catalog { get; }
    public ISocialAccountRepository Accounts { get; }
    /// <summary>Publicateurs par réseau : capacités et validation d'un contenu.</summary>
    public ISocialPublisherRegistry Publishers { get; }
    /// <summary>Publier maintenant, planifier, garder en brouillon ; annuler, replanifier.</summary>
    public IPublicationScheduler Scheduler { get; }
    /// <summary>Historique des publications et état de chaque cible.</summary>
    public IPublicationRepository Publications { get; }

    /// <summary>
    /// Construction order matters: the scheduler needs Publications and the job store, and the
    /// runner reuses that same scheduler, job store and clock.
    /// </summary>
    private SocialStudioModule(Func<SocialStudioDbContext> contextFactory, IProductCatalogSource catalog, ISocialPublisherRegistry publishers)
    {
        _contextFactory = contextFactory;
        Catalog = catalog;
        Publishers = publishers;
        Accounts = new EfSocialAccountRepository(contextFactory);
        Publications = new EfPublicationRepository(contextFactory);
        var jobs = new EfScheduleJobStore(contextFactory);
        var scheduler = new LocalPublicationScheduler(Publications, jobs, publishers, _clock);
        Scheduler = scheduler;
        _runner = new DuePublicationRunner(jobs, Publications, Accounts, scheduler, _clock);
    }

    /// <summary>
    /// Module local en simulation : base <c>Data/socialstudio.db</c> sous le répertoire de données,
    /// publicateurs simulés (<see cref="FakeSocialPublisher"/>), aucun appel réseau.
    /// </summary>
    public static SocialStudioModule CreateLocalSimulation(string dataDirectory, IProductCatalogSource catalog)
    {
        // The options are built once and shared by every context the factory creates.
        var options = new DbContextOptionsBuilder<SocialStudioDbContext>()
            .UseSqlite(SocialDataPaths.ConnectionString(dataDirectory))
            .Options;
        return new SocialStudioModule(() => new SocialStudioDbContext(options), catalog, SocialPublisherRegistry.Simulation());
    }

    /// <summary>Crée la base si elle n'existe pas (le contexte social n'a pas de migrations).</summary>
    public void EnsureDatabase()
    {
        using var db = _contextFactory();
        // EnsureCreated does nothing when the database already exists, so later schema changes are
        // not applied to an existing file.
        db.Database.EnsureCreated();
    }

    /// <summary>
    /// Connexion d'un compte pour la boutique. En simulation, le service de connexion du réseau
    /// (<see cref="Auth.SocialConnectionFlow"/>) n'est pas joint : le compte simulé du réseau est
    /// enregistré, sans jeton — les publicateurs simulés n'en demandent pas.
    /// </summary>
    public async Task<SocialAccount> ConnectAccountAsync(SocialNetwork network, CancellationToken ct = default)
    {
        var shopKey = Catalog.ShopKey;
        // The account id is the simulated prefix plus the upper-cased network name, so each
        // network has exactly one simulated account per shop.
        var providerAccountId = FakeSocialPublisher.SimulatedIdPrefix + network.ToString().ToUpperInvariant();
        // An account already connected for this network and id is reused, so reconnecting updates
        // it instead of adding a duplicate.
        var account = (await Accounts.ListAsync(shopKey, ct)).FirstOrDefault(a => a.Network == network && a.ProviderAccountId == providerAccountId)
            ?? new SocialAccount { Network = network, ShopKey = shopKey, ProviderAccountId = providerAccountId, DisplayName = $"{network} (simulation)" };
        account.State = SocialAccountState.Connected;
        account.LastVerifiedAt = _clock.UtcNow;
        await Accounts.UpsertAsync(account, ct);
        return account;
    }

    /// <summary>Publie les cibles planifiées arrivées à échéance ; renvoie leur nombre.</summary>
    public Task<int> RunDueJobsAsync(CancellationToken ct = default) => _runner.RunDueAsync(ct);

    /// <summary>
    /// The same clock instance is shared by the scheduler, the runner and account connection.
    /// </summary>
    private sealed class SystemClock : IClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
