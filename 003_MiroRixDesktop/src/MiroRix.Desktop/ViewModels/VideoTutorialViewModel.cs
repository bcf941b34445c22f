/*
 * Drives a four-step French guide about adding product videos to a listing. Step indexes the title
 * and body arrays, and its change hook re-raises every property derived from it; Previous and Next
 * keep it between 0 and 3. The gallery data is pushed in through plain settable properties, after
 * which Refresh updates the two texts that depend on it. The verification text changes only when
 * Verify runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Desktop.Models;

namespace MiroRix.Desktop.ViewModels;

public partial class VideoTutorialViewModel : ViewModelBase {
    /// <summary>
    /// Both arrays are indexed by Step, so each must hold exactly four entries to match the fixed
    /// total in Progress and the bound in CanNext.
    /// </summary>
    private static readonly string[] Titles = ["Pourquoi ajouter une vidéo ?", "Vérifiez l’inventaire", "Montrez le produit en action", "Contrôlez le résultat"];
    private static readonly string[] Bodies = [
        "Une courte vidéo peut montrer un détail, une échelle ou un usage que les photos ne rendent pas aussi clairement. Le guide indique la présence d’une vidéo ; ce n’est pas une obligation ni une garantie de classement.",
        "La galerie distingue une absence confirmée d’un inventaire qui n’a pas encore été récupéré. Si la présence est inconnue, synchronisez la boutique avant de conclure qu’il manque une vidéo.",
        "Si aucune vidéo n’est confirmée, utilisez « Ajouter une photo/vidéo » dans la section Médias. Choisissez une vidéo réelle de votre produit : détail, mouvement ou mise en situation fidèle. L’application autorise jusqu’à deux vidéos par annonce.",
        "Après l’envoi, attendez que la galerie soit actualisée. Une vidéo suffit pour la checklist de qualité. La vérification ci-dessous lit l’inventaire de cette galerie et ne juge pas le contenu de la vidéo."
    ];
    /// <summary>
    /// Only the guarded commands change Step; a value outside 0 to 3 would make Heading and Body
    /// throw.
    /// </summary>
    [ObservableProperty] private int _step;
    [ObservableProperty] private string _verification = "";
    /// <summary>
    /// These three inputs raise no change notification, so the owner must call Refresh after
    /// setting them.
    /// </summary>
    public IReadOnlyList<MediaGalleryItem> Videos { get; set; } = Array.Empty<MediaGalleryItem>();
    public bool IsInventoryKnown { get; set; }

    public bool HasConnectedShop { get; set; }

    public string Heading => Titles[Step];
    public string Body => Bodies[Step];
    public string Progress => $"Étape {Step + 1} / 4 · Vidéos manquantes";
    public bool CanPrevious => Step > 0; public bool CanNext => Step < 3; public bool IsVerificationStep => Step == 3;
    public string Summary => IsInventoryKnown
        ? $"{Videos.Count} vidéo(s) dans la galerie (maximum 2)."
        : "Inventaire vidéo inconnu : synchronisez la boutique pour vérifier la présence.";

    /// <summary>
    /// Checks run in order: no connected shop, then unknown inventory, then the two-video limit.
    /// For example, a connected shop with a known inventory of two videos gets the delete-one
    /// message.
    /// </summary>
    public string UploadAvailability => !HasConnectedShop
        ? "L’ajout depuis l’application est disponible pour une annonce Etsy d’une boutique connectée."
        : !IsInventoryKnown
            ? "Récupérez d’abord l’inventaire Etsy."
            : Videos.Count < 2
                ? "Utilisez le bouton « Ajouter une photo/vidéo » dans la section Médias."
                : "Deux vidéos sont déjà présentes. Supprimez-en une dans la galerie avant d’en ajouter une autre.";

    public void Refresh() {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(UploadAvailability));
    }
    [RelayCommand] private void Previous() { if (CanPrevious) Step--; }
    [RelayCommand] private void Next() { if (CanNext) Step++; }
    [RelayCommand] private void Verify() {
        Verification = !IsInventoryKnown
            ? "Présence non vérifiable : synchronisez l’inventaire Etsy."
            : Videos.Count > 0
                ? $"Présence confirmée : {Videos.Count} vidéo(s). Une seule suffit à cette checklist."
                : "Aucune vidéo dans l’inventaire récupéré. Vous pouvez en ajouter une dans la section Médias.";
    }
    partial void OnStepChanged(int value) { OnPropertyChanged(nameof(Heading)); OnPropertyChanged(nameof(Body)); OnPropertyChanged(nameof(Progress)); OnPropertyChanged(nameof(CanPrevious)); OnPropertyChanged(nameof(CanNext)); OnPropertyChanged(nameof(IsVerificationStep)); }
}
