using MiroRix.Domain.Social;

namespace MiroRix.Application.Social;

/// <summary>
/// Exécute les jobs de planification arrivés à échéance : chaque job pris à bail publie sa cible,
/// si la cible en est encore à la version planifiée, puis se clôt selon l'état final de la cible.
/// </summary>
public sealed class DuePublicationRunner
{
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(5);

    private readonly IScheduleJobStore _jobs;
    private readonly IPublicationRepository _publications;
    private readonly ISocialAccountRepository _accounts;
    private readonly LocalPublicationScheduler _scheduler;
    private readonly IClock _clock;

    public DuePublicationRunner(IScheduleJobStore jobs, IPublicationRepository publications, ISocialAccountRepository accounts, LocalPublicationScheduler scheduler, IClock clock)
    {
        _jobs = jobs;
        _publications = publications;
        _accounts = accounts;
        _scheduler = scheduler;
        _clock = clock;
    }

    /// <summary>Traite tous les jobs échus ; renvoie le nombre de cibles publiées ou tentées.</summary>
    public async Task<int> RunDueAsync(CancellationToken ct = default)
    {
        var ran = 0;
        while (await _jobs.LeaseNextDueAsync(_clock.UtcNow, Lease, ct) is { } job)
        {
            var publication = await _publications.GetByTargetAsync(job.TargetId, ct);
            var target = publication.Targets.Single(t => t.Id == job.TargetId);
            if (target.Version != job.TargetVersion)
            {
                // Job d'une version remplacée (replanifiée entre-temps).
                await _jobs.CompleteAsync(job.Id, ScheduleJobState.Cancelled, ct);
                continue;
            }

            var account = await _accounts.GetAsync(target.AccountId, ct);
            var accountRef = new AccountRef(target.AccountId, target.Network, account?.ProviderAccountId ?? "", target.BoardId);
            var mediaPaths = target.Media.OrderBy(m => m.Order).Select(m => m.Asset.LocalPath).ToList();
            var request = new PublicationTargetRequest(accountRef, target.Title, target.Text, target.Link ?? "", target.AltText, mediaPaths, target.ScheduledAtUtc, target.TimezoneId);

            await _scheduler.PublishTargetNowAsync(request, target, ct);
            await _publications.UpdateAsync(publication, ct);
            await _jobs.CompleteAsync(job.Id, target.State == PublicationTargetState.Published ? ScheduleJobState.Done : ScheduleJobState.Failed, ct);
            ran++;
        }
        return ran;
    }
}
