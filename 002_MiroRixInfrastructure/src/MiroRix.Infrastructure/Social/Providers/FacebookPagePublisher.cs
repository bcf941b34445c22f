/*
 * Publishes one image post to a Facebook Page by posting the image's public URL and a caption as a
 * form to the page's photos endpoint. Checks run in a fixed order: payload validation, then token
 * lookup, then public image URL. Each failed check returns a permanent failure with its own code
 * before any HTTP call is made. The response goes through the base class's ReadAsync, and on
 * failure its outcome and error are passed through unchanged.
 */
using System.Text.Json;
using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Providers;

/// <summary>
/// Facebook Page feed publisher. Image publish via <c>/{page-id}/photos</c> with the
/// public <c>url</c>.
/// </summary>
public sealed class FacebookPagePublisher : SocialProviderPublisherBase
{
    public FacebookPagePublisher(HttpClient http, SocialProviderConfig config, ISocialTokenProvider tokens)
        : base(http, config, tokens)
    {
    }

    public override SocialNetwork Network => SocialNetwork.Facebook;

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

        var caption = payload.Text;
        // The link goes on its own line after the text: Text "Sale" with Link "L" gives "Sale\nL",
        // and blank text gives just "L".
        if (!string.IsNullOrWhiteSpace(payload.Link))
            caption = string.IsNullOrWhiteSpace(caption) ? payload.Link : $"{caption}\n{payload.Link}";

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["url"] = imageUrl,
            ["caption"] = caption ?? string.Empty,
        });

        try
        {
            using var request = Bearer(HttpMethod.Post, BuildUrl($"{payload.Account.ProviderAccountId}/photos"), token, form);
            using var response = await Http.SendAsync(request, ct);
            var (ok, outcome, error, json) = await ReadAsync(response, ct);
            if (!ok)
                return new PublishResult(false, null, null, outcome, error, payload.CorrelationId);

            // post_id is preferred and id is the fallback. If neither is present, the result is
            // still a success with a null identifier.
            var postId = StringField(json, "post_id") ?? StringField(json, "id");
            return new PublishResult(true, postId, null, PublishOutcome.Success, null, payload.CorrelationId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a result, so the caller sees the
            // aborted call. Only HttpRequestException becomes a retryable network failure.
            throw;
        }
        catch (HttpRequestException)
        {
            return Fail("network", PublishOutcome.TransientFailure, payload.CorrelationId);
        }
    }
}
