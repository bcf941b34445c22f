/*
 * Turns a listing's stored images and an optional media audit into an immutable gallery view-model
 * of photo and video items, with display text on count, resolution and alt-text status. Build
 * merges the two sources, then applies local-media, deletion and alt-text flags through successive
 * `with` copies. Each item accepts an image or video address only if it is an existing local file
 * (when local media is allowed) or an HTTPS address without user info on the etsystatic.com host
 * or one of its subdomains. Delete and alt-text actions are delegates that callers assign; the
 * view-model itself never invokes them.
 */
using MiroRix.Application.SEO;
using MiroRix.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Models;

/// <summary>
/// The flags below are not positional, so they default to false and are set only by Build through
/// `with` copies.
/// </summary>
public record MediaGalleryItem(string? Label, string? ImageUrl, string? VideoUrl, int? Width, int? Height, string? AltText, bool IsVideo, int? LocalImageId = null, long? EtsyImageId = null)
{
    public bool AllowLocalMedia { get; init; }

    public bool CanDelete { get; init; }
    public bool CanEditAltText { get; init; }

    public bool TryImageUri(out Uri? uri)
    {
        uri = null;
        // File.Exists runs on every call, so HasImage, SafeImageUrl and CanEditAltText's input all
        // query the file system each time they are read.
        if (AllowLocalMedia && Uri.TryCreate(ImageUrl, UriKind.Absolute, out var localMedia) && localMedia.IsFile
            && File.Exists(localMedia.LocalPath)) { uri = localMedia; return true; }
        if (!Uri.TryCreate(ImageUrl, UriKind.Absolute, out var remote)
            || remote.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(remote.UserInfo))
        {
            return false;
        }

        if (remote.Host != "etsystatic.com"
            && !remote.Host.EndsWith(".etsystatic.com", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        uri = remote;
        return true;
    }
    public bool HasImage { get { return TryImageUri(out _); } }
    public string? SafeImageUrl
    {
        get
        {
            // A null result means the address failed every rule, so bindings never receive an
            // unchecked URL.
            return TryImageUri(out var uri) ? uri!.ToString() : null;
        }
    }

    public bool QualityKnown { get { return Width is > 0 && Height is > 0; } }
    /// <summary>
    /// The null-forgiving reads are sound because QualityKnown requires both values above 0. A 1920
    /// × 1080 video passes (shorter side 1080), whereas a 2000 × 1999 photo is low.
    /// </summary>
    public bool QualityGood { get { return QualityKnown && (IsVideo ? Math.Min(Width!.Value, Height!.Value) >= 1080 : Width >= 2000 && Height >= 2000); } }
    public bool QualityLow { get { return QualityKnown && !QualityGood; } }
    public string Dimensions { get { return QualityKnown ? $"{Width} × {Height} px" : "Dimensions à récupérer"; } }
    public string QualityLabel { get { return QualityKnown ? QualityGood ? "Résolution adaptée" : "Résolution à améliorer" : "Qualité à vérifier"; } }

    /// <summary>
    /// Null means the alt text was never fetched, while an empty or blank string means it was
    /// fetched and is missing.
    /// </summary>
    public string AltDisplay { get { return AltText is null ? "Alt : à vérifier" : string.IsNullOrWhiteSpace(AltText) ? "Alt : manquant" : "Alt : présent"; } }

    public string Help => IsVideo
        ? UiText.Translate("La qualité technique porte sur la résolution connue (petit côté ≥ 1080 px). Vérifiez séparément netteté, lumière, stabilité et durée.")
        : UiText.Translate("Résolution conseillée : au moins 2000 × 2000 px. Netteté et éclairage restent à vérifier visuellement. ") + (string.IsNullOrWhiteSpace(AltText)
            ? UiText.Translate("Le texte alternatif n’est pas renseigné ou n’a pas encore été récupéré.")
            : UiText.Translate("Texte alternatif : ") + AltText);

    public bool CanOpenVideo => IsVideo && TryVideoUri(out _);

    /// <summary>
    /// Applies the same acceptance rules as TryImageUri, but to VideoUrl.
    /// </summary>
    public bool TryVideoUri(out Uri? uri)
    {
        uri = null;
        if (AllowLocalMedia && Uri.TryCreate(VideoUrl, UriKind.Absolute, out var localMedia) && localMedia.IsFile
            && File.Exists(localMedia.LocalPath)) { uri = localMedia; return true; }
        if (!Uri.TryCreate(VideoUrl, UriKind.Absolute, out var remote)
            || remote.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(remote.UserInfo))
        {
            return false;
        }

        if (remote.Host != "etsystatic.com"
            && !remote.Host.EndsWith(".etsystatic.com", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        uri = remote;
        return true;
    }
}

public partial class ListingMediaGalleryVm : ObservableObject
{
    [ObservableProperty] private string statusMessage = "";
    public Func<MediaGalleryItem, Task>? DeletePhotoAsync { get; set; }
    public Func<MediaGalleryItem, Task>? DeleteVideoAsync { get; set; }
    public Func<MediaGalleryItem, string, Task>? UpdateAltTextAsync { get; set; }
    public bool PhotosFromApi { get; init; }
    public bool VideosKnown { get; init; }
    public string PhotoCountDisplay { get { return UiText.Translate($"Photos ({Photos.Count}/20)") + (PhotosFromApi ? "" : UiText.Translate(" · importées")); } }
    public string VideoCountDisplay { get { return VideosKnown ? $"Vidéos ({Videos.Count}/2)" : "Vidéos · inventaire à récupérer"; } }
    public string PhotoEmptyDisplay { get { return PhotosFromApi ? "Aucune photo sur la fiche synchronisée." : "Aucune photo importée. L’inventaire complet sera récupéré après connexion."; } }
    public bool NoPhotos { get { return Photos.Count == 0; } }
    public bool NoVideos { get { return VideosKnown && Videos.Count == 0; } }
    public bool VideosUnknown { get { return !VideosKnown; } }
    /// <summary>
    /// With photos of 2400 × 2400, 800 × 600 and unknown size, this gives "1/2 … · 1 à vérifier".
    /// An empty list also takes the first branch, because All is true for no elements.
    /// </summary>
    public string PhotoQualityDisplay { get { return Photos.All(p => !p.QualityKnown) ? "Qualité technique à vérifier (dimensions indisponibles)" : $"{Photos.Count(p => p.QualityGood)}/{Photos.Count(p => p.QualityKnown)} résolutions adaptées · {Photos.Count(p => !p.QualityKnown)} à vérifier"; } }
    public string VideoQualityDisplay { get { return !VideosKnown ? "Présence et qualité disponibles après connexion" : Videos.Count == 0 ? "Aucune vidéo à évaluer" : Videos.All(v => !v.QualityKnown) ? "Qualité technique à vérifier (dimensions indisponibles)" : $"{Videos.Count(v => v.QualityGood)}/{Videos.Count(v => v.QualityKnown)} résolutions adaptées · {Videos.Count(v => !v.QualityKnown)} à vérifier"; } }

    public static ListingMediaGalleryVm Build(IReadOnlyList<ListingImage> images, ListingMediaAudit? audit, bool allowDeletion = false, bool allowLocalMedia = false)
    {
        // Without audit photos, items carry only the stored URL and local id. With them, the
        // audit's order sets labels and supplies sizes, alt text and remote ids.
        var photos = audit?.Photos is null
            ? images.Select((p, i) => new MediaGalleryItem($"Photo {i + 1}", p.Url, null, null, null, null, false, p.Id)).ToList()
            : audit.Photos.Select((p, i) =>
            {
                // Matches a stored image by URL. When the audit has no URL, it falls back to the
                // same position, so the third audit photo takes images[2], or nothing if there are
                // fewer images.
                var existing = p.Url is null ? images.ElementAtOrDefault(i) : images.FirstOrDefault(image => image.Url == p.Url);
                return new MediaGalleryItem($"Photo {i + 1}", p.Url ?? existing?.Url, null, p.Width, p.Height,
                    p.AltText, false, existing?.Id, p.EtsyImageId);
            }).ToList();
        // The thumbnail becomes the displayed image, and the remote video id fills the EtsyImageId
        // slot.
        var videos = audit?.Videos?.Select((v, i) => new MediaGalleryItem(
            $"Vidéo {i + 1}", v.ThumbnailUrl, v.Url, v.Width, v.Height, null, true, null, v.EtsyVideoId)).ToList() ?? new List<MediaGalleryItem>();
        photos = photos.Select(p => p with { AllowLocalMedia = allowLocalMedia }).ToList();
        videos = videos.Select(v => v with { AllowLocalMedia = allowLocalMedia }).ToList();
        // Runs after AllowLocalMedia is applied because HasImage depends on it. Without that
        // order, local file URIs would always fail and alt-text editing would be disabled.
        photos = photos.Select(p => p with
        {
            CanDelete = allowDeletion && (p.LocalImageId is not null || p.EtsyImageId is not null),
            CanEditAltText = allowDeletion && p.EtsyImageId is not null && p.HasImage
        }).ToList();
        // Because of how videos are built, deletion depends on the remote video id stored in
        // EtsyImageId.
        videos = videos.Select(v => v with { CanDelete = allowDeletion && v.EtsyImageId is not null }).ToList();
        // Knowledge comes from whether the audit lists are null, so an empty list still counts as
        // known and shows the "none" messages.
        return new ListingMediaGalleryVm { Photos = photos, Videos = videos, PhotosFromApi = audit?.Photos is not null, VideosKnown = audit?.Videos is not null };
    }

    public List<MediaGalleryItem> Photos { get; init; } = new();
    public List<MediaGalleryItem> Videos { get; init; } = new();
}
