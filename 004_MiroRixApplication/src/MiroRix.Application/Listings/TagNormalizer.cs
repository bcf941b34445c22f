namespace MiroRix.Application.Listings;

/// <summary>
/// Normalisation des tags avant ecriture : les underscore et les espaces
/// multiples ou redondants sont remplaces par un espace simple.
/// </summary>
public static class TagNormalizer
{
    /// <summary>
    /// Longueur maximale autorisee apres normalisation.
    /// </summary>
    public const int MaxLength = 30;

    /// <summary>
    /// Remplace les underscore par des espaces et fusionne les espaces
    /// multiples ou redondants en un seul espace.
    /// </summary>
    public static string Normalize(string value)
        => string.Join(" ", value.Replace('_', ' ').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Normalise une liste de tags : supprime les tags vides apres
    /// normalisation et les doublons (insensible a la casse).
    /// </summary>
    public static List<string> NormalizeMany(IEnumerable<string> tags)
        => tags.Select(Normalize).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
