/*
 * Keeps scheduled publish jobs in the database and moves them from Pending to Leased to a final
 * state. Each method opens its own context from the factory and saves at most once. A job can be
 * leased when it is pending and due, or when it is leased and its lease has expired, so a job
 * whose worker stopped comes back into the queue. CompleteAsync clears the lease and sets the
 * given state. CancelByTargetAsync cancels the pending and leased jobs of one target.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Social;
using MiroRix.Domain.Social;
using MiroRix.Infrastructure.Social.Database;

namespace MiroRix.Infrastructure.Social.Repositories;

/// <summary>The durable scheduler job queue — enqueue / lease-next-due / complete / cancel.</summary>
public sealed class EfScheduleJobStore : IScheduleJobStore
{
    private readonly Func<SocialStudioDbContext> _contextFactory;

    public EfScheduleJobStore(Func<SocialStudioDbContext> contextFactory) => _contextFactory = contextFactory;

    public async Task EnqueueAsync(SocialScheduleJob job, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        db.ScheduleJobs.Add(job);
        await db.SaveChangesAsync(ct);
    }

    public async Task<SocialScheduleJob?> LeaseNextDueAsync(DateTimeOffset now, TimeSpan lease,
        CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        // Normalizes to UTC so that comparisons with DueAtUtc and LeaseUntil use the same offset.
        var nowUtc = now.ToUniversalTime();
        var candidates = await db.ScheduleJobs
            .Where(j => (j.State == ScheduleJobState.Pending && j.DueAtUtc <= nowUtc)
                        || (j.State == ScheduleJobState.Leased && j.LeaseUntil != null && j.LeaseUntil < nowUtc))
            .ToListAsync(ct);

        // Candidates are ordered in memory, and the earliest DueAtUtc wins. An expired lease
        // competes by its original due time. Example: now 10:00 with a 5-minute lease gives
        // LeaseUntil 10:05, and the job can be leased again after 10:05.
        var candidate = candidates.OrderBy(j => j.DueAtUtc).FirstOrDefault();
        if (candidate is null)
            return null;

        candidate.State = ScheduleJobState.Leased;
        candidate.LeaseUntil = nowUtc.Add(lease);
        // AttemptCount counts leases, including re-leases after an expired lease, not successful
        // runs.
        candidate.AttemptCount++;
        try
        {
            await db.SaveChangesAsync(ct);
            return candidate;
        }
        catch (DbUpdateConcurrencyException)
        {
            return null; // another poller raced and won the lease — retry next poll
        }
    }

    public async Task CompleteAsync(Guid jobId, ScheduleJobState state, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        var job = await db.ScheduleJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        // An unknown job id is a silent no-op.
        if (job is not null)
        {
            job.State = state;
            job.LeaseUntil = null;
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task CancelByTargetAsync(Guid targetId, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        var active = await db.ScheduleJobs
            .Where(j => j.TargetId == targetId && (j.State == ScheduleJobState.Pending || j.State == ScheduleJobState.Leased))
            .ToListAsync(ct);
        foreach (var job in active)
            job.State = ScheduleJobState.Cancelled;
        // Nothing is saved when the target has no pending or leased jobs.
        if (active.Count > 0)
            await db.SaveChangesAsync(ct);
    }
}
