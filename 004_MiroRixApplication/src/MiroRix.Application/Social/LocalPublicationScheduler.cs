/*
 * Records a social publication and its per-account targets, then publishes targets now, queues a
 * timed job for each, or leaves them as drafts. Media assets are built once per path and shared
 * across the request's targets. The publication is stored before any publishing or queuing, and it
 * is updated again after each immediate publish. Cancel and reschedule first drop a target's
 * queued jobs and then change its stored state. Rescheduling raises the target's version so that
 * the new job is tied to that version.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MiroRix.Domain.Social;

namespace MiroRix.Application.Social;

/// <summary>
/// Service de planification : enregistre la publication, crée ses cibles, puis soit publie immédiatement,
/// soit enfile un job de planification. Ne dépend que d'interfaces standard — aucun composant graphique.
/// </summary>
public sealed class LocalPublicationScheduler : IPublicationScheduler
{
    private readonly IPublicationRepository _publications;
    private readonly IScheduleJobStore _jobs;
    private readonly ISocialPublisherRegistry _publishers;
    private readonly IClock _clock;

    public LocalPublicationScheduler(IPublicationRepository publications, IScheduleJobStore jobs, ISocialPublisherRegistry publishers, IClock clock)
    {
        _publications = publications;
        _jobs = jobs;
        _publishers = publishers;
        _clock = clock;
    }

    public async Task<ScheduleResult> ScheduleAsync(PublicationRequest request, CancellationToken ct = default)
    {
        // An empty target list fails before anything is stored or queued.
        if (request.Targets.Count == 0)
            return ScheduleResult.Fail("Aucune cible sélectionnée.");

        var snapshot = request.ProductSnapshot;
        // A missing product snapshot leaves all product fields null, and a blank internal title
        // becomes "Publication".
        var publication = new SocialPublication
        {
            ShopKey = request.ShopKey,
            ProductId = request.ProductId,
            InternalTitle = string.IsNullOrWhiteSpace(request.InternalTitle) ? "Publication" : request.InternalTitle,
            ProductTitle = snapshot?.Title,
            ProductUrl = snapshot?.PublicUrl,
            ProductPrice = snapshot?.Price,
            ProductCurrency = snapshot?.Currency,
        };

        // Keys ignore case, so "A.png" and "a.PNG" in any targets of one request share a single
        // asset and its Id.
        var assetsByPath = new Dictionary<string, SocialMediaAsset>(StringComparer.OrdinalIgnoreCase);
        var jobsToEnqueue = new List<SocialScheduleJob>();
        var targetsToPublish = new List<(PublicationTargetRequest Request, SocialPublicationTarget Target)>();

        foreach (var targetRequest in request.Targets)
        {
            var target = new SocialPublicationTarget
            {
                PublicationId = publication.Id,
                AccountId = targetRequest.Account.AccountId,
                Network = targetRequest.Account.Network,
                BoardId = targetRequest.Account.BoardId,
                Title = targetRequest.Title,
                Text = targetRequest.Text,
                Link = targetRequest.Link,
                AltText = targetRequest.AltText,
                ScheduledAtUtc = targetRequest.ScheduledAtUtc,
                TimezoneId = targetRequest.TimezoneId,
            };

            // Media order restarts for each target, so three paths give orders 0, 1 and 2.
            var order = 0;
            foreach (var path in targetRequest.MediaPaths)
            {
                if (!assetsByPath.TryGetValue(path, out var asset))
                {
                    asset = BuildAsset(request.ShopKey, path);
                    assetsByPath[path] = asset;
                }
                target.Media.Add(new SocialTargetMedia { TargetId = target.Id, AssetId = asset.Id, Asset = asset, Order = order++ });
            }

            // PublishNow takes precedence, so a target that has a ScheduledAtUtc is still
            // published at once and gets no job.
            if (request.PublishNow)
            {
                targetsToPublish.Add((targetRequest, target));
            }
            else if (targetRequest.ScheduledAtUtc is { } dueAt)
            {
                target.State = PublicationTargetState.Scheduled;
                // The job records the target's current version, and its due time is normalised to
                // UTC.
                jobsToEnqueue.Add(new SocialScheduleJob { TargetId = target.Id, TargetVersion = target.Version, DueAtUtc = dueAt.ToUniversalTime() });
            }
            else
            {
                target.State = PublicationTargetState.Draft;
            }

            publication.Targets.Add(target);
        }

        // Storing first lets the later updates and jobs refer to a publication that already
        // exists.
        await _publications.AddAsync(publication, ct);
        foreach (var (pendingRequest, pendingTarget) in targetsToPublish)
        {
            try
            {
                await PublishTargetNowAsync(pendingRequest, pendingTarget, ct);
            }
            finally
            {
                // This update runs in finally with CancellationToken.None, so the target's state
                // is saved even when the publish is cancelled and rethrows. The exception still
                // stops the loop, and later targets and all jobs are then skipped.
                await _publications.UpdateAsync(publication, CancellationToken.None);
            }
        }
        foreach (var job in jobsToEnqueue)
            await _jobs.EnqueueAsync(job, ct);

        // Success here means stored and queued: targets that failed to publish still have their
        // ids returned.
        return new ScheduleResult(true, publication.Id, [.. publication.Targets.Select(t => t.Id)]);
    }

    public async Task CancelAsync(Guid targetId, CancellationToken ct = default)
    {
        // Queued jobs are cancelled before the state change, so none remains pending for a
        // cancelled target.
        await _jobs.CancelByTargetAsync(targetId, ct);
        var publication = await _publications.GetByTargetAsync(targetId, ct);
        // Single throws if the publication does not hold exactly one target with this id.
        publication.Targets.Single(t => t.Id == targetId).State = PublicationTargetState.Cancelled;
        await _publications.UpdateAsync(publication, ct);
    }

    public async Task<ScheduleResult> RescheduleAsync(Guid targetId, DateTimeOffset dueAtUtc, CancellationToken ct = default)
    {
        await _jobs.CancelByTargetAsync(targetId, ct);
        // Nouvelle version de la cible : un job par version (index unique TargetId, TargetVersion).
        var publication = await _publications.GetByTargetAsync(targetId, ct);
        var target = publication.Targets.Single(t => t.Id == targetId);
        target.Version++;
        target.State = PublicationTargetState.Scheduled;
        target.ScheduledAtUtc = dueAtUtc;
        await _publications.UpdateAsync(publication, ct);
        // A job that was version 1 is replaced by one tagged version 2, which matches the stored
        // target.
        await _jobs.EnqueueAsync(new SocialScheduleJob { TargetId = targetId, TargetVersion = target.Version, DueAtUtc = dueAtUtc.ToUniversalTime() }, ct);
        // Only the target id is returned and the publication id is null.
        return new ScheduleResult(true, null, [targetId]);
    }

    internal async Task PublishTargetNowAsync(PublicationTargetRequest request, SocialPublicationTarget target, CancellationToken ct)
    {
        // An unsupported network is marked NeedsReconnect without recording a publish attempt.
        if (!_publishers.Supports(target.Network))
        {
            target.State = PublicationTargetState.NeedsReconnect;
            target.LastErrorCode = "provider.unavailable";
            return;
        }

        target.State = PublicationTargetState.Publishing;
        // The "N" format gives 32 hex digits, and the same id goes in both the payload and the
        // attempt.
        var correlationId = Guid.NewGuid().ToString("N");
        var payload = new PublishPayload(target.Network, request.Account, target.Title, target.Text, target.Link, target.AltText, request.MediaPaths, target.BoardId, correlationId);

        var attempt = new SocialPublishAttempt { TargetId = target.Id, Number = 1, StartedAt = _clock.UtcNow, CorrelationId = correlationId };
        PublishResult result;
        try
        {
            result = await _publishers.For(target.Network).PublishAsync(payload, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates with no attempt recorded, and the target stays in
            // Publishing.
            throw;
        }
        catch
        {
            // Any other exception records the attempt as Unknown and sets UnknownOutcome, and the
            // remote fields and error code are left unchanged.
            attempt.Outcome = PublishOutcome.Unknown;
            attempt.CompletedAt = _clock.UtcNow;
            target.Attempts.Add(attempt);
            target.State = PublicationTargetState.UnknownOutcome;
            return;
        }

        attempt.Outcome = result.Outcome;
        attempt.CompletedAt = _clock.UtcNow;
        target.Attempts.Add(attempt);

        // A permanent failure whose error code IsAuth accepts becomes NeedsReconnect, and any
        // unlisted outcome becomes UnknownOutcome.
        target.State = result.Outcome switch
        {
            PublishOutcome.Success => PublicationTargetState.Published,
            PublishOutcome.TransientFailure => PublicationTargetState.RetryPending,
            PublishOutcome.PermanentFailure when SocialErrorCodes.IsAuth(result.ErrorCode) => PublicationTargetState.NeedsReconnect,
            PublishOutcome.PermanentFailure => PublicationTargetState.Failed,
            _ => PublicationTargetState.UnknownOutcome,
        };
        // These fields are overwritten from the result even on failure, so earlier values can be
        // replaced by null.
        target.RemoteId = result.RemoteId;
        target.RemoteUrl = result.RemoteUrl;
        target.LastErrorCode = result.ErrorCode;
    }

    private static SocialMediaAsset BuildAsset(string shopKey, string path)
    {
        // The hash is taken from the path's UTF-8 bytes, not the file contents, and keeps the
        // first 16 hex characters of the SHA-256 digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..16];
        // The extension is lowercased, so ".PNG" maps to image/png, and a missing or unlisted
        // extension falls back to application/octet-stream.
        var mimeType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "application/octet-stream",
        };
        return new SocialMediaAsset { OwnerKey = shopKey, Hash = hash, MimeType = mimeType, LocalPath = path };
    }
}
