/*
 * Drives a four-step tutorial on removing repeated words from a title. Step selects the heading
 * and body from two parallel arrays, and CurrentTitle feeds the scoring service's repetition
 * check. RepeatedWords and Diagnosis are recomputed on each read and re-announced when the title
 * changes. Verify stores a verdict in Verification, which is cleared on the next edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Scoring;

namespace MiroRix.Desktop.ViewModels;

public partial class TitleRepetitionTutorialViewModel : ViewModelBase
{
    private static readonly string[] Titles =
    {
        "Comprendre les répétitions",
        "Observer votre titre",
        "Reformuler sans inventer",
        "Vérifier votre correction"
    };

    private static readonly string[] Bodies =
    {
        "Le diagnostic de SEO Studio repère les mots significatifs de 3 caractères ou plus présents plusieurs fois. Les petits mots comme de, pour et avec sont ignorés. Cette règle interne vaut 5 points ; elle ne garantit aucun classement Etsy.",
        "Les mots répétés sont surlignés ci-dessous. Relisez leur contexte : une répétition peut avoir une raison. Vérifiez le sens avant de retirer un mot.",
        "Dans le champ Titre à gauche, gardez une occurrence par mot significatif et une formulation naturelle. Conservez uniquement les caractéristiques connues. Exemple fictif : « Bracelet personnalisé, bracelet cadeau » devient « Bracelet personnalisé, cadeau ». Cet exemple ne remplace pas votre titre.",
        "Corrigez le champ Titre à gauche, puis vérifiez le brouillon. La vérification utilise exactement le même critère que la checklist. Elle ne vérifie pas les autres critères du titre."
    };

    [ObservableProperty] private int _step;
    [ObservableProperty] private string _currentTitle = "";
    [ObservableProperty] private string _verification = "";

    /// <summary>
    /// Previous and Next keep Step within 0 to Titles.Length - 1. That range is valid for Bodies
    /// only while both arrays have the same length.
    /// </summary>
    public string Heading => Titles[Step];
    public string Body => Bodies[Step];
    public string Progress => $"Étape {Step + 1} / {Titles.Length} · Titres répétitifs";
    public bool CanPrevious => Step > 0;
    public bool CanNext => Step < Titles.Length - 1;
    public bool IsVerificationStep => Step == Titles.Length - 1;
    /// <summary>
    /// Calls the scoring service on every read and passes an empty title through as is. Diagnosis,
    /// by contrast, short-circuits to a prompt.
    /// </summary>
    public IReadOnlyList<string> RepeatedWords => EtsySeoScoringService.RepeatedTitleWords(CurrentTitle);
    public string Diagnosis => string.IsNullOrWhiteSpace(CurrentTitle) ? "Saisissez un titre pour commencer." : EtsySeoScoringService.DiagnoseTitleRepetition(CurrentTitle).Advice;

    [RelayCommand]
    private void Previous() { if (CanPrevious) Step--; }

    [RelayCommand]
    private void Next() { if (CanNext) Step++; }

    [RelayCommand]
    private void Verify()
    {
        // There are three outcomes. A blank or whitespace title gets a prompt without scoring. A
        // Pass status from the repetition diagnosis reports success. Any other status asks the
        // user to retry.
        Verification = string.IsNullOrWhiteSpace(CurrentTitle)
            ? "Le titre est vide. Saisissez un titre avant de vérifier."
            : EtsySeoScoringService.DiagnoseTitleRepetition(CurrentTitle).Status == MiroRix.Domain.Scoring.RuleStatus.Pass
                ? "Répétitions corrigées dans le brouillon. Enregistrez vos modifications avec le bouton habituel. Une publication Etsy reste une action distincte."
                : "Des répétitions restent présentes. Relisez les mots surlignés et réessayez.";
    }

    partial void OnStepChanged(int value)
    {
        // Heading, Body, Progress and the navigation flags are computed from Step, so each needs
        // its own change notification here.
        OnPropertyChanged(nameof(Heading)); OnPropertyChanged(nameof(Body)); OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(CanPrevious)); OnPropertyChanged(nameof(CanNext)); OnPropertyChanged(nameof(IsVerificationStep));
    }
    partial void OnCurrentTitleChanged(string value)
    {
        // An edited title invalidates the last verdict, so the verdict stays empty until Verify
        // runs again.
        Verification = "";
        OnPropertyChanged(nameof(RepeatedWords)); OnPropertyChanged(nameof(Diagnosis));
    }
}
