/*
 * Scores a listing's media on five rules worth 30 points in all. Each rule reads the Etsy media
 * audit; only the photo count falls back to a local count when the audit has no photo list. When
 * data is unknown, a rule becomes NotEvaluated with zero points instead of failing. When the video
 * list is known to be empty, the video resolution rule becomes NotApplicable, so only video
 * presence is penalised. The rules are added in a fixed order: photo count, photo resolution, alt
 * texts, video presence, video resolution.
 */
using MiroRix.Application.SEO;
using MiroRix.Domain.Scoring;

namespace MiroRix.Application.Scoring;

/// <summary>
/// Score Qualité d'une fiche, distinct du score SEO : photos (quantité,
/// résolution, textes alternatifs) et vidéo (présence, résolution). Barème
/// SEO Studio : photos 10, résolution photos 5, textes alternatifs 5, présence
/// vidéo 5, résolution vidéo 5. Les données médias inconnues (CSV, pas encore
/// de connexion Etsy) sont exclues du dénominateur, sans pénalité.
/// </summary>
public static class ListingQualityScoringService
{
    /// <summary>
    /// Stored in each ScoreResult to name the rule set that produced it.
    /// </summary>
    public const string RulesetVersion = "seo-studio-quality-v1";

    /// <summary>
    /// Marks a rule as applicable but not evaluable, with zero points and the reason given as
    /// advice.
    /// </summary>
    private static ScoreRuleResult NotEvaluated(string id, string label, decimal max, string reason) =>
        new(id, label, max, 0m, Applicable: true, Evaluable: false, Status: RuleStatus.NotEvaluated, Advice: reason);

    /// <summary>
    /// All good gives Pass, some good gives Warning, none gives Blocking; for example, 2 of 3 gives
    /// Warning. Callers only call this with a total above zero.
    /// </summary>
    private static RuleStatus Graded(int good, int total) =>
        good == total ? RuleStatus.Pass : good > 0 ? RuleStatus.Warning : RuleStatus.Blocking;

    /// <summary>
    /// Points in proportion to the good share, rounded to whole points with halves going up: 5 × 1
    /// / 2 = 2.5 gives 3, and 5 × 2 / 3 ≈ 3.33 gives 3.
    /// </summary>
    private static decimal Share(decimal max, int good, int total) =>
        decimal.Round(max * good / total, MidpointRounding.AwayFromZero);

