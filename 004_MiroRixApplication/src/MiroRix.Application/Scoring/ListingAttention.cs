using MiroRix.Application.SEO;
using MiroRix.Domain.Scoring;

namespace MiroRix.Application.Scoring;

/// <summary>
/// An objective, data-derived "this listing looks incomplete" signal, computed
/// on demand (never persisted) from already-stored scoring/photo/video data —
/// no new inference, no new fetch. Flags: fewer than 13 valid tags, photo Alt
/// text empty or unknown in offline data, video missing or unknown in offline
/// data, and a computable title rule that isn't passed.
/// </summary>
public sealed record ListingAttention(
    bool MissingTags,
    bool MissingAltText,
    bool UnknownAltText,
    bool MissingVideo,
    bool UnknownVideo,
    bool UnclearTitle)
{
    public static ListingAttention Evaluate(string? title, IReadOnlyList<string>? tags, ListingMediaAudit? media)
    {
        // Tags are tracked only through the TAG_COUNT rule of the scoring
        // engine, so the hint and the score never disagree.
        var detail = EtsySeoScoringService.Evaluate(title, null, tags);
        // Scored without a description, since only TAG_COUNT and title rules are read. The flag is
        // set whenever fewer than 13 valid distinct tags exist, including none.
        var missingTags = detail.Rules.Any(r => r.RuleId == "TAG_COUNT" && r.Status != RuleStatus.Pass);

        // A null AltText means unknown and whitespace means missing, so one photo never sets both
        // flags.
        var missingAlt = media?.Photos?.Any(p => p is not null && p.AltText is not null && string.IsNullOrWhiteSpace(p.AltText)) == true;
        // No media or no photo list counts as unknown, never as missing.
        var unknownAlt = media?.Photos?.Any(p => p is null || p.AltText is null) ?? true;

        // An empty list means missing video. A null list means unknown. The two flags are
        // exclusive.
        var missingVideo = media?.Videos is { Count: 0 };
        var unknownVideo = media?.Videos is null;

        // Only the computable title criteria count for this hint;
        // identity/traits/language (AI-dependent, excluded from the
        // computable denominator) are not user-fixable from this surface and
        // would make the hint permanently true.
        var unclearTitle = detail.Rules.Any(r => r.RuleId.StartsWith("TITLE_", StringComparison.Ordinal) && r.Applicable && r.Evaluable && r.Status != RuleStatus.Pass);

        // Only TITLE_LENGTH and TITLE_REPEAT are evaluable, so UnclearTitle is set by a long or
        // repetitive title, or an empty one.
        return new ListingAttention(missingTags, missingAlt, unknownAlt, missingVideo, unknownVideo, unclearTitle);
    }
}
