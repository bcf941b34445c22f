/*
 * Turns Etsy listing or video JSON into a per-listing media snapshot, stores it as a serialized
 * setting, and reads it back. FromEtsyJson and FromEtsyVideosJson parse responses with the
 * Dimension, DimensionLong, Text and IsActiveVideo helpers. UpdateAsync writes the snapshot under
 * the key "listing:{id}:media-audit" and then returns the result of a rescore. LoadAsync reads
 * that same key, so both key strings must stay identical.
 */
using System.Text.Json;
using MiroRix.Application.Listings;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Application.SEO;

/// <summary>Photo and video metadata captured from the Etsy API.</summary>
public record ListingMediaAudit
{
    public List<PhotoAudit> Photos { get; init; } = [];
    public List<VideoAudit> Videos { get; init; } = [];
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;
    public string Source { get; init; } = "Etsy API";
    public string? ListingType { get; init; }
}

public sealed class ListingMediaAuditService(IAppSettingRepository settings, ListingEditService editor)
{
    public static async Task<ListingMediaAudit?> LoadAsync(IAppSettingRepository settings, int listingId)
    {
        // A missing repository returns null instead of throwing.
        if (settings is null) return null;
        var raw = await settings.GetAsync($"listing:{listingId}:media-audit");
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Stored JSON that cannot be parsed is treated like a snapshot that was never saved.
        try { return JsonSerializer.Deserialize<ListingMediaAudit>(raw); }
        catch (JsonException) { return null; }
    }

    public async Task<MiroRix.Application.Scoring.ListingAuditResult> UpdateAsync(int listingId, ListingMediaAudit media)
    {
        // The snapshot is written before the rescore is requested, and the rescore result is
        // passed straight back.
        await settings.SetAsync($"listing:{listingId}:media-audit", JsonSerializer.Serialize(media));
        return await editor.RescoreAsync(listingId);
    }

    public static ListingMediaAudit FromEtsyJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        List<PhotoAudit>? photos = null;
        List<VideoAudit>? videos = null;

        // Photos are read from "images", or from "results" if "images" is absent. If the value is
        // not an array, photos stays null.
        if ((root.TryGetProperty("images", out var images) || root.TryGetProperty("results", out images))
            && images.ValueKind == JsonValueKind.Array)
            photos = images.EnumerateArray().Select(p => new PhotoAudit(
                Dimension(p, "full_width"), Dimension(p, "full_height"),
                p.TryGetProperty("alt_text", out var alt) ? alt.ValueKind == JsonValueKind.String ? alt.GetString() : string.Empty : null,
                Text(p, "url_fullxfull") ?? Text(p, "url_570xN"),
                DimensionLong(p, "listing_image_id"),
                Text(p, "url_170x135") ?? Text(p, "url_75x75")
            )).ToList();

        if (root.TryGetProperty("videos", out var vs) && vs.ValueKind == JsonValueKind.Array)
            videos = vs.EnumerateArray().Where(IsActiveVideo).Take(ListingMediaPolicy.MaximumVideos).Select(v => new VideoAudit(
                Dimension(v, "width"), Dimension(v, "height"), Text(v, "video_url"), Text(v, "thumbnail_url"), DimensionLong(v, "video_id")
            )).ToList();

        // The listing type comes from "listing_type", with "type" as the fallback.
        return new ListingMediaAudit { Photos = photos, Videos = videos, ListingType = Text(root, "listing_type") ?? Text(root, "type") };
    }

    static long? DimensionLong(JsonElement item, string name) =>
        item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var value) && value > 0 ? value : null;

    /// <summary>
    /// Zero, negative, non-numeric, or out-of-range values give null. For example, 0 gives null,
    /// and 3000000000 does not fit in an int, so it also gives null.
    /// </summary>
    internal static int? Dimension(JsonElement item, string name) =>
        item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value) && value > 0 ? value : null;

    internal static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// A video with no "video_state" counts as active. A video with a non-string state, or any
    /// state other than "active", is excluded.
    /// </summary>
    static bool IsActiveVideo(JsonElement item) =>
        !item.TryGetProperty("video_state", out var state) || state.ValueKind == JsonValueKind.String && state.GetString() == "active";

    /// <summary>
    /// Only the "results" array is read, so Photos keeps its empty default. Videos falls back to an
    /// empty list when "results" is missing.
    /// </summary>
    public static ListingMediaAudit FromEtsyVideosJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        List<VideoAudit>? videos = null;
        if (doc.RootElement.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
            videos = results.EnumerateArray().Where(IsActiveVideo).Take(ListingMediaPolicy.MaximumVideos).Select(v => new VideoAudit(
                Dimension(v, "width"), Dimension(v, "height"), Text(v, "video_url"), Text(v, "thumbnail_url"), DimensionLong(v, "video_id")
            )).ToList();
        return new ListingMediaAudit { Videos = videos ?? [] };
    }
}

public record PhotoAudit(int? Width = null, int? Height = null, string? AltText = null, string? Url = null,
    long? EtsyImageId = null, string? ThumbnailUrl = null);
public record VideoAudit(int? Width = null, int? Height = null, string? Url = null, string? ThumbnailUrl = null, long? EtsyVideoId = null);
