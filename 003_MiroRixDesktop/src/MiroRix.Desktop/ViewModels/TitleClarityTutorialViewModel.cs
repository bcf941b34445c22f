/*
 * Drives a four-step tutorial on writing clear titles. Step indexes the parallel Titles and Bodies
 * arrays, and every property derived from it is re-announced whenever Step changes. On the last
 * step the user types a title, and Summary scores it with the scoring service, keeping only the
 * length and repetition rules. Verify copies that summary into Verification, which is blanked
 * again on each title edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Scoring;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.ViewModels;

public partial class TitleClarityTutorialViewModel : ViewModelBase
{
    private static readonly string[] Titles =
    {
        "Nommez l’article",
        "Ajoutez ses détails utiles",
        "Gardez une formulation lisible",
        "Vérifiez les règles du titre"
    };

    private static readonly string[] Bodies =
    {
        "Commencez par le nom courant de l’objet afin que l’acheteur comprenne immédiatement ce qui est proposé.",
        "Ajoutez seulement des caractéristiques exactes et distinctives : couleur, style, occasion ou personnalisation si cela correspond réellement au produit.",
        "Placez les éléments les plus utiles en premier et évitez les répétitions, les suites de mots-clés et les affirmations difficiles à lire. Lisez le titre à voix haute.",
        "SEO Studio peut vérifier la longueur et les répétitions. La clarté du produit et l’exactitude des détails restent à relire par vous : ce contrôle automatique ne juge pas le sens du titre."
    };

    [ObservableProperty] private int _step;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _verification = "";

    /// <summary>
    /// Previous and Next keep Step between 0 and Titles.Length - 1. That range is valid for Bodies
    /// only while both arrays have the same length.
    /// </summary>
    public string Heading => Titles[Step];
    public string Body => Bodies[Step];
    /// <summary>
    /// Step 0 gives "Étape 1 / 4", and step 3 is also the verification step.
    /// </summary>
    public string Progress => $"Étape {Step + 1} / {Titles.Length} · Titres clairs";
    public bool CanPrevious => Step > 0;
    public bool CanNext => Step < Titles.Length - 1;
    public bool IsVerificationStep => Step == Titles.Length - 1;

    public string Summary
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Title)) return "Saisissez un titre pour commencer.";
            // Only the title is scored, since the other inputs are null or empty. Only the rules
            // with ids TITLE_LENGTH and TITLE_REPEAT are kept. Each is formatted as label, earned
            // points and maximum, and the results are joined with spaces.
            var relevant = EtsySeoScoringService.Evaluate(Title, null, System.Array.Empty<string>(), null).Rules
                .Where(r => r.RuleId is "TITLE_LENGTH" or "TITLE_REPEAT");
            return string.Join(" ", relevant.Select(r => string.Format(UiText.Translate("{0} : {1}/{2} points."), UiText.Translate(r.Label), r.EarnedPoints, r.MaxPoints)));
        }
    }

    [RelayCommand]
    private void Previous() { if (CanPrevious) Step--; }

    [RelayCommand]
    private void Next() { if (CanNext) Step++; }

    /// <summary>
    /// Summary's text is passed through Translate again here, on top of the translations applied
    /// while building it.
    /// </summary>
    [RelayCommand]
    private void Verify()
        => Verification = UiText.Translate(Summary) + UiText.Translate(" Relisez aussi le titre pour confirmer que l’article et ses caractéristiques sont clairement identifiables.");

    partial void OnStepChanged(int value)
    {
        OnPropertyChanged(nameof(Heading)); OnPropertyChanged(nameof(Body)); OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(CanPrevious)); OnPropertyChanged(nameof(CanNext)); OnPropertyChanged(nameof(IsVerificationStep));
    }
    /// <summary>
    /// Clearing Verification keeps an earlier result from standing beside an edited title. Summary
    /// is computed, so its change is raised by hand.
    /// </summary>
    partial void OnTitleChanged(string value) { Verification = ""; OnPropertyChanged(nameof(Summary)); }
}
