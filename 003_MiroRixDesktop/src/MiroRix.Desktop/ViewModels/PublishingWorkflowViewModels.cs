/*
 * Backs two screens of the publishing workflow and a small tag display record. The tutorial walks
 * through four description tips chosen by a step index. On the last step it scores the current
 * title, description and tags, and summarises two of the description rules. The history screen
 * lists the 100 most recent field changes with their listing titles. It can put a field back to
 * its old value through the edit service, then rebuilds the list. `TagLengthPreview` formats a tag
 * with its length out of 30.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Content;
using MiroRix.Application.Listings;
using MiroRix.Application.Scoring;
using MiroRix.Application.SEO;
using MiroRix.Domain.Interfaces;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Models;

namespace MiroRix.Desktop.ViewModels;

public partial class DescriptionTutorialViewModel : ViewModelBase
{
    /// <summary>
    /// Valid range is 0 to 3, matching the four entries in `Titles` and `Bodies`; `Next` and
    /// `Previous` only move within it.
    /// </summary>
    [ObservableProperty] private int _step;
    [ObservableProperty] private string _verification = "";
    /// <summary>
    /// These are plain properties that raise no change notifications, so after setting them callers
    /// must run `Refresh` (or `Verify`) for the derived values to update.
    /// </summary>
    public string Description { get; set; } = ""; public string Title { get; set; } = ""; public System.Collections.Generic.IReadOnlyList<string> Tags { get; set; } = System.Array.Empty<string>();
    private static readonly string[] Titles = ["Présentez le produit clairement", "Soignez les premiers caractères", "Ajoutez des informations utiles", "Vérifiez la structure"];
    private static readonly string[] Bodies =
    [
        "Commencez par nommer clairement l’objet et sa caractéristique essentielle. La checklist évalue aussi les expressions partagées entre titre et tags dans l’introduction.",
        "Les 150 premiers caractères visibles sont mis en évidence dans l’aperçu. Présentez le produit naturellement et évitez les suites de mots-clés ou hashtags.",
        "Ajoutez uniquement des détails exacts et utiles à l’acheteur : dimensions, matière, contenu ou conseils d’utilisation lorsqu’ils sont connus. N’inventez aucune caractéristique.",
        "Utilisez les outils de listes de l’éditeur pour présenter les détails et faciliter la lecture. La checklist contrôle les expressions naturelles et la présence d’une liste ; elle ne juge pas la véracité ni la qualité rédactionnelle de tout le texte."
    ];
    /// <summary>
    /// `Progress` is one-based: `Step` 2 shows "Étape 3 / 4".
    /// </summary>
    public string Heading => Titles[Step]; public string Body => Bodies[Step]; public string Progress => $"Étape {Step + 1} / 4 · Description";
    public bool CanPrevious => Step > 0; public bool CanNext => Step < 3; public bool IsVerificationStep => Step == 3;
    /// <summary>
    /// Counts characters of the text after HTML is converted to plain text, not the length of the
    /// markup.
    /// </summary>
    public int CharacterCount => HtmlDescriptionService.ToPlainText(Description).Length;
    public bool HasBulletList => ListingQualityAnalysis.HasBulletList(Description);
    /// <summary>
    /// `Opening` joins the first 150 plain-text characters; shorter text comes back whole.
    /// `Summary` changes only in `Refresh`.
    /// </summary>
    public string Opening => System.Linq.Enumerable.Aggregate(System.Linq.Enumerable.Take(HtmlDescriptionService.ToPlainText(Description), 150), "", (a, c) => a + c); public string Summary { get; private set; } = "";
    /// <summary>
    /// Scores the whole listing, keeps only the `DESC_KEYWORDS` and `DESC_READABILITY` results and
    /// counts passes. With one of two passing, the summary reads "… 1/2 critères réussis …". The
    /// computed properties are then announced by hand.
    /// </summary>
    public void Refresh() { var descriptionRules = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(EtsySeoScoringService.Evaluate(Title, Description, Tags).Rules, r => r.RuleId is "DESC_KEYWORDS" or "DESC_READABILITY")); Summary = $"{CharacterCount} caractères · {System.Linq.Enumerable.Count(descriptionRules, r => r.Status == Domain.Scoring.RuleStatus.Pass)}/{descriptionRules.Count} critères réussis · liste {UiText.Translate(HasBulletList ? "détectée" : "absente")}."; OnPropertyChanged(nameof(CharacterCount)); OnPropertyChanged(nameof(HasBulletList)); OnPropertyChanged(nameof(Opening)); OnPropertyChanged(nameof(Summary)); }
    [RelayCommand] private void Previous() { if (CanPrevious) { Step--; } }
    [RelayCommand] private void Next() { if (CanNext) { Step++; } }
    /// <summary>
    /// Refreshes first so the message reflects the current description, then appends a fixed
    /// reminder; both parts go through translation.
    /// </summary>
    [RelayCommand] private void Verify() { Refresh(); Verification = UiText.Translate(Summary) + UiText.Translate(" Vérifiez le sens et l’exactitude des informations avant d’enregistrer."); }
    /// <summary>
    /// Runs whenever `Step` changes and notifies every property computed from it.
    /// </summary>
    partial void OnStepChanged(int value) { OnPropertyChanged(nameof(Heading)); OnPropertyChanged(nameof(Body)); OnPropertyChanged(nameof(Progress)); OnPropertyChanged(nameof(CanPrevious)); OnPropertyChanged(nameof(CanNext)); OnPropertyChanged(nameof(IsVerificationStep)); }
}
public partial class HistoryViewModel : ViewModelBase
{
    private readonly IListingVersionRepository _versionRepository; private readonly IListingRepository _listingRepository; private readonly ListingEditService _editService; [ObservableProperty] private string? _statusMessage;
    public ObservableCollection<ListingVersionVm> Entries { get; } = [];
    /// <summary>
    /// The first load is started without being awaited, so `Entries` fills in after construction
    /// returns.
    /// </summary>
    public HistoryViewModel(IListingVersionRepository versionRepository, IListingRepository listingRepository, ListingEditService editService) { _versionRepository = versionRepository; _listingRepository = listingRepository; _editService = editService; _ = ReloadAsync(); }
    [RelayCommand]
    private async Task ReloadAsync()
    {
        var recent = await _versionRepository.GetRecentAsync(100);
        // Per-reload cache, so each listing is fetched once: 100 versions spread over 3 listings
        // cost 3 lookups.
        var titleCache = new System.Collections.Generic.Dictionary<int, string>();
        // Cleared only after the fetch completes; the list is rebuilt entirely on every reload.
        Entries.Clear();
        foreach (var v in recent)
        {
            if (!titleCache.TryGetValue(v.ListingId, out var title))
            {
                // A listing the repository does not return falls back to "Annonce #" plus its id.
                title = (await _listingRepository.GetByIdAsync(v.ListingId))?.Title ?? $"Annonce #{v.ListingId}"; // peut être null
                titleCache[v.ListingId] = title;
            }
            Entries.Add(new ListingVersionVm {
                Id = v.Id, ListingId = v.ListingId, ListingTitle = title,
                FieldName = v.FieldName, OldValue = v.OldValue, NewValue = v.NewValue,
                ChangeSource = v.ChangeSource, CreatedAt = v.CreatedAt
            });
        }
    }
    [RelayCommand]
    private async Task RestoreAsync(ListingVersionVm? version)
    {
        // Ignores a null argument and versions whose `CanRestore` is false; otherwise `OldValue`
        // is passed as non-null.
        if (version == null || !version.CanRestore) { return; } // peut être null
        await _editService.RestoreFieldAsync(version.ListingId, version.FieldName, version.OldValue!);
        StatusMessage = $"« {version.FieldName} » restauré pour {version.ListingTitle}.";
        // Rebuilds the list from the repository after the restore.
        await ReloadAsync();
    }
}

/// <summary>
/// `Invalid` is supplied by the caller rather than computed here.
/// </summary>
public record TagLengthPreview(string Text, int Length, bool Invalid)
{
    /// <summary>
    /// A tag "boho" of length 4 displays as "boho · 4/30".
    /// </summary>
    public string Display => $"{Text} · {Length}/30";
}
