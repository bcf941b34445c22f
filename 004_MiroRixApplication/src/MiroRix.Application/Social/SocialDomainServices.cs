/*
 * Persistence and orchestration contracts for social publishing. Publications and connected
 * accounts are stored and listed by shop key. Scheduled jobs are enqueued, leased when due, then
 * completed or cancelled by target. The scheduler turns publication requests into scheduled
 * targets that can be cancelled or moved. A registry resolves the publisher for each network, and
 * further contracts cover account discovery, reading recent posts and the interactive connection
 * flow.
 */
namespace MiroRix.Application.Social;

// ================= PERSISTANCE =================

public interface IPublicationRepository
{
    Task<MiroRix.Domain.Social.SocialPublication> GetAsync(Guid id, CancellationToken ct = default);
    /// <summary>La publication qui porte la cible, avec toutes ses cibles.</summary>
    Task<MiroRix.Domain.Social.SocialPublication> GetByTargetAsync(Guid targetId, CancellationToken ct = default);
    Task AddAsync(MiroRix.Domain.Social.SocialPublication publication, CancellationToken ct = default);
    Task UpdateAsync(MiroRix.Domain.Social.SocialPublication publication, CancellationToken ct = default);
    Task<IReadOnlyList<MiroRix.Domain.Social.SocialPublication>> ListByShopAsync(string shopKey, CancellationToken ct = default);
}

public interface ISocialAccountRepository
{
    Task<IReadOnlyList<MiroRix.Domain.Social.SocialAccount>> ListAsync(string shopKey, CancellationToken ct = default);
    Task<MiroRix.Domain.Social.SocialAccount> GetAsync(Guid id, CancellationToken ct = default);
    Task UpsertAsync(MiroRix.Domain.Social.SocialAccount account, CancellationToken ct = default);
    Task RemoveAsync(Guid id, CancellationToken ct = default);
}

public interface IScheduleJobStore
{
    Task EnqueueAsync(MiroRix.Domain.Social.SocialScheduleJob job, CancellationToken ct = default);
    /// <summary>
    /// Takes the current time and a lease length instead of reading a clock, so the caller decides
    /// what counts as due and how long a job stays held. The nullable result lets it report that no
    /// job was handed out.
    /// </summary>
    Task<MiroRix.Domain.Social.SocialScheduleJob?> LeaseNextDueAsync(DateTimeOffset now, TimeSpan lease, CancellationToken ct = default);
    /// <summary>
    /// Records the final ScheduleJobState for a job by its id.
    /// </summary>
    Task CompleteAsync(Guid jobId, MiroRix.Domain.Social.ScheduleJobState state, CancellationToken ct = default);
    /// <summary>
    /// Cancels by target id, which matches IPublicationScheduler.CancelAsync, since that method
    /// also takes a target rather than a publication.
    /// </summary>
    Task CancelByTargetAsync(Guid targetId, CancellationToken ct = default);
}

// ================= ORCHESTRATION =================

/// <summary>Attentes vers le moteur de planification.</summary>
public interface IPublicationScheduler
{
    Task<ScheduleResult> ScheduleAsync(PublicationRequest request, CancellationToken ct = default);
    Task CancelAsync(Guid targetId, CancellationToken ct = default);
    /// <summary>
    /// Moves a target to a new due time and returns a ScheduleResult, as ScheduleAsync does.
    /// </summary>
    Task<ScheduleResult> RescheduleAsync(Guid targetId, DateTimeOffset dueAtUtc, CancellationToken ct = default);
}

/// <summary>Résout le publicateur adapté à un réseau. Différencie simulation et mode réel.</summary>
public interface ISocialPublisherRegistry
{
    /// <summary>
    /// Supports lets a caller check a network before calling For; IsSimulation tells whether the
    /// registry runs in simulation or real mode.
    /// </summary>
    ISocialPublisher For(MiroRix.Domain.Social.SocialNetwork network);
    bool Supports(MiroRix.Domain.Social.SocialNetwork network);
    bool IsSimulation { get; }
}

public interface ISocialAccountDiscovery
{
    /// <summary>
    /// Takes a raw access token rather than a stored account and returns the accounts found for
    /// that network.
    /// </summary>
    Task<IReadOnlyList<DiscoveredAccount>> DiscoverAsync(MiroRix.Domain.Social.SocialNetwork network, string accessToken, CancellationToken ct = default);
}

public interface ISocialFeedReader
{
    Task<IReadOnlyList<SocialPost>> ReadRecentAsync(MiroRix.Domain.Social.SocialAccount account, int limit, CancellationToken ct = default);
}

public interface ISocialConnectionFlow
{
    Task<ConnectionOutcome> ConnectAsync(MiroRix.Domain.Social.SocialNetwork network, CancellationToken ct = default);
}
