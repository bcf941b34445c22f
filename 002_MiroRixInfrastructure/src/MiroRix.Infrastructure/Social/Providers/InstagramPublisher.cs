/*
 * Publishes an image to Instagram in three HTTP calls that share one token and one account id.
 * First a media container is created from the public image URL and the text, then its status is
 * polled, then the container is published. The same validation, token and public-URL checks as the
 * other publishers run first and return permanent failures before any request. A failed read at
 * any step ends the method with that step's outcome and error. A network exception at any step
 * becomes a transient failure.
 */
using System.Text.Json;
using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Providers;

/// <summary>
/// Instagram Graph API publisher. Two explicit steps: (1) create a media container with
/// the public <c>image_url</c>; (2) poll container status until <c>FINISHED</c>, then publish it.
/// The container-then-publish flow and the status-poll wait are the documented IG Content Publishing
/// contract.
/// </summary>
public sealed class InstagramPublisher : SocialProviderPublisherBase
{
    /// <summary>
    /// Wait inserted between status polls. The first poll runs at once, so with the defaults (2
    /// seconds, 10 polls) there are at most nine waits, about 18 seconds, before a timeout.
    /// </summary>
    private readonly TimeSpan _pollDelay;
    /// <summary>
    /// Upper bound on status requests. If the last allowed request is still unresolved, the method
    /// ends with a transient timeout instead of publishing.
    /// </summary>
    private readonly int _maxPolls;

    public InstagramPublisher(HttpClient http, SocialProviderConfig config, ISocialTokenProvider tokens,
        TimeSpan? pollDelay = null, int maxPolls = 10)
        : base(http, config, tokens)
    {
        _pollDelay = pollDelay ?? TimeSpan.FromSeconds(2);
        _maxPolls = maxPolls;
    }

    public override SocialNetwork Network => SocialNetwork.Instagram;

    public override async Task<PublishResult> PublishAsync(PublishPayload payload, CancellationToken ct = default)
    {
        var validation = await ValidateAsync(payload, ct);
        if (!validation.IsValid)
            return Fail(validation.Issues.FirstOrDefault(i => i.IsBlocking)?.Code ?? "validation", PublishOutcome.PermanentFailure, payload.CorrelationId);

        var token = await GetTokenAsync(payload.Account, ct);
        if (string.IsNullOrEmpty(token))
            return Fail("auth.no-token", PublishOutcome.PermanentFailure, payload.CorrelationId);

        var imageUrl = PublicImageUrl(payload);
        if (imageUrl is null)
            return Fail("media.not-public", PublishOutcome.PermanentFailure, payload.CorrelationId);

        var igUserId = payload.Account.ProviderAccountId;

        try
        {
            // Step 1 — create the media container.
            var createForm = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["image_url"] = imageUrl,
                ["caption"] = payload.Text ?? string.Empty,
            });
            string? containerId;
            using (var create = Bearer(HttpMethod.Post, BuildUrl($"{igUserId}/media"), token, createForm))
            using (var createResponse = await Http.SendAsync(create, ct))
            {
                var (ok, outcome, error, json) = await ReadAsync(createResponse, ct);
                if (!ok)
                    return new PublishResult(false, null, null, outcome, error, payload.CorrelationId);
                // A success response without an id leaves containerId null. That case is reported
                // below as a permanent bad-request failure, because there is nothing to poll or
                // publish.
                containerId = StringField(json, "id");
            }

            if (containerId is null)
                return Fail("http.bad-request", PublishOutcome.PermanentFailure, payload.CorrelationId);

            // Step 2 — poll container status until FINISHED.
            for (var attempt = 0; attempt < _maxPolls; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(_pollDelay, ct);

                // Requests only status_code for the container. FINISHED breaks out to publish and
                // ERROR is permanent. Any other value, including a missing field, falls through to
                // the next attempt.
                using var status = Bearer(HttpMethod.Get, BuildUrl($"{containerId}?fields=status_code"), token, null);
                using var statusResponse = await Http.SendAsync(status, ct);
                var (ok, outcome, error, json) = await ReadAsync(statusResponse, ct);
                if (!ok)
                    return new PublishResult(false, null, null, outcome, error, payload.CorrelationId);

                var code = StringField(json, "status_code");
                if (code == "FINISHED")
                    break;
                if (code == "ERROR")
                    return Fail("ig.container-error", PublishOutcome.PermanentFailure, payload.CorrelationId);
                // IN_PROGRESS / EXPIRED → keep polling; EXPIRED never resolves, so bound the loop.
                if (attempt == _maxPolls - 1)
                    return Fail("ig.container-timeout", PublishOutcome.TransientFailure, payload.CorrelationId);
            }

            // Step 3 — publish the container.
            var publishForm = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["creation_id"] = containerId,
            });
            // creation_id hands the finished container to media_publish. The id in the reply is
            // the published media's id and may be null even when the call succeeds.
            using var publish = Bearer(HttpMethod.Post, BuildUrl($"{igUserId}/media_publish"), token, publishForm);
            using var publishResponse = await Http.SendAsync(publish, ct);
            var (publishOk, publishOutcome, publishError, publishJson) = await ReadAsync(publishResponse, ct);
            if (!publishOk)
                return new PublishResult(false, null, null, publishOutcome, publishError, payload.CorrelationId);

            var mediaId = StringField(publishJson, "id");
            return new PublishResult(true, mediaId, null, PublishOutcome.Success, null, payload.CorrelationId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including during the delay between polls, propagates as an exception
            // rather than becoming a result.
            throw;
        }
        catch (HttpRequestException)
        {
            return Fail("network", PublishOutcome.TransientFailure, payload.CorrelationId);
        }
    }
}