    /// <param name="photoCount">Nombre de photos connues localement (images importées), utilisé quand l'inventaire Etsy manque.</param>
    /// <param name="media">Inventaire photo/vidéo lu sur Etsy, s'il existe.</param>
    public static ScoreResult Evaluate(int? photoCount, ListingMediaAudit? media)
    {
        var rules = new List<ScoreRuleResult>();

        var photos = media?.Photos;
        // The audit's photo list wins over the local count, even when it is empty. The total is
        // null only when both are missing.
        var photoTotal = photos?.Count ?? photoCount;
        // Zero photos is Blocking. At least one photo but fewer than PhotosForFullPoints is
        // Warning.
        rules.Add(photoTotal is { } count
            ? new ScoreRuleResult("PHOTO_COUNT", "Photos · objectif 5 à 7", 10m, ListingMediaPolicy.PhotoPoints(count, 10),
                Applicable: true, Evaluable: true,
                Status: count >= ListingMediaPolicy.PhotosForFullPoints ? RuleStatus.Pass : count > 0 ? RuleStatus.Warning : RuleStatus.Blocking,
                Advice: ListingMediaPolicy.PhotoCountAdvice,
                Evidence: $"{count}/{ListingMediaPolicy.MaximumPhotos}")
            : NotEvaluated("PHOTO_COUNT", "Photos · objectif 5 à 7", 10m,
                "Inventaire photo indisponible. À vérifier après connexion ; aucun point retiré."));

        // Only photos with both dimensions known are counted. An audit with no sized photos is
        // treated as unknown, not as failing.
        var sized = photos?.Where(p => p.Width > 0 && p.Height > 0).ToList() ?? [];
        // Both sides must reach 2000 px, so a 3000 × 1999 photo does not count.
        var adapted = sized.Count(p => p.Width >= 2000 && p.Height >= 2000);
        rules.Add(sized.Count > 0
            ? new ScoreRuleResult("PHOTO_RESOLUTION", "Qualité photo · résolution", 5m, Share(5m, adapted, sized.Count),
                Applicable: true, Evaluable: true, Status: Graded(adapted, sized.Count),
                Advice: "Visez au moins 2000 pixels de largeur et de hauteur. Seules les dimensions connues sont évaluées. La netteté, l’éclairage et la fidélité au produit nécessitent un contrôle visuel distinct.",
                Evidence: $"{adapted}/{sized.Count} ≥ 2000 × 2000 px")
            : NotEvaluated("PHOTO_RESOLUTION", "Qualité photo · résolution", 5m,
                "Dimensions indisponibles : à vérifier après connexion. L’URL seule ne permet pas de noter la résolution, la netteté ou l’éclairage."));

        // A null alt text means it was not retrieved and is excluded. An empty or blank string
        // counts as retrieved but missing.
        var withAlt = photos?.Where(p => p.AltText is not null).ToList() ?? [];
        var usefulAlt = withAlt.Count(p => !string.IsNullOrWhiteSpace(p.AltText));
        rules.Add(withAlt.Count > 0
            ? new ScoreRuleResult("PHOTO_ALT_TEXT", "Textes alternatifs des photos", 5m, Share(5m, usefulAlt, withAlt.Count),
                Applicable: true, Evaluable: true, Status: Graded(usefulAlt, withAlt.Count),
                Advice: "Renseignez un texte alternatif descriptif pour chaque photo. La présence est contrôlée, pas sa pertinence sémantique. Les champs non récupérés sont exclus.",
                Evidence: $"{usefulAlt}/{withAlt.Count} présents")
            : NotEvaluated("PHOTO_ALT_TEXT", "Textes alternatifs des photos", 5m,
                "Champ alt_text non récupéré : à vérifier après connexion. Inconnu ne signifie pas absent."));

        // A null list means unknown. An empty list means the listing is known to have no video,
        // which scores 0 and is Blocking.
        var videos = media?.Videos;
        rules.Add(videos is not null
            ? new ScoreRuleResult("VIDEO_PRESENCE", "Présence d’une vidéo", 5m, videos.Count > 0 ? 5m : 0m,
                Applicable: true, Evaluable: true, Status: videos.Count > 0 ? RuleStatus.Pass : RuleStatus.Blocking,
                Advice: ListingMediaPolicy.VideoCountAdvice,
                Evidence: videos.Count == 0 ? "Aucune vidéo sur Etsy" : $"{videos.Count} vidéo(s) présente(s)")
            : NotEvaluated("VIDEO_PRESENCE", "Présence d’une vidéo", 5m,
                "Inventaire vidéo indisponible : à vérifier après connexion ; aucun point retiré."));

        var sizedVideos = videos?.Where(v => v.Width > 0 && v.Height > 0).ToList() ?? [];
        // The short side decides, so 1920 × 1080 and 1080 × 1920 both count as 1080p.
        var hd = sizedVideos.Count(v => Math.Min(v.Width!.Value, v.Height!.Value) >= 1080);
        // There are three cases. Sized videos are graded. A known-empty list makes this rule not
        // applicable, since presence already took the points off. Otherwise, when the list is
        // unknown or no video has dimensions, the rule is NotEvaluated.
        rules.Add(sizedVideos.Count > 0
            ? new ScoreRuleResult("VIDEO_RESOLUTION", "Qualité vidéo · résolution", 5m, Share(5m, hd, sizedVideos.Count),
                Applicable: true, Evaluable: true, Status: Graded(hd, sizedVideos.Count),
                Advice: "Objectif technique SEO Studio : petit côté d’au moins 1080 pixels. La stabilité, la lumière, le cadrage, la durée et le format doivent être vérifiés séparément.",
                Evidence: $"{hd}/{sizedVideos.Count} en 1080p ou plus")
            : videos is { Count: 0 }
                ? new ScoreRuleResult("VIDEO_RESOLUTION", "Qualité vidéo · résolution", 5m, 0m,
                    Applicable: false, Evaluable: false, Status: RuleStatus.NotApplicable,
                    Advice: "Aucune vidéo à évaluer : ce critère est exclu, seule la présence vidéo est notée.")
                : NotEvaluated("VIDEO_RESOLUTION", "Qualité vidéo · résolution", 5m,
                    "Dimensions vidéo indisponibles : à vérifier après connexion ; aucun point retiré."));

        return new ScoreResult("Score Qualité", rules, RulesetVersion);
    }
}
