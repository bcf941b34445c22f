/*
 * Runs a four-step alt-text tutorial and summarises the alt-text state of a gallery's photos.
 * Previous and Next move Step within 0 to 3, and OnStepChanged re-announces every property that
 * reads Step. Counts, summary and editability text are computed on demand from Photos, which
 * raises no notification itself, so callers call Refresh after changing it. Verify turns the same
 * counts into a one-off message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Desktop.Models;

namespace MiroRix.Desktop.ViewModels;

public partial class AltTextTutorialViewModel : ViewModelBase
{
    /// <summary>
    /// Indexed directly by Step, so its four entries must stay aligned with Bodies and with the
    /// 0-to-3 range that CanNext enforces.
    /// </summary>
    private static readonly string[] Titles =
    [
        "À quoi sert le texte alternatif ?",
        "Repérez les photos concernées",
        "Décrivez ce que montre l’image",
        "Vérifiez les textes renseignés"
    ];

    private static readonly string[] Bodies =
    [
        "Le texte alternatif décrit une photo pour les personnes qui ne peuvent pas la voir. Il aide aussi les moteurs à comprendre l’image. Sa présence seule ne garantit pas un meilleur classement.",
        "La galerie indique pour chaque photo si le texte est présent, absent ou à vérifier. Un champ non récupéré ne signifie pas forcément qu’il est vide.",
        "Décrivez simplement les éléments visibles et utiles : type d’objet, couleur, forme ou détail distinctif visible. Exemple fictif : « Bracelet en perles bleues, porté au poignet ». N’ajoutez pas de matière ou de propriété que vous ne pouvez pas confirmer sur l’image.",
        "Pour une photo Etsy modifiable dans la galerie, ouvrez l’icône de crayon, saisissez le texte et enregistrez. L’application remplace la photo sur Etsy pour envoyer le texte alternatif : vérifiez la confirmation avant de continuer. Les photos importées d’un CSV ne peuvent pas être modifiées ici."
    ];

    [ObservableProperty] private int _step;
    public IReadOnlyList<MediaGalleryItem> Photos { get; set; } = Array.Empty<MediaGalleryItem>();
    [ObservableProperty] private string _verification = "";

    public string Heading => Titles[Step];
    public bool IsDemoMode { get; set; }

    /// <summary>
    /// On the last step in demo mode, Body describes the local demo copy instead. IsDemoMode raises
    /// no notification, so the switch appears only when Body is next re-read.
    /// </summary>
    public string Body => IsDemoMode && Step == 3
        ? "Utilisez le crayon de la galerie pour décrire la photo. Enregistrer modifie uniquement la copie locale de démonstration. Le fichier original et la boutique sont conservés."
        : Bodies[Step];

    public string Progress => $"Étape {Step + 1} / 4 · Textes alternatifs absents";
    public bool CanPrevious => Step > 0;
    public bool CanNext => Step < 3;
    public bool IsVerificationStep => Step == 3;
    /// <summary>
    /// Null AltText counts as unknown and blank text as a confirmed absence, so KnownCount is
    /// MissingCount plus PresentCount. For the values null, "" and "Bracelet", this gives 2 known,
    /// 1 missing, 1 present and 1 unknown.
    /// </summary>
    public int KnownCount => Photos.Count(p => p.AltText is not null);
    public int MissingCount => Photos.Count(p => p.AltText is not null && string.IsNullOrWhiteSpace(p.AltText));
    public int PresentCount => Photos.Count(p => !string.IsNullOrWhiteSpace(p.AltText));
    public int UnknownCount => Photos.Count(p => p.AltText is null);

    public string Summary => Photos.Count == 0
        ? "Aucune photo disponible dans cette galerie."
        : $"{MissingCount} texte(s) absent(s) confirmé(s) · {PresentCount} présent(s) · {UnknownCount} à vérifier.";

    public bool HasEditablePhoto => Photos.Any(p => p.CanEditAltText);

    public string Editability => HasEditablePhoto
        ? "Utilisez le crayon sur une photo Etsy pour ouvrir son texte alternatif."
        : "Aucune photo de cette galerie ne peut être modifiée ici. Vérifiez les médias directement sur Etsy ou après synchronisation.";

    /// <summary>
    /// Call this after Photos is assigned or an item's alt text changes, since none of these
    /// derived values notify on their own.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(KnownCount));
        OnPropertyChanged(nameof(MissingCount));
        OnPropertyChanged(nameof(PresentCount));
        OnPropertyChanged(nameof(UnknownCount));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(HasEditablePhoto));
        OnPropertyChanged(nameof(Editability));
    }

    [RelayCommand] private void Previous() { if (CanPrevious) Step--; }
    [RelayCommand] private void Next() { if (CanNext) Step++; }
    [RelayCommand] private void Verify()
    {
        // An empty gallery is checked first. Any confirmed absence or unknown value then gives the
        // incomplete message, so success needs non-blank text on every photo.
        Verification = Photos.Count == 0
            ? "Aucune photo à vérifier dans la galerie."
            : MissingCount > 0 || UnknownCount > 0
                ? $"Vérification incomplète : {MissingCount} absence(s) confirmée(s), {UnknownCount} à vérifier. Consultez les photos dans la galerie."
                : $"Les {PresentCount} photo(s) disponibles ont un texte alternatif renseigné. Cette vérification contrôle la présence, pas la qualité de la description.";
    }

    /// <summary>
    /// Called by the generated Step setter after a change; without it the bound heading, body,
    /// progress and buttons would keep showing the previous step.
    /// </summary>
    partial void OnStepChanged(int value)
    {
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Body));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(CanPrevious));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(IsVerificationStep));
    }
}
