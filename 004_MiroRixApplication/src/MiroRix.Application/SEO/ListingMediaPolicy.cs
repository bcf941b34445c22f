/*
 * Holds Etsy's photo and video limits, French advice texts, and the scaling that turns a photo
 * count into points.
 */
namespace MiroRix.Application.SEO;

/// <summary>Etsy media presence advice.</summary>
public static class ListingMediaPolicy
{
    public const int MaximumPhotos = 20;
    public const int MaximumVideos = 2;
    public const int PhotosForFullPoints = 5;
    public const string PhotoCountAdvice = "5 à 7 vues utiles suffisent : plein score de quantité dès 5 photos. Etsy accepte jusqu’à 20 photos, sans obligation de remplir tous les emplacements.";
    public const string VideoCountAdvice = "Une vidéo suffit pour obtenir tous les points de présence vidéo. Etsy accepte jusqu’à 2 vidéos ; la seconde est facultative. La pertinence réelle nécessite un visionnage.";

    /// <summary>
    /// Points grow linearly up to 5 photos. For example, with maximumPoints 7, a count of 2 gives
    /// 7×2/5 = 2.8, which rounds to 3. A count of 9 is clamped to 5 and gives 7, and a negative
    /// count gives 0.
    /// </summary>
    public static int PhotoPoints(int count, int maximumPoints) =>
        (int)Math.Round((decimal)maximumPoints * Math.Clamp(count, 0, PhotosForFullPoints) / PhotosForFullPoints,
            MidpointRounding.AwayFromZero);
}

public record QualityIndicator(string Label, string Value, string Help);
