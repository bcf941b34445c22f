/*
 * Drives a four-step guide to listing tags, where Step indexes the fixed Titles and Bodies arrays
 * and OnStepChanged re-notifies every step-derived property. Tags is assigned from outside and
 * raises no notification itself, so Refresh must follow to update the counts and summary. Verify
 * checks count, duplicates and length in one pass and writes the result to Verification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Listings;
namespace MiroRix.Desktop.ViewModels;
public partial class TagsTutorialViewModel : ViewModelBase
{
private static readonly string[] Titles = ["À quoi servent les tags ?", "Repérez les points à corriger", "Choisissez des expressions précises", "Vérifiez votre sélection"];
private static readonly string[] Bodies = ["Les tags aident à décrire votre annonce et les recherches auxquelles elle peut répondre. SEO Studio contrôle des règles pratiques ; son score est une heuristique et ne garantit pas la visibilité Etsy.", "Une annonce Etsy peut utiliser jusqu’à 13 tags. Chaque tag doit respecter la limite de 30 caractères. Les doublons normalisés bloquent l’enregistrement dans l’application.", "Choisissez des expressions que vos acheteurs pourraient rechercher et qui décrivent exactement le produit. Variez les notions utiles sans répéter le même terme sous plusieurs formes. N’ajoutez pas une matière, une occasion ou une caractéristique incertaine.", "Ajoutez ou retirez les tags dans la section Tags à gauche. Le résumé ci-dessous reprend les tags du brouillon et signale les limites de quantité, les doublons et la longueur. Enregistrez ensuite avec le bouton habituel si le résultat vous convient."];
[ObservableProperty] private int step;
[ObservableProperty] private string verification = "";
/// <summary>
/// Heading and Body stay in range only because Previous and Next keep Step between 0 and 3.
/// </summary>
public string Heading => Titles[Step];
public string Body => Bodies[Step];
public string Progress => $"Étape {Step + 1} / 4 · Tags Etsy";
public bool CanPrevious => Step > 0;
public bool CanNext => Step < 3;
public bool IsVerificationStep => Step == 3;
public int CharacterLimit => TagNormalizer.MaxLength;
public int TagLimit => 13;
public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
/// <summary>
/// Each group of tags whose normalized forms match ignoring case adds its size minus one, so three
/// tags reducing to the same text count as two duplicates.
/// </summary>
public int DuplicateCount => Tags.GroupBy(TagNormalizer.Normalize, StringComparer.OrdinalIgnoreCase).Sum(g => Math.Max(0, g.Count() - 1));
/// <summary>
/// Length is measured after normalization, so the limit applies to the form being compared, not the
/// raw input.
/// </summary>
public int OverlongCount => Tags.Count(t => TagNormalizer.Normalize(t).Length > CharacterLimit);
public string Summary => $"{Tags.Count}/13 tags · {DuplicateCount} doublon(s) · {OverlongCount} trop long(s).";
/// <summary>
/// Verification is not included here; it changes only when Verify runs again.
/// </summary>
public void Refresh() { OnPropertyChanged(nameof(DuplicateCount)); OnPropertyChanged(nameof(OverlongCount)); OnPropertyChanged(nameof(Summary)); }
[RelayCommand] private void Previous() { if (CanPrevious) Step--; }
[RelayCommand] private void Next() { if (CanNext) Step++; }
/// <summary>
/// The excess figure never goes negative, so 15 tags report 2 over the limit while 10 tags report
/// 0; any one of the three checks failing selects the correction message.
/// </summary>
[RelayCommand] private void Verify() => Verification = Tags.Count > TagLimit || DuplicateCount > 0 || OverlongCount > 0 ? $"À corriger dans le brouillon : {Math.Max(0, Tags.Count - TagLimit)} tag(s) au-delà de 13, {DuplicateCount} doublon(s), {OverlongCount} tag(s) dépassant 30 caractères." : $"Vérification des règles de base réussie : {Tags.Count}/13 tags, aucun doublon et aucun tag trop long. Vérifiez aussi que chaque expression décrit fidèlement le produit.";
partial void OnStepChanged(int value) { OnPropertyChanged(nameof(Heading)); OnPropertyChanged(nameof(Body)); OnPropertyChanged(nameof(Progress)); OnPropertyChanged(nameof(CanPrevious)); OnPropertyChanged(nameof(CanNext)); OnPropertyChanged(nameof(IsVerificationStep)); }
}
