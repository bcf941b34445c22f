using MiroRix.Application.Scoring;

namespace MiroRix.Desktop.ViewModels;

/// <summary>Compteurs des cartes d'alertes de la liste des annonces.</summary>
/// <param name="IncompleteTagsCount">Annonces sans titre ou description (vrais manques).</param>
/// <param name="MissingAltTextCount">Annonces où ALT des photos a été vérifié : aucune image avec ALT exploitable (vrai manque).</param>
/// <param name="UnknownAltTextCount">Annonces où l'ALT des photos n'a pas été vérifié (page du site non encore lue par le SEO Monitor).</param>
/// <param name="MissingVideosCount">Annonces où les vidéos ont été vérifiées : aucune vidéo liée (vrai manque).</param>
/// <param name="UnknownVideosCount">Annonces où les vidéos n'ont pas été vérifiées (page du site non encore lue par le SEO Monitor).</param>
/// <param name="UnclearTitlesCount">Annonces dont le titre est descriptif mais sans mot-clé.</param>
public sealed record ListingAttentionCards(
    int IncompleteTagsCount = 0,
    int MissingAltTextCount = 0,
    int UnknownAltTextCount = 0,
    int MissingVideosCount = 0,
    int UnknownVideosCount = 0,
    int UnclearTitlesCount = 0)
{
    /// <summary>Vrai si au moins une annonce a son ALT non vérifié (page non encore lue par le bot).</summary>
    public bool HasUnknownAltText => UnknownAltTextCount > 0;

    /// <summary>Vrai si au moins une annonce a ses vidéos non vérifiées (page non encore lue par le bot).</summary>
    public bool HasUnknownVideos => UnknownVideosCount > 0;

    /// <summary>Texte du statut pour la carte ALT (page non lue par le bot, distinct d'un manque réel).</summary>
    public string AltTextVerificationDisplay => $"À vérifier : {UnknownAltTextCount} annonce(s)";

    /// <summary>Texte du statut pour la carte Vidéos (page non lue par le bot, distinct d'un manque réel).</summary>
    public string VideoVerificationDisplay => $"À vérifier : {UnknownVideosCount} annonce(s)";

    /// <summary>Compte les annonces à attention modérée pour les cartes d'alertes, par catégorie.</summary>
    public static ListingAttentionCards From(IEnumerable<ListingAttention> results)
    {
        // Materialized once so the six counts below share one pass over the source instead of
        // enumerating it six times, which matters for a lazy or one-shot sequence. A null argument
        // throws here, and an empty one yields all-zero cards.
        var list = results.ToList();
        // Each count tests its own flag, so a single listing can add to several cards and the
        // totals need not add up to the number of listings.
        return new ListingAttentionCards(
            IncompleteTagsCount: list.Count(r => r.MissingTags),
            MissingAltTextCount: list.Count(r => r.MissingAltText),
            UnknownAltTextCount: list.Count(r => r.UnknownAltText),
            MissingVideosCount: list.Count(r => r.MissingVideo),
            UnknownVideosCount: list.Count(r => r.UnknownVideo),
            UnclearTitlesCount: list.Count(r => r.UnclearTitle));
    }
}
