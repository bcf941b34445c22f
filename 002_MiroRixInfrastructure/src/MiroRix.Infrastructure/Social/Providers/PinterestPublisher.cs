/*
 * Creates a Pinterest pin by posting a JSON body to the pins endpoint. The image is given as a
 * public URL, and the payload's board, title, text, link and alt text are copied into the body.
 * The same validation, token and public-URL checks as the other publishers run before any request.
 * On success, a pin page URL is built from the returned id. Two private nested classes define the
 * JSON shape, with snake_case names set by JsonPropertyName attributes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Providers;

/// <summary>Pinterest v5 pin publisher: <c>POST /pins</c> with a public <c>image_url</c>.</summary>
public sealed class PinterestPublisher : SocialProviderPublisherBase
{
    public PinterestPublisher(HttpClient http, SocialProviderConfig config, ISocialTokenProvider tokens)
        : base(http, config, tokens)
    {
    }

    public override SocialNetwork Network => SocialNetwork.Pinterest;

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

        // Whitespace-only title or text become null rather than being sent as blank strings.
        // BoardId, Link and AltText are copied as given.
        var body = new PinRequest
        {
            BoardId = payload.BoardId,
            Title = string.IsNullOrWhiteSpace(payload.Title) ? null : payload.Title,
            Description = string.IsNullOrWhiteSpace(payload.Text) ? null : payload.Text,
            Link = payload.Link,
            AltText = payload.AltText,
            MediaSource = new PinMediaSource { Url = imageUrl },
        };

        try
        {
            // The body is serialized with the base class's Json options. The property names come
            // from the attributes on the nested classes.
            using var request = Bearer(HttpMethod.Post, BuildUrl("pins"), token, JsonContent.Create(body, options: Json));
            using var response = await Http.SendAsync(request, ct);
            var (ok, outcome, error, json) = await ReadAsync(response, ct);
            if (!ok)
                return new PublishResult(false, null, null, outcome, error, payload.CorrelationId);

            var pinId = StringField(json, "id");
            // The pin page URL embeds the returned id. With no id, both id and link are null, but
            // the result still counts as a success.
            var link = pinId is null ? null : $"https://www.pinterest.com/pin/{pinId}/";
            return new PublishResult(true, pinId, link, PublishOutcome.Success, null, payload.CorrelationId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it. Only HttpRequestException is mapped
            // to a transient network failure.
            throw;
        }
        catch (HttpRequestException)
        {
            return Fail("network", PublishOutcome.TransientFailure, payload.CorrelationId);
        }
    }

    /// <summary>
    /// Request body for the pins call. BoardId and MediaSource are declared non-null with null! and
    /// are filled by PublishAsync.
    /// </summary>
    private sealed class PinRequest
    {
        [JsonPropertyName("board_id")] public string BoardId { get; set; } = null!;
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("link")] public string? Link { get; set; }
        [JsonPropertyName("alt_text")] public string? AltText { get; set; }
        [JsonPropertyName("media_source")] public PinMediaSource MediaSource { get; set; } = null!;
    }

    private sealed class PinMediaSource
    {
        /// <summary>
        /// Defaults to image_url, so each media source built here marks Url as the place the image
        /// is taken from.
        /// </summary>
        [JsonPropertyName("source_type")] public string SourceType { get; set; } = "image_url";
        [JsonPropertyName("url")] public string Url { get; set; } = null!;
    }
}
