/*
 * Backs the listing editor screen: it loads one listing with its images, tags, stored media audit
 * and version history into observable edit properties. Each change to the title, description,
 * tags, focus keyword or materials is rescored live through the SEO, quality and clarity analyses.
 * Edits are saved locally through the edit service or published to Etsy. Photos, videos and alt
 * text are managed either on Etsy, through the gateway with a writable session, or inside a local
 * demo workspace. The fields it shares are _listingId, _remoteId, _mediaAudit, _imageCount and the
 * AI rule results, and each rebuild of MediaGallery must re-attach its three callbacks. LoadAsync
 * has to run first, because scoring and highlights stay off until it sets _isLoaded, and IsBusy
 * keeps save, publish and media operations from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.AI;
using MiroRix.Application.Etsy;
using MiroRix.Application.Listings;
using MiroRix.Application.SEO;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

public partial class ListingEditorViewModel : ViewModelBase
{
    private readonly IListingRepository _listingRepository;
    private readonly IListingVersionRepository _versionRepository;
    private readonly ListingEditService _editService;
    private readonly AppNavigator _navigator;
    private readonly IAppSettingRepository _settings;
    /// <summary>
    /// Optional Etsy services. Every Etsy action returns early or reports a status when one of them
    /// is absent, so the editor still works for local-only listings.
    /// </summary>
    private readonly MiroRix.Application.Etsy.IEtsyGateway? _gateway;
    private readonly MiroRix.Application.Etsy.IEtsySessionStore? _sessions;
    private readonly IDialogService? _dialog;
    private readonly IMediaFilePicker? _mediaPicker;
    private readonly IAiAssistantService? _assistant;
    private readonly AiSessionSettings? _aiSession;
    /// <summary>
    /// One shared client for downloading existing Etsy photos before their alt text is re-uploaded,
    /// instead of creating a client on each edit.
    /// </summary>
    private static readonly System.Net.Http.HttpClient AltTextDownloadClient = new();
    public DemoWorkspace? DemoWorkspace { get; set; }
    /// <summary>
    /// Demo mode is switched on only by assigning a workspace. Every media operation below first
    /// checks this and, when it is set, goes to the local demo copy instead of Etsy.
    /// </summary>
    public bool IsDemoMode => DemoWorkspace is not null;
    /// <summary>
    /// Media buttons are shown for demo copies or for listings linked to Etsy (a non-null
    /// _remoteId).
    /// </summary>
    public bool CanManageMedia => IsDemoMode || CanPublishToEtsy;
    /// <summary>
    /// Demo counterpart of RefreshRemoteMediaAsync. It writes the in-memory audit to the same
    /// settings key that LoadAsync reads, re-reads the stored images and rebuilds the gallery and
    /// tutorials from both. It then rescores through the edit service and recomputes the live
    /// score.
    /// </summary>
    private async Task RefreshDemoMediaAsync()
    {
        if (!IsDemoMode) return;
        // The audit is persisted first, so a later LoadAsync of this listing shows the demo
        // changes.
        await _settings.SetAsync($"listing:{_listingId}:media-audit", JsonSerializer.Serialize(_mediaAudit));
        var images = await _listingRepository.GetImagesAsync(_listingId);
        _imageCount = images.Count;
        ImageUrl = images.FirstOrDefault()?.Url;
        // Build returns a new gallery object, so the delete and alt-text callbacks have to be
        // attached again each time or the gallery buttons would do nothing.
        MediaGallery = MiroRix.Desktop.Models.ListingMediaGalleryVm.Build(images, _mediaAudit, true, false);
        MediaGallery.DeletePhotoAsync = DeletePhotoAsync;
        MediaGallery.DeleteVideoAsync = DeleteVideoAsync;
        MediaGallery.UpdateAltTextAsync = UpdateAltTextAsync;
        AltTextTutorial.Photos = MediaGallery.Photos;
        AltTextTutorial.Refresh();
        VideoTutorial.Videos = MediaGallery.Videos;
        // In demo mode the video inventory is always treated as known, because it comes entirely
        // from the local audit.
        VideoTutorial.IsInventoryKnown = true;
        VideoTutorial.Refresh();
        await _editService.RescoreAsync(_listingId);
        RecomputeLiveScore();
    }
    /// <summary>
    /// Updates the alt text of one demo photo in the audit. The gallery position is used as the
    /// audit index, so the gallery photos and _mediaAudit.Photos must share the same order.
    /// </summary>
    private async Task UpdateDemoAltAsync(MiroRix.Desktop.Models.MediaGalleryItem item, string text)
    {
        if (IsBusy || !MediaGallery.Photos.Contains(item)) return;
        var index = MediaGallery.Photos.IndexOf(item);
        var photos = (_mediaAudit?.Photos ?? []).ToList();
        // The gallery can hold stored images that have no audit entry. When the index falls past
        // the audit list, nothing is changed.
        if (index >= photos.Count) return;
        // Audit entries are records, so the list is copied and the one entry replaced with a
        // `with` copy instead of being mutated in place.
        photos[index] = photos[index] with { AltText = text };
        _mediaAudit = (_mediaAudit ?? new()) with { Photos = photos };
        await RefreshDemoMediaAsync();
        StatusMessage = "Texte alternatif enregistré dans la démo.";
    }
    /// <summary>
    /// Removes a demo video by its gallery position. When no dialog service exists, the video is
    /// removed without asking.
    /// </summary>
    private async Task DeleteDemoVideoAsync(MiroRix.Desktop.Models.MediaGalleryItem item)
    {
        if (IsBusy || !MediaGallery.Videos.Contains(item)) return;
        if (_dialog is not null && !await _dialog.ConfirmAsync("Supprimer cette vidéo de démo ?", "Seule la copie de démonstration sera modifiée.", "Supprimer", true)) return;
        var index = MediaGallery.Videos.IndexOf(item);
        // The filter keeps every video except the one at the clicked index. For example, with
        // three videos and index 1, entries 0 and 2 remain.
        _mediaAudit = (_mediaAudit ?? new()) with { Videos = (_mediaAudit?.Videos ?? []).Where((_, i) => i != index).ToList() };
        await RefreshDemoMediaAsync();
        StatusMessage = "Vidéo retirée de la démo.";
    }
    /// <summary>
    /// Copies picked files into the demo workspace and records them in the audit. Photos also get a
    /// stored image row, so they show in the gallery and count toward the quality score.
    /// </summary>
    private async Task UploadDemoMediaAsync(bool videos)
    {
        if (IsBusy || DemoWorkspace is null || _mediaPicker is null) return;
        var picked = await _mediaPicker.PickMediaAsync(videos);
        if (picked.Count == 0) return;
        var maximum = videos ? ListingMediaPolicy.MaximumVideos : ListingMediaPolicy.MaximumPhotos;
        var existing = videos ? _mediaAudit?.Videos?.Count : _mediaAudit?.Photos?.Count;
        // The whole selection is refused if it would go over the limit. For example, with
        // MaximumPhotos at 20, 18 existing photos plus 3 picked gives 21, so nothing is copied.
        if ((existing ?? 0) + picked.Count > maximum) { StatusMessage = string.Format(UiText.Translate(videos ? "La démo accepte au maximum {0} vidéos." : "La démo accepte au maximum {0} photos."), maximum); return; }
        IsBusy = true;
        try
        {
            foreach (var source in picked)
            {
                var path = DemoWorkspace.CopyUpload(source);
                if (videos)
                {
                    var videoList = (_mediaAudit?.Videos ?? []).ToList();
                    // Demo videos carry only the local path and have no Etsy identifiers.
                    videoList.Add(new(null, null, path));
                    _mediaAudit = (_mediaAudit ?? new()) with { Videos = videoList };
                }
                else
                {
                    var photoList = (_mediaAudit?.Photos ?? []).ToList();
                    // New demo photos take the alt text currently typed in NewPhotoAltText.
                    photoList.Add(new(null, null, NewPhotoAltText, path));
                    _mediaAudit = (_mediaAudit ?? new()) with { Photos = photoList };
                    // The rank is zero-based and equals the photo's audit position: with two
                    // photos already present, the third gets rank 2. The ShopId is taken from the
                    // demo listing row, which has to exist.
                    DemoWorkspace.Db.ListingImages.Add(new() { ListingId = _listingId, ShopId = DemoWorkspace.Db.Listings.Find(_listingId)!.ShopId, Rank = photoList.Count - 1, Url = path });
                    // Changes are saved once per file, so files copied before a failure stay
                    // recorded.
                    await DemoWorkspace.Db.SaveChangesAsync();
                }
            }
            await RefreshDemoMediaAsync();
            StatusMessage = "Médias ajoutés à la copie locale de démonstration.";
        }
        catch (Exception) { StatusMessage = "Le fichier n’a pas pu être copié dans la démo."; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Every tutorial panel is offered only when the interface language is French. The Open
    /// commands below do nothing otherwise.
    /// </summary>
    public bool IsFrenchTutorialAvailable => UiText.CurrentLanguage == "fr";
    [ObservableProperty] private bool isTitleTutorialOpen;
    [ObservableProperty] private bool isTitleClarityTutorialOpen;
    [ObservableProperty] private bool isAltTextTutorialOpen;
    [ObservableProperty] private bool isVideoTutorialOpen;
    [ObservableProperty] private bool isTagsTutorialOpen;
    [ObservableProperty] private bool isDescriptionTutorialOpen;
    public TitleRepetitionTutorialViewModel TitleTutorial { get; } = new();
    public TitleClarityTutorialViewModel TitleClarityTutorial { get; } = new();
    public ObservableCollection<ListingClarityCheck> ClarityChecks { get; } = [];
    public AltTextTutorialViewModel AltTextTutorial { get; } = new();
    public VideoTutorialViewModel VideoTutorial { get; } = new();
    public TagsTutorialViewModel TagsTutorial { get; } = new();
    public DescriptionTutorialViewModel DescriptionTutorial { get; } = new();
    /// <summary>
    /// The checklist is hidden whenever any tutorial panel is open. The OnIs…Changed handlers near
    /// the end raise the change notification for it.
    /// </summary>
    public bool IsChecklistVisible => !IsTitleTutorialOpen && !IsTitleClarityTutorialOpen && !IsAltTextTutorialOpen && !IsVideoTutorialOpen && !IsTagsTutorialOpen && !IsDescriptionTutorialOpen;
    [RelayCommand] private void OpenTitleTutorial() { if (IsFrenchTutorialAvailable) IsTitleTutorialOpen = true; }
    [RelayCommand] private void CloseTitleTutorial() => IsTitleTutorialOpen = false;
    /// <summary>
    /// The clarity tutorial is seeded with the current title when it opens. After that,
    /// OnEditTitleChanged keeps it in sync.
    /// </summary>
    [RelayCommand] private void OpenTitleClarityTutorial() { if (IsFrenchTutorialAvailable) { TitleClarityTutorial.Title = EditTitle; IsTitleClarityTutorialOpen = true; } }
    [RelayCommand] private void CloseTitleClarityTutorial() => IsTitleClarityTutorialOpen = false;
    [RelayCommand] private void OpenAltTextTutorial() { if (IsFrenchTutorialAvailable) IsAltTextTutorialOpen = true; }
    [RelayCommand] private void CloseAltTextTutorial() => IsAltTextTutorialOpen = false;
    [RelayCommand] private void OpenVideoTutorial() { if (IsFrenchTutorialAvailable) IsVideoTutorialOpen = true; }
    [RelayCommand] private void CloseVideoTutorial() => IsVideoTutorialOpen = false;
    [RelayCommand] private void OpenTagsTutorial() { if (IsFrenchTutorialAvailable) IsTagsTutorialOpen = true; }
    [RelayCommand] private void CloseTagsTutorial() => IsTagsTutorialOpen = false;
    [RelayCommand] private void OpenDescriptionTutorial() { if (IsFrenchTutorialAvailable) IsDescriptionTutorialOpen = true; }
    [RelayCommand] private void CloseDescriptionTutorial() => IsDescriptionTutorialOpen = false;
    /// <summary>
    /// Publishing and the online link both depend only on the listing having an Etsy id. LoadAsync
    /// raises their change notifications after setting _remoteId.
    /// </summary>
    public bool CanPublishToEtsy => _remoteId is not null;
    public bool CanViewOnlineListing => _remoteId is not null;
    private readonly IExternalBrowser? _externalBrowser;
    public string PublishTooltip => CanPublishToEtsy
        ? "Publie le titre, la description, les tags, le prix et la quantité sur Etsy. Utilisez les boutons « Ajouter une photo/vidéo » de l'onglet Médias pour envoyer des fichiers ; le texte alternatif se modifie directement sur Etsy."
        : "Cette annonce vient d'un import CSV, pas d'une boutique Etsy connectée : il n'y a rien à publier.";

    /// <summary>
    /// While a request is running, this flag disables the suggestion command through
    /// CanSuggestCorrections.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SuggestCorrectionsCommand))]
    private bool isAssistantBusy;
    [ObservableProperty]
    private string? assistantResponse = "";
    public bool HasAssistantResponse => !string.IsNullOrWhiteSpace(AssistantResponse);

    private bool CanSuggestCorrections() => !IsAssistantBusy;

    [RelayCommand(CanExecute = nameof(CanSuggestCorrections))]
    private async Task SuggestCorrectionsAsync()
    {
        // Without an assistant service or an API key, the response is built locally. It lists each
        // current suggestion and each clarity check not detected as true (false or unknown),
        // followed by a hint about where to enter the key.
        if (_assistant is null || string.IsNullOrWhiteSpace(_aiSession?.ApiKey))
        {
            AssistantResponse = UiText.Translate("Conseils locaux :\n\n") + string.Join("\n\n", Suggestions.Select(s => "• " + UiText.Translate(s.Message)).Concat(ClarityChecks.Where(c => c.Detected != true).Select(c => "• " + UiText.Translate(c.Label) + " : " + UiText.Translate(c.Help)))) + UiText.Translate("\n\nPour obtenir des propositions rédigées par l’IA, renseignez votre clé dans Assistant IA > Configuration IA.");
            return;
        }
        IsAssistantBusy = true;
        AssistantResponse = UiText.Translate("Préparation des propositions…");
        try
        {
            // The request is cancelled after 90 seconds, and the resulting
            // OperationCanceledException is turned into the timeout message below.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // The prompt lists only criteria that were evaluated and failed, from both checklists,
            // plus the clarity checks not detected. The current title, description, tags and
            // materials go separately as listing context.
            var prompt = "Propose des corrections concrètes pour les critères SEO ci-dessous. Donne un titre de 15 mots maximum et 140 caractères maximum si nécessaire, avec une seule occurrence par mot significatif, sans répétition dès la deuxième occurrence, des tags de 30 caractères maximum sans doublons (13 maximum) et une description naturelle si nécessaire. Préserve les caractéristiques connues et n'invente aucune information. Explique chaque correction sans promettre de classement. Intègre naturellement 3 ou 4 expressions communes au titre et aux tags dans les 150 premiers caractères et les deux premières phrases de la description, et utilise des listes de caractéristiques utiles, sans suites de tags ni hashtags. Ne prétends pas pouvoir évaluer des médias non disponibles. Ne modifie pas automatiquement l'annonce. Mot-clé principal : " + FocusKeyword
                + "\nCritères à corriger :\n" + string.Join("\n", SeoChecklist.Concat(QualityChecklist).Where(c => c.IsEvaluated && !c.Passed).Select(c => c.Label + " : " + c.Help))
                + "\nClarté produit (vérifier la pertinence, demander les faits manquants sans les inventer) :\n" + string.Join("\n", ClarityChecks.Where(c => c.Detected != true).Select(c => c.Label + " : " + c.Help));
            // The reply is only shown as text. The listing fields are never changed from it.
            AssistantResponse = await _assistant.ReplyAsync(_aiSession.ApiKey, _aiSession.Model, [new AssistantTurn("user", prompt)], new AssistantListingContext(EditTitle, EditDescription, EditTags.ToList(), Materials), cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            AssistantResponse = UiText.Translate("Délai dépassé. Vous pouvez relancer les propositions.");
        }
        catch
        {
            AssistantResponse = UiText.Translate("L’assistant n’a pas pu répondre. Vérifiez la configuration IA et réessayez. Les conseils locaux restent disponibles dans les cartes.");
        }
        finally
        {
            IsAssistantBusy = false;
        }
    }

    [RelayCommand] private void ViewOnlineListing()
    {
        // Does nothing for listings without an Etsy id or when no external browser service was
        // supplied.
        if (_remoteId is not { } remoteId || _externalBrowser is null) return;
        // Opens the public Etsy page of the listing, built from its numeric remote id.
        _externalBrowser.Open(new Uri($"https://www.etsy.com/listing/{remoteId}"));
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EvaluateWithAiCommand))]
    private bool isAiScoringBusy;
    [ObservableProperty] private string? aiScoringStatus;
    public bool HasAiScoring => _aiRuleResults.Count > 0;
    /// <summary>
    /// AI verdicts keyed by rule id. RecomputeLiveScore uses them in place of the local result for
    /// the same rule, and InvalidateAiScoring clears them whenever the title, description or tags
    /// change.
    /// </summary>
    private readonly Dictionary<string, MiroRix.Domain.Scoring.ScoreRuleResult> _aiRuleResults = [];
    private bool CanEvaluateWithAi() => !IsAiScoringBusy;
    /// <summary>
    /// Asks the AI evaluator to judge the semantic rules for the current title, description and
    /// tags, then merges the verdicts into the live score.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEvaluateWithAi))]
    private async Task EvaluateWithAiAsync()
    {
        if (_assistant is null || string.IsNullOrWhiteSpace(_aiSession?.ApiKey))
        {
            AiScoringStatus = "Renseignez votre clé dans Assistant IA > Configuration IA pour évaluer ces critères avec l'IA.";
            return;
        }
        IsAiScoringBusy = true;
        AiScoringStatus = "Évaluation IA des critères sémantiques (titre, tags, description)…";
        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            var results = await MiroRix.Application.Scoring.AiSemanticEvaluator.EvaluateAsync(_assistant, _aiSession.ApiKey, _aiSession.Model, EditTitle, EditDescription, EditTags.ToList(), cancellation.Token);
            // An empty result leaves any earlier AI verdicts in place and only reports the
            // failure.
            if (results.Count == 0)
            {
                AiScoringStatus = "L'IA n'a pas pu évaluer ces critères (réponse invalide ou service indisponible). Réessayez, ou vérifiez votre configuration IA.";
                return;
            }
            // A successful run replaces the previous set entirely instead of adding to it.
            _aiRuleResults.Clear();
            foreach (var (ruleId, result) in results)
                _aiRuleResults[ruleId] = result;
            // HasAiScoring is computed from the dictionary, so its change has to be raised by hand
            // after the dictionary is filled.
            OnPropertyChanged(nameof(HasAiScoring));
            RecomputeLiveScore();
            AiScoringStatus = $"{results.Count} critère(s) évalué(s) par l'IA (avis non confirmé, invalidé dès que vous modifiez le titre, les tags ou la description).";
        }
        finally
        {
            IsAiScoringBusy = false;
        }
    }

    [ObservableProperty]
    private string? focusKeyword;
    /// <summary>
    /// Counts characters and whitespace-separated words of the description after conversion to
    /// plain text, so markup is not counted.
    /// </summary>
    public string DescriptionStatistics => $"{MiroRix.Application.Content.HtmlDescriptionService.ToPlainText(EditDescription).Length} caractères · {MiroRix.Application.Content.HtmlDescriptionService.ToPlainText(EditDescription).Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries).Length} mots";
    /// <summary>
    /// Words are runs of letters or digits, which may be joined by an apostrophe or hyphen. For
    /// example, "porte-clés en bois d'olivier" gives 28 characters and 4 words.
    /// </summary>
    public string TitleStatistics => $"{EditTitle.Length} caractères · {System.Text.RegularExpressions.Regex.Matches(EditTitle, @"[\p{L}\p{N}]+(?:['’\-][\p{L}\p{N}]+)*").Count} mots";
    [ObservableProperty] private string? editorError = "";
    public ObservableCollection<QualityIndicator> SeoIndicators { get; } = [];
    public ObservableCollection<QualityIndicator> QualityIndicators { get; } = [];
    [ObservableProperty]
    private MiroRix.Desktop.Models.ListingMediaGalleryVm mediaGallery = new();
    [ObservableProperty] private string scoreMethodDisplay = "";
    [ObservableProperty] private string newPhotoAltText = "";
    public ObservableCollection<string> EditTags { get; } = [];
    public ObservableCollection<MiroRix.Desktop.Models.SeoSuggestionVm> Suggestions { get; } = [];
    public ObservableCollection<MiroRix.Desktop.Models.SeoChecklistItemVm> SeoChecklist { get; } = [];
    public ObservableCollection<MiroRix.Desktop.Models.SeoChecklistItemVm> QualityChecklist { get; } = [];
    /// <summary>
    /// Tags are grouped by their normalized form, ignoring case, so two entries that normalize to
    /// the same text count as one key with a count of 2.
    /// </summary>
    public IReadOnlyDictionary<string, int> TagOccurrences => EditTags
        .GroupBy(TagNormalizer.Normalize, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
    public bool HasDuplicateTags => TagOccurrences.Values.Any(count => count > 1);
    /// <summary>
    /// The length is checked after normalization, the same way AddTag checks new input.
    /// </summary>
    public bool HasOverlongTags => EditTags.Any(t => TagNormalizer.Normalize(t).Length > TagNormalizer.MaxLength);

    [ObservableProperty]
    private string newTagInput = string.Empty;
    /// <summary>
    /// Shows one length per comma-separated entry in the tag input box, computed after
    /// normalization. Entries that normalize to empty are skipped.
    /// </summary>
    public string TagInputStatistics => string.Join(" · ", NewTagInput.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries).Select(TagNormalizer.Normalize).Where(t => t.Length > 0).Select(t => $"{t.Length}/30 caractères"));

    /// <summary>
    /// Saving requires that no operation is running, that there are no duplicate or overlong tags,
    /// and that there are 13 tags or fewer. The EditTags handler re-evaluates this after every
    /// collection change.
    /// </summary>
    private bool CanSave() => !IsBusy && !HasDuplicateTags && !HasOverlongTags && EditTags.Count <= 13;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    /// <summary>
    /// Splits the input on commas, normalizes each part and adds them all only if none is too long
    /// and the total stays within 13. For example, 11 existing tags plus "a, b, c" gives 14, so
    /// nothing is added.
    /// </summary>
    [RelayCommand] private void AddTag()
    {
        var proposals = NewTagInput.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
            .Select(TagNormalizer.Normalize)
            .Where(t => t.Length > 0)
            .ToList();
        var overlong = proposals.Where(t => t.Length > TagNormalizer.MaxLength).ToList();
        if (overlong.Count > 0)
        {
            StatusMessage = "Ajout refusé : " + string.Join(", ", overlong.Select(t => $"« {t} » ({t.Length}/30 caractères)")) + ". Raccourcissez ces tags avant de les ajouter.";
            return;
        }
        if (EditTags.Count + proposals.Count > 13)
        {
            StatusMessage = "Ajout refusé : 13 tags maximum par annonce. Retirez un tag ou réduisez votre saisie.";
            return;
        }
        foreach (var newTag in proposals)
        {
            // This guard can never stop the loop early, because the total was already checked
            // above. It caps the list at 13 anyway.
            if (EditTags.Count >= 13) break;
            EditTags.Add(newTag);
        }
        // When no focus keyword is set yet, one is picked from the title and the tags now present.
        FocusKeyword ??= SeoScoringService.ChooseDefaultFocus(EditTitle, EditTags);
        NewTagInput = string.Empty;
        // Duplicates are allowed into the list but block saving. The message stays until the
        // EditTags handler sees the duplicates resolved.
        StatusMessage = HasDuplicateTags ? "Tags en double : les deux exemplaires sont en rouge. Retirez le doublon avant d'enregistrer." : null;
        RecomputeLiveScore();
    }
    /// <summary>
    /// Removes the first tag equal to the given text. When that tag was the focus keyword, the
    /// focus moves to the first remaining tag, or to null when none remain.
    /// </summary>
    [RelayCommand] private void RemoveTag(string? tag)
    {
        if (tag is null) return;
        EditTags.Remove(tag);
        if (tag == FocusKeyword)
            FocusKeyword = EditTags.FirstOrDefault();
        RecomputeLiveScore();
    }
    /// <summary>
    /// The live SEO score and its tier flags are set together in RecomputeLiveScore. Exactly one
    /// tier flag is true when the tier is one of the four known strings.
    /// </summary>
    [ObservableProperty] private int liveScore;
    [ObservableProperty] private bool liveScoreIsGood;
    [ObservableProperty] private bool liveScoreIsWarning;
    [ObservableProperty] private bool liveScoreIsBad;
    [ObservableProperty] private bool liveScoreIsUnknown;
    /// <summary>Indique si le SEO score est calculé sur un inventaire complet ou partiel (audit partiel).</summary>
    [ObservableProperty] private string? seoCoverageDisplay;
    [ObservableProperty] private int qualityScore;
    [ObservableProperty] private bool qualityScoreIsGood;
    [ObservableProperty] private bool qualityScoreIsWarning;
    [ObservableProperty] private bool qualityScoreIsBad;
    [ObservableProperty] private bool qualityScoreIsUnknown;
    /// <summary>Indique si le Quality Score est calculé sur un inventaire complet ou partiel (médias partiels).</summary>
    [ObservableProperty] private string? qualityCoverageDisplay;
    [ObservableProperty] private string? seoChecklistSummary = string.Empty;
    [ObservableProperty] private string? qualityChecklistSummary = string.Empty;
    [ObservableProperty] private bool isHistoryVisible;
    public ObservableCollection<MiroRix.Desktop.Models.ListingVersionVm> VersionHistory { get; } = [];
    [RelayCommand] private void ToggleHistory() => IsHistoryVisible = !IsHistoryVisible;

    [ObservableProperty] private string? imageUrl;
    [ObservableProperty] private string? reference;
    [ObservableProperty] private string editTitle = string.Empty;
    [ObservableProperty] private string editDescription = string.Empty;
    [ObservableProperty] private decimal editPrice;
    [ObservableProperty] private int editQuantity;
    [ObservableProperty] private string? materials;
    public ObservableCollection<MiroRix.Desktop.Models.InformationTickerItem> Highlights { get; } = [];
    /// <summary>
    /// Null means the listing has no Etsy counterpart, which disables publishing, the online link
    /// and, outside demo mode, media upload.
    /// </summary>
    private System.Nullable<long> _remoteId;
    private int _listingId;
    private int? _imageCount;
    /// <summary>
    /// Last known photo and video inventory. It is persisted under the listing:{id}:media-audit
    /// settings key and used for the gallery, the clarity checks and the quality score.
    /// </summary>
    private MiroRix.Application.SEO.ListingMediaAudit? _mediaAudit;
    private bool _isLoaded;
    /// <summary>
    /// JSON snapshot of the editable fields taken at load and after each save. HasPendingEdits
    /// compares against it.
    /// </summary>
    private string? _initialEditState;
    /// <summary>
    /// Raised with a section name ("save", "tags", "title", "media", "quantity", "description") so
    /// the view can scroll to that part of the editor.
    /// </summary>
    public event System.Action<string>? SectionFocusRequested;
    [ObservableProperty] private bool hasPendingEdits;
    [RelayCommand] private void FocusEditorSection(string section) => SectionFocusRequested?.Invoke(section);
    /// <summary>
    /// The snapshot covers the text fields, price, quantity, reference, focus keyword and tag
    /// order. Media changes do not count as pending edits.
    /// </summary>
    private string CaptureEditState() => JsonSerializer.Serialize(new { EditTitle, EditDescription, EditPrice, EditQuantity, Materials, Reference, FocusKeyword, Tags = EditTags.ToArray() });
    /// <summary>
    /// Rebuilds the ticker of actionable hints. Each hint carries the section the focus command
    /// should jump to.
    /// </summary>
    private void RefreshHighlights()
    {
        // Skipped while loading, so that setting fields one by one does not produce hints or a
        // baseline from a half-filled listing.
        if (!_isLoaded) return;
        // If no baseline exists yet, the current state becomes it, so the first call after loading
        // shows no pending edits.
        _initialEditState ??= CaptureEditState();
        HasPendingEdits = _initialEditState != CaptureEditState();
        Highlights.Clear();
        if (HasPendingEdits) Highlights.Add(new(
            "Modifications non enregistrées — rejoindre le bouton Enregistrer",
            FocusEditorSectionCommand,
            "save"));
        if (EditTags.Count < 13) Highlights.Add(new($"Tags : {EditTags.Count}/13 renseignés — compléter les expressions utiles", FocusEditorSectionCommand, "tags"));
        if (HasOverlongTags) Highlights.Add(new("Certains tags dépassent 30 caractères — corriger les tags concernés", FocusEditorSectionCommand, "tags"));
        if (HasDuplicateTags) Highlights.Add(new("Des tags sont en double — vérifier la sélection", FocusEditorSectionCommand, "tags"));
        if (string.IsNullOrWhiteSpace(EditTitle)) Highlights.Add(new("Titre manquant — décrire clairement l’article", FocusEditorSectionCommand, "title"));
        // Only an image count known to be zero triggers this. A null count means the images were
        // never counted.
        if (_imageCount == 0) Highlights.Add(new("Aucune photo enregistrée pour cette annonce — ouvrir les médias", FocusEditorSectionCommand, "media"));
        // Counts photos whose alt text is empty or blank. For example, 5 audited photos with 2
        // blank alt texts gives "2 photo(s) sans texte alternatif connu".
        if (_mediaAudit?.Photos is { } photos && photos.Count(photo => string.IsNullOrWhiteSpace(photo.AltText)) is > 0 and var missingAlt) Highlights.Add(new($"{missingAlt} photo(s) sans texte alternatif connu — compléter l’accessibilité", FocusEditorSectionCommand, "media"));
        // A null video list means the inventory is unknown and adds no hint. Only a known empty
        // list does.
        if (_mediaAudit?.Videos is { Count: 0 }) Highlights.Add(new("Aucune vidéo dans le dernier inventaire Etsy — consulter les médias", FocusEditorSectionCommand, "media"));
        // A quantity of zero or less is reported as out of stock, and 1 to 4 as low stock. From 5
        // up, no stock hint is shown.
        if (EditQuantity <= 0) Highlights.Add(new("Rupture de stock — vérifier la quantité de l’annonce", FocusEditorSectionCommand, "quantity"));
        else if (EditQuantity < 5) Highlights.Add(new($"Stock faible : {EditQuantity} unité(s) — vérifier la quantité", FocusEditorSectionCommand, "quantity"));
        // This reminder is always added last, whatever the listing state.
        Highlights.Add(new("Description : relire les dimensions, le contenu vendu et les informations pratiques", FocusEditorSectionCommand, "description"));
    }

    /// <summary>
    /// All services after settings are optional, and each feature checks for its own service before
    /// using it.
    /// </summary>
    public ListingEditorViewModel(IListingRepository listingRepository, IListingVersionRepository versionRepository, ListingEditService editService, AppNavigator navigator, IAppSettingRepository settings, IAiAssistantService? assistant = null, AiSessionSettings? aiSession = null, MiroRix.Application.Etsy.IEtsyGateway? gateway = null, MiroRix.Application.Etsy.IEtsySessionStore? sessions = null, IDialogService? dialog = null, IMediaFilePicker? mediaPicker = null, MiroRix.Application.Media.IMediaProcessor? mediaProcessor = null, IExternalBrowser? externalBrowser = null)
    {
        _listingRepository = listingRepository;
        _versionRepository = versionRepository;
        _editService = editService;
        _navigator = navigator;
        _settings = settings;
        _gateway = gateway;
        _sessions = sessions;
        _dialog = dialog;
        _mediaPicker = mediaPicker;
        _mediaProcessor = mediaProcessor;
        _externalBrowser = externalBrowser;
        _assistant = assistant; _aiSession = aiSession;
        // Any tag change refreshes the derived tag properties and the save command, drops AI
        // verdicts that were based on the old tags, rescores, and passes the new tags to the tags
        // tutorial.
        EditTags.CollectionChanged += (_, __) =>
        {
            OnPropertyChanged(nameof(TagOccurrences));
            OnPropertyChanged(nameof(HasDuplicateTags));
            OnPropertyChanged(nameof(HasOverlongTags));
            // The duplicate-tag warning set by AddTag is cleared automatically once no duplicates
            // remain. Other status messages are left alone.
            if (!HasDuplicateTags && StatusMessage?.StartsWith("Tags en double", System.StringComparison.Ordinal) == true) StatusMessage = null;
            SaveCommand.NotifyCanExecuteChanged();
            InvalidateAiScoring();
            RecomputeLiveScore();
            TagsTutorial.Tags = EditTags.ToArray();
            TagsTutorial.Refresh();
        };
    }

    /// <summary>
    /// Only a tag already in the list can become the focus keyword, compared with the collection's
    /// default equality (case-sensitive).
    /// </summary>
    [RelayCommand] private void SetFocus(string? tag) { if (tag is not null && EditTags.Contains(tag)) FocusKeyword = tag; }
    /// <summary>
    /// Does nothing when no AI results exist, so a later status message is not overwritten by a
    /// needless "invalidated" notice.
    /// </summary>
    private void InvalidateAiScoring()
    {
        if (_aiRuleResults.Count == 0) return;
        _aiRuleResults.Clear();
        AiScoringStatus = "Évaluation IA invalidée par vos modifications : relancez-la si besoin.";
        OnPropertyChanged(nameof(HasAiScoring));
    }
    /// <summary>
    /// Fills the editor from storage. Scoring is held off until the end, because each field
    /// assignment below fires its change handler.
    /// </summary>
    public async System.Threading.Tasks.Task LoadAsync(int listingId)
    {
        // Resetting the flag and baseline makes RecomputeLiveScore and RefreshHighlights return
        // early while the fields are filled, which matters when RestoreVersionAsync reloads over
        // an already loaded listing.
        _isLoaded = false;
        _initialEditState = null;
        AssistantResponse = "";
        _aiRuleResults.Clear();
        AiScoringStatus = null;
        _listingId = listingId;
        var listing = await _listingRepository.GetByIdAsync(listingId);
        if (listing is null)
        {
            // For a missing listing the method returns with _isLoaded still false, so the editor
            // shows no score or highlights.
            return;
        }
        EditTitle = listing.Title;
        EditDescription = listing.Description ?? string.Empty;
        EditPrice = listing.Price;
        EditQuantity = listing.Quantity;
        Reference = listing.ExternalReference;
        Materials = listing.Materials;
        _remoteId = listing.RemoteId;
        // _remoteId is a plain field, so the properties and commands that depend on it are
        // notified by hand.
        OnPropertyChanged(nameof(CanPublishToEtsy));
        OnPropertyChanged(nameof(CanViewOnlineListing));
        OnPropertyChanged(nameof(CanManageMedia));
        OnPropertyChanged(nameof(PublishTooltip));
        PublishToEtsyCommand.NotifyCanExecuteChanged();
        UploadPhotoCommand.NotifyCanExecuteChanged();
        UploadVideoCommand.NotifyCanExecuteChanged();
        var images = await _listingRepository.GetImagesAsync(listingId);
        ImageUrl = images.FirstOrDefault()?.Url;
        _imageCount = images.Count;
        // The stored audit from the last Etsy inventory or demo change. It may be null when none
        // has been recorded.
        _mediaAudit = await ListingMediaAuditService.LoadAsync(_settings, listingId);
        MediaGallery = MiroRix.Desktop.Models.ListingMediaGalleryVm.Build(images, _mediaAudit, true, false);
        MediaGallery.DeletePhotoAsync = DeletePhotoAsync;
        MediaGallery.DeleteVideoAsync = DeleteVideoAsync;
        MediaGallery.UpdateAltTextAsync = UpdateAltTextAsync;
        AltTextTutorial.IsDemoMode = IsDemoMode;
        AltTextTutorial.Photos = MediaGallery.Photos;
        AltTextTutorial.Refresh();
        VideoTutorial.Videos = MediaGallery.Videos;
        VideoTutorial.IsInventoryKnown = MediaGallery.VideosKnown;
        VideoTutorial.HasConnectedShop = CanManageMedia;
        VideoTutorial.Refresh();
        // Clearing and adding tags fires the collection handler for each change, but its rescoring
        // has no effect until _isLoaded is set below.
        EditTags.Clear();
        foreach (var tag in await _listingRepository.GetTagsAsync(listingId))
        {
            EditTags.Add(tag.Value);
        }

        TagsTutorial.Tags = EditTags.ToArray();
        TagsTutorial.Refresh();
        DescriptionTutorial.Description = EditDescription;
        DescriptionTutorial.Title = EditTitle;
        DescriptionTutorial.Tags = EditTags.ToArray();
        DescriptionTutorial.Refresh();
        var savedFocus = await _settings.GetAsync($"listing:{listingId}:focus");
        // The saved focus keyword is used only if it still matches a current tag, ignoring case.
        // Otherwise a default is chosen from the title and tags.
        FocusKeyword = EditTags.FirstOrDefault(t => t.Equals(savedFocus, StringComparison.OrdinalIgnoreCase))
            ?? MiroRix.Application.SEO.SeoScoringService.ChooseDefaultFocus(listing.Title, EditTags);
        await LoadHistoryAsync();
        // Scoring is enabled and the baseline captured only after all fields, tags and focus are
        // set, so a freshly loaded listing shows no pending edits.
        _isLoaded = true;
        _initialEditState = CaptureEditState();
        RecomputeLiveScore();
    }

    /// <summary>
    /// Rebuilds the history list from the version repository. Every entry shows the current editor
    /// title, not the title at the time of the change.
    /// </summary>
    private async System.Threading.Tasks.Task LoadHistoryAsync()
    {
        var versions = await _versionRepository.GetForListingAsync(_listingId);
        VersionHistory.Clear();
        foreach (var version in versions)
        {
            VersionHistory.Add(new MiroRix.Desktop.Models.ListingVersionVm
            {
                Id = version.Id,
                ListingId = version.ListingId,
                ListingTitle = EditTitle,
                FieldName = version.FieldName,
                OldValue = version.OldValue,
                NewValue = version.NewValue,
                ChangeSource = version.ChangeSource,
                CreatedAt = version.CreatedAt
            });
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async System.Threading.Tasks.Task SaveAsync()
    {
        // IsBusy also disables the save command through CanSave while the save is running.
        IsBusy = true;
        try
        {
            // The description is sanitized before storage, and the change is recorded with the
            // source "manuel" together with the focus keyword.
            await _editService.SaveAsync(_listingId, new MiroRix.Domain.Interfaces.ListingUpdateInput(EditTitle, MiroRix.Application.Content.HtmlDescriptionService.Sanitize(EditDescription), EditPrice, EditQuantity, EditTags.ToList(), Reference, Materials), "manuel", FocusKeyword);
            // The focus keyword is stored separately per listing so LoadAsync can restore it. Null
            // is stored as an empty string.
            await _settings.SetAsync($"listing:{_listingId}:focus", FocusKeyword ?? "");
            // The new baseline clears HasPendingEdits once RecomputeLiveScore refreshes the
            // highlights on the next line.
            _initialEditState = CaptureEditState();
            RecomputeLiveScore();
            await LoadHistoryAsync();
            StatusMessage = "Annonce enregistrée. Vous pouvez continuer à la modifier.";
        }
        catch
        {
            StatusMessage = "L'enregistrement de l'annonce n'a pas abouti. Vos modifications restent dans l'éditeur.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns a session that can write listings, or null after setting a status message. It
    /// returns null without a message only when no session store exists.
    /// </summary>
    private async System.Threading.Tasks.Task<MiroRix.Application.Etsy.EtsySession?> LoadWritableSessionAsync()
    {
        if (_sessions is null)
        {
            return null;
        }
        // When a gateway is available, the session is loaded through it so it can be validated.
        // Otherwise the stored session is taken as it is.
        var session = _gateway is null ? await _sessions.LoadAsync() : await _sessions.LoadValidAsync(_gateway);
        if (session?.Shop is null)
        {
            StatusMessage = "Connectez votre boutique Etsy avant de publier.";
            return null;
        }
        // Scopes are a space-separated list, and writing requires the exact token "listings_w". A
        // session granted without it has to be reconnected.
        if (string.IsNullOrEmpty(session.Scopes) || !session.Scopes.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Contains("listings_w"))
        {
            StatusMessage = "Déconnectez puis reconnectez votre boutique Etsy pour autoriser la publication (droit d'écriture non accordé lors de la connexion actuelle).";
            return null;
        }
        return session;
    }

    /// <summary>
    /// Publishing needs an idle editor and an Etsy id. Whether a session is writable is checked
    /// only when the command runs.
    /// </summary>
    private bool CanPublish() => !IsBusy && CanPublishToEtsy;

    [RelayCommand(CanExecute = nameof(CanPublish))]
    private async System.Threading.Tasks.Task PublishToEtsyAsync()
    {
        if (_remoteId is not { } remoteId || _gateway is null) return;
        // Confirmation is skipped when no dialog service exists. The price is shown with two
        // decimals, for example 12.5 becomes "12.50 €".
        if (_dialog is not null && !await _dialog.ConfirmAsync("Publier la mise à jour sur Etsy ?", $"Le titre, la description, les tags, le prix ({EditPrice:0.00} €) et la quantité ({EditQuantity}) de « {EditTitle} » vont être envoyés sur votre boutique Etsy et remplaceront la version actuelle de l'annonce en ligne. Les images et leur texte alternatif ne sont pas concernés.", "Publier", false)) return;
        IsBusy = true;
        try
        {
            var session = await LoadWritableSessionAsync();
            if (session is null) return;
            // The photo count is taken before publishing so it can be compared with what Etsy
            // returns after the refresh below.
            var photoCountBeforePublish = _mediaAudit?.Photos?.Count;
            // The description is sent as plain text, not the HTML kept locally. The listing is
            // marked as synced only after Etsy accepts the update.
            await _gateway.UpdateListingAsync(session, remoteId, new MiroRix.Application.Etsy.EtsyListingUpdate(EditTitle, MiroRix.Application.Content.HtmlDescriptionService.ToPlainText(EditDescription), EditTags.ToList(), EditPrice, EditQuantity, Reference), System.Threading.CancellationToken.None);
            await _listingRepository.MarkSyncedAsync(_listingId);
            try
            {
                // The gallery refresh has its own catch, so a failed read after a successful
                // update is reported separately from a publish failure.
                await RefreshRemoteMediaAsync(session, remoteId);
            }
            catch
            {
                // La mise à jour textuelle a déjà été acceptée par Etsy : ne donnez pas l'impression
                // que la publication entière a échoué si seule la relecture serveur n'a pas abouti.
                StatusMessage = "Les champs ont été publiés sur Etsy, mais la galerie n’a pas pu être actualisée. Synchronisez la boutique pour vérifier les photos.";
                return;
            }
            // The warning is shown only when photos were known before and Etsy now returns fewer.
            // For example, 6 before and 5 after triggers it, while an unknown earlier count never
            // does.
            StatusMessage = photoCountBeforePublish is > 0 && _mediaAudit?.Photos?.Count < photoCountBeforePublish
                ? "Les champs ont été publiés, mais Etsy a renvoyé moins de photos qu’avant. Vérifiez les photos directement sur Etsy."
                : "Titre, description, tags, prix et quantité publiés sur Etsy. La galerie photo a été actualisée.";
        }
        catch (MiroRix.Application.Etsy.EtsyGatewayException exception)
        {
            StatusMessage = exception.Message;
        }
        catch
        {
            StatusMessage = "La publication sur Etsy n'a pas abouti. Vos données locales sont conservées.";
        }
        finally
        {
            IsBusy = false;
        }
    }
    private readonly MiroRix.Application.Media.IMediaProcessor? _mediaProcessor;
    /// <summary>
    /// Same rule as CanManageMedia plus the busy check. IsBusy notifications do not re-query this
    /// command.
    /// </summary>
    private bool CanUploadMedia() => !IsBusy && (CanPublishToEtsy || IsDemoMode);

    /// <summary>
    /// Deletes one photo from Etsy and/or local storage, then rebuilds the gallery, rescores and
    /// re-reads Etsy when a remote delete happened.
    /// </summary>
    private async System.Threading.Tasks.Task DeletePhotoAsync(MiroRix.Desktop.Models.MediaGalleryItem item)
    {
        // A photo can be deleted when it has a local image id, or when the listing is on Etsy and
        // the photo has an Etsy image id.
        if (IsBusy || !item.CanDelete || !MediaGallery.Photos.Contains(item) || (item.LocalImageId is null && (_remoteId is null || item.EtsyImageId is null))) return;
        // A destructive delete needs confirmation, so it is refused outright when no dialog is
        // available.
        if (_dialog is null)
        {
            StatusMessage = "La confirmation de suppression est indisponible.";
            return;
        }
        IsBusy = true;
        var removedOnEtsy = false;
        try
        {
            var remote = _remoteId is not null;
            if (!await _dialog.ConfirmAsync(
                "Supprimer cette photo ?",
                remote
                    ? $"{item.Label} sera retirée de cette annonce sur Etsy et de la galerie locale. Les autres photos et vos modifications en cours seront conservées."
                    : $"{item.Label} sera retirée de cette annonce locale. Le fichier d’origine ne sera pas supprimé.",
                "Supprimer", isDestructive: true)) return;
            if (_remoteId is { } remoteId)
            {
                if (_gateway is null || (item.EtsyImageId is null && string.IsNullOrWhiteSpace(item.ImageUrl)))
                {
                    StatusMessage = "Connectez votre boutique puis synchronisez les photos avant de supprimer.";
                    return;
                }
                var session = await LoadWritableSessionAsync();
                if (session is null) return;
                // The delete is done by Etsy image id when one is known, and by image URL
                // otherwise. The earlier check ensures one of the two exists.
                if (item.EtsyImageId is { } imageId)
                    await _gateway.DeleteListingImageAsync(session, remoteId, imageId, CancellationToken.None);
                else
                    await _gateway.DeleteListingImageAsync(session, remoteId, item.ImageUrl!, CancellationToken.None);
                // Set right after the remote delete, so later failures can tell the user that the
                // Etsy copy is already gone.
                removedOnEtsy = true;
            }
            if (item.LocalImageId is { } localImageId)
                await _listingRepository.DeleteImageAsync(_listingId, localImageId);
            if (_mediaAudit?.Photos is not null)
            {
                // The gallery position is used as the audit index, so the photos in the audit and
                // in the gallery must be in the same order.
                var index = MediaGallery.Photos.IndexOf(item);
                _mediaAudit = _mediaAudit with { Photos = _mediaAudit.Photos.Where((_, i) => i != index).ToList() };
                await _settings.SetAsync($"listing:{_listingId}:media-audit", System.Text.Json.JsonSerializer.Serialize(_mediaAudit));
            }
            var images = await _listingRepository.GetImagesAsync(_listingId);
            // When an audit exists its first photo becomes the preview, even if the stored images
            // differ. Otherwise the first stored image is used.
            ImageUrl = _mediaAudit?.Photos is { } auditPhotos ? auditPhotos.FirstOrDefault()?.Url : images.FirstOrDefault()?.Url;
            _imageCount = _mediaAudit?.Photos?.Count ?? images.Count;
            MediaGallery = MiroRix.Desktop.Models.ListingMediaGalleryVm.Build(images, _mediaAudit, true, false);
            MediaGallery.DeletePhotoAsync = DeletePhotoAsync;
            MediaGallery.DeleteVideoAsync = DeleteVideoAsync;
            MediaGallery.UpdateAltTextAsync = UpdateAltTextAsync;
            AltTextTutorial.Photos = MediaGallery.Photos;
            AltTextTutorial.Refresh();
            await _editService.RescoreAsync(_listingId);
            RecomputeLiveScore();
            // After a remote delete, Etsy's own inventory is read back so ranks and ids match the
            // server.
            if (removedOnEtsy)
            {
                var session = await LoadWritableSessionAsync();
                if (session is null) return;
                try { await RefreshRemoteMediaAsync(session, _remoteId!.Value); }
                catch { StatusMessage = "Photo supprimée sur Etsy, mais actualisation locale impossible. Synchronisez la boutique."; return; }
            }
            StatusMessage = removedOnEtsy ? "Photo supprimée sur Etsy et dans la galerie." : "Photo retirée de l’annonce locale. Le fichier d’origine est conservé.";
        }
        catch (MiroRix.Application.Etsy.EtsyGatewayException exception)
        {
            StatusMessage = exception.Message;
        }
        catch
        {
            StatusMessage = removedOnEtsy ? "Photo supprimée sur Etsy, mais actualisation locale impossible. Synchronisez la boutique." : "Suppression impossible. La photo est conservée.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Removes a video from Etsy, or from the demo copy in demo mode. It needs an Etsy id for both
    /// the listing and the video.
    /// </summary>
    private async System.Threading.Tasks.Task DeleteVideoAsync(MiroRix.Desktop.Models.MediaGalleryItem item)
    {
        if (IsDemoMode)
        {
            await DeleteDemoVideoAsync(item);
            return;
        }
        if (IsBusy || !item.CanDelete || !MediaGallery.Videos.Contains(item) || _remoteId is not { } remoteId || item.EtsyImageId is not { } videoId || _gateway is null) return;
        if (_dialog is null)
        {
            StatusMessage = "La confirmation de suppression est indisponible.";
            return;
        }
        IsBusy = true;
        try
        {
            if (!await _dialog.ConfirmAsync("Supprimer cette vidéo ?", $"{item.Label} sera retirée de cette annonce sur Etsy. Les autres médias et vos modifications en cours seront conservés.", "Supprimer", isDestructive: true)) return;
            var session = await LoadWritableSessionAsync();
            if (session is null) return;
            // Only the video list is refreshed afterwards. The photo inventory is left as it is.
            await _gateway.DeleteListingVideoAsync(session, remoteId, videoId, CancellationToken.None);
            await RefreshRemoteVideosAsync(session, remoteId);
            StatusMessage = "Vidéo supprimée sur Etsy et dans la galerie.";
        }
        catch (MiroRix.Application.Etsy.EtsyGatewayException exception)
        {
            StatusMessage = exception.Message;
        }
        catch
        {
            StatusMessage = "Suppression impossible. La vidéo est conservée.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Enregistre un texte alternatif dans Etsy en renvoyant la photo déjà distante à la même position.</summary>
    /// <param name="item">Photo à mettre à jour dans la galerie dérivée de l’état Etsy.</param>
    /// <param name="newAltText">Nouveau texte alternatif saisi par l’auteur.</param>
    /// <returns>Tâche terminée après tentative d’envoi et actualisation dérivée.</returns>
    private async System.Threading.Tasks.Task UpdateAltTextAsync(MiroRix.Desktop.Models.MediaGalleryItem item, string newAltText)
    {
        if (IsDemoMode)
        {
            await UpdateDemoAltAsync(item, newAltText);
            return;
        }
        // The photo must still be in the gallery and have a URL to download from.
        if (IsBusy || !item.CanEditAltText || !MediaGallery.Photos.Contains(item) || _remoteId is not { } remoteId || _gateway is null || string.IsNullOrWhiteSpace(item.ImageUrl)) return;
        IsBusy = true;
        try
        {
            var session = await LoadWritableSessionAsync();
            if (session is null) return;
            // Gallery position 0 becomes Etsy rank 1, so the re-upload takes the slot of the
            // original photo.
            var rank = MediaGallery.Photos.IndexOf(item) + 1;
            // The temporary file keeps the extension of the URL path, for example .jpg, under a
            // unique name in the system temp folder.
            var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"seo-studio-alt-{System.Guid.NewGuid():N}{System.IO.Path.GetExtension(new Uri(item.ImageUrl).LocalPath)}");
            await using (var download = await AltTextDownloadClient.GetStreamAsync(item.ImageUrl))
            await using (var file = System.IO.File.Create(tempFile)) await download.CopyToAsync(file);
            try
            {
                await _gateway.UploadListingImageAsync(session, remoteId, tempFile, rank, newAltText, CancellationToken.None, overwrite: true);
            }
            finally
            {
                // The temporary copy is deleted whether or not the upload succeeded, and deletion
                // errors are ignored.
                try { System.IO.File.Delete(tempFile); } catch { }
            }
            await RefreshRemoteMediaAsync(session, remoteId);
            StatusMessage = "Texte alternatif mis à jour.";
        }
        catch (MiroRix.Application.Etsy.EtsyGatewayException exception)
        {
            StatusMessage = exception.Message;
        }
        catch
        {
            StatusMessage = "La mise à jour du texte alternatif n'a pas abouti.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUploadMedia))]
    private async System.Threading.Tasks.Task UploadPhotoAsync()
    {
        if (IsDemoMode)
        {
            await UploadDemoMediaAsync(false);
            return;
        }
        if (_remoteId is not { } remoteId || _gateway is null || _mediaPicker is null) return;
        var files = await _mediaPicker.PickMediaAsync(false);
        if (files.Count == 0) return;
        IsBusy = true;
        try
        {
            var session = await LoadWritableSessionAsync();
            if (session is null) return;
            await RefreshRemoteMediaAsync(session, remoteId);
            // New photos go after the existing ones. For example, with 18 photos the first new one
            // gets rank 19.
            var rank = (_mediaAudit?.Photos?.Count ?? 0) + 1;
            // With MaximumPhotos at 20, 18 photos plus 3 files gives 21, so the whole selection is
            // refused before anything is sent.
            if (rank - 1 + files.Count > ListingMediaPolicy.MaximumPhotos) { StatusMessage = "Limite Etsy : 20 photos par annonce. Choisissez moins de fichiers ou retirez une photo avant d’en ajouter."; return; }
            // One alt text, trimmed, applies to every photo in this batch. A blank field sends
            // none.
            var altText = string.IsNullOrWhiteSpace(NewPhotoAltText) ? null : NewPhotoAltText.Trim();
            foreach (var file in files)
            {
                var uploadPath = await PreparePhotoForUploadAsync(file);
                // A file that cannot be brought under the size limit stops the batch. Photos
                // already sent stay on Etsy, and the refresh below is skipped.
                if (uploadPath is null) return;
                try
                {
                    await _gateway.UploadListingImageAsync(session, remoteId, uploadPath, rank++, altText, CancellationToken.None);
                }
                finally
                {
                    // Only compressed copies are deleted. The picked original is never touched.
                    if (uploadPath != file && System.IO.File.Exists(uploadPath))
                        try { System.IO.File.Delete(uploadPath); } catch { }
                }
            }
            await RefreshRemoteMediaAsync(session, remoteId);
            // The alt text field is cleared only after a successful batch, so it stays available
            // for a retry.
            NewPhotoAltText = ""; StatusMessage = (files.Count == 1 ? "Photo ajoutée" : $"{files.Count} photos ajoutées") + " sur Etsy et affichées dans la galerie.";
        }
        catch (MiroRix.Application.Etsy.EtsyGatewayException exception)
        {
            StatusMessage = exception.Message;
        }
        catch
        {
            StatusMessage = "L'envoi de la photo à Etsy n'a pas abouti.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns the path to upload: the original when it is 4,000,000 bytes or less, otherwise a
    /// compressed copy from the media processor. It returns null, with a status message, when no
    /// copy gets small enough.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> PreparePhotoForUploadAsync(string file)
    {
        var original = new System.IO.FileInfo(file);
        if (original.Length <= 4_000_000) return file;
        if (_mediaProcessor?.IsAvailable != true)
        {
            StatusMessage = "Cette photo pèse " + MiroRix.Application.Media.MediaInfo.FormatSize(original.Length) + ". Le serveur accepte moins de 4,5 Mo par envoi; installez FFmpeg pour que l’app la compresse automatiquement.";
            return null;
        }
        var probe = await _mediaProcessor.ProbeAsync(file, CancellationToken.None);
        var extension = System.IO.Path.GetExtension(file).ToLowerInvariant();
        // PNG keeps its format. Every other extension is exported as JPEG.
        var format = extension == ".png" ? "png" : "jpg";
        // The long edge is capped at 3000 pixels. For example, a 4000×3000 photo gives 3000, while
        // a 2200×1500 photo keeps 2200.
        var emergencyLongEdge = System.Math.Min(3000, System.Math.Max(probe.Width, probe.Height));
        // Tried in order, from mild to strong. A JPEG whose long edge is 3000 is tried at (82,
        // 3000), then (72, 2800), then (62, 2400). PNG keeps quality 100 and only shrinks the edge
        // to 2500 and then 2000.
        ValueTuple<int, int>[] attempts = format == "png"
            ? [(100, emergencyLongEdge), (100, System.Math.Min(2500, emergencyLongEdge)), (100, System.Math.Min(2000, emergencyLongEdge))]
            : [(82, emergencyLongEdge), (72, System.Math.Min(2800, emergencyLongEdge)), (62, System.Math.Min(2400, emergencyLongEdge))];
        var outputDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MiroRix", "PhotoUploads");
        foreach (var (quality, edge) in attempts)
        {
            // The edge passed to the export is at least 64 pixels, so a tiny probed size cannot
            // give a zero or negative dimension.
            var result = await _mediaProcessor.ExportAsync(file, outputDirectory, new(false, format, quality, System.Math.Max(64, edge), true, 0, null), CancellationToken.None);
            if (result.Bytes <= 4_000_000) return result.Path;
            // An export that is still too large is deleted before the next attempt, so only the
            // accepted output remains for the caller to clean up.
            try { System.IO.File.Delete(result.Path); } catch { }
        }
        StatusMessage = "La photo reste trop volumineuse après compression (" + MiroRix.Application.Media.MediaInfo.FormatSize(original.Length) + "). Réduisez sa taille avant de l’envoyer.";
        return null;
    }
    /// <summary>
    /// Reads Etsy's photo inventory, keeps the videos already known, persists the merged audit and
    /// rebuilds the gallery, preview, counts and tutorials from it. Callers must have checked that
    /// _gateway is not null.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshRemoteMediaAsync(MiroRix.Application.Etsy.EtsySession session, long remoteId)
    {
        var audit = await _gateway!.ListingImagesAsync(session, remoteId, CancellationToken.None);
        // The photo listing call decides the photos, while videos carry over from the previous
        // audit and are only replaced by RefreshRemoteVideosAsync.
        _mediaAudit = audit with { Videos = _mediaAudit?.Videos };
        await _settings.SetAsync($"listing:{_listingId}:media-audit", System.Text.Json.JsonSerializer.Serialize(_mediaAudit));
        var images = await _listingRepository.GetImagesAsync(_listingId);
        // The audit photo count is preferred, because on Etsy-linked listings the local image rows
        // may lag behind the server.
        _imageCount = _mediaAudit?.Photos?.Count ?? images.Count;
        ImageUrl = _mediaAudit?.Photos is { } photos ? photos.FirstOrDefault()?.Url : images.FirstOrDefault()?.Url;
        MediaGallery = MiroRix.Desktop.Models.ListingMediaGalleryVm.Build(images, _mediaAudit, true, false);
        MediaGallery.DeletePhotoAsync = DeletePhotoAsync; MediaGallery.DeleteVideoAsync = DeleteVideoAsync; MediaGallery.UpdateAltTextAsync = UpdateAltTextAsync;
        AltTextTutorial.Photos = MediaGallery.Photos; AltTextTutorial.Refresh(); VideoTutorial.Videos = MediaGallery.Videos; VideoTutorial.IsInventoryKnown = MediaGallery.VideosKnown; VideoTutorial.HasConnectedShop = CanManageMedia; VideoTutorial.Refresh(); RecomputeLiveScore();
    }

    [RelayCommand(CanExecute = nameof(CanUploadMedia))]
    private async System.Threading.Tasks.Task UploadVideoAsync()
    {
        if (IsDemoMode)
        {
            await UploadDemoMediaAsync(true);
            return;
        }
        if (_remoteId is not { } remoteId || _gateway is null || _mediaPicker is null) return;
        var files = await _mediaPicker.PickMediaAsync(true);
        if (files.Count == 0) return;
        IsBusy = true;
        try
        {
            var session = await LoadWritableSessionAsync();
            if (session is null) return;
            await RefreshRemoteVideosAsync(session, remoteId);
            // With MaximumVideos at 2, one existing video plus two picked files gives 3, so
            // nothing is uploaded.
            if ((_mediaAudit?.Videos?.Count ?? 0) + files.Count > ListingMediaPolicy.MaximumVideos) { StatusMessage = "Limite Etsy : 2 vidéos par annonce. Choisissez moins de fichiers ou retirez une vidéo avant d’en ajouter."; return; }
            foreach (var file in files)
                await _gateway.UploadListingVideoAsync(session, remoteId, file, CancellationToken.None);
            // A failed refresh after successful uploads gets its own message, so the uploads are
            // not reported as failed.
            try { await RefreshRemoteVideosAsync(session, remoteId); }
            catch { StatusMessage = (files.Count == 1 ? "Vidéo envoyée" : $"{files.Count} vidéos envoyées") + " sur Etsy, mais la galerie n’a pas pu être actualisée. Synchronisez votre boutique pour l'afficher ici."; return; }
            StatusMessage = (files.Count == 1 ? "Vidéo envoyée" : $"{files.Count} vidéos envoyées") + " sur Etsy et affichée dans la galerie. Etsy peut encore mettre quelques minutes à générer sa vignette.";
        }
        catch (MiroRix.Application.Etsy.EtsyGatewayException exception)
        {
            StatusMessage = exception.Message;
        }
        catch
        {
            StatusMessage = "L'envoi de la vidéo à Etsy n'a pas abouti.";
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>
    /// Replaces only the videos in the audit with Etsy's current list, or takes the whole video
    /// audit when none existed, then persists and rebuilds the gallery.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshRemoteVideosAsync(MiroRix.Application.Etsy.EtsySession session, long remoteId)
    {
        var videoAudit = await _gateway!.ListingVideosAsync(session, remoteId, CancellationToken.None);
        _mediaAudit = _mediaAudit is null ? videoAudit : _mediaAudit with { Videos = videoAudit.Videos };
        await _settings.SetAsync($"listing:{_listingId}:media-audit", System.Text.Json.JsonSerializer.Serialize(_mediaAudit));
        var images = await _listingRepository.GetImagesAsync(_listingId);
        MediaGallery = MiroRix.Desktop.Models.ListingMediaGalleryVm.Build(images, _mediaAudit, true, false);
        MediaGallery.DeletePhotoAsync = DeletePhotoAsync; MediaGallery.DeleteVideoAsync = DeleteVideoAsync; MediaGallery.UpdateAltTextAsync = UpdateAltTextAsync;
        RecomputeLiveScore();
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RestoreVersionAsync(MiroRix.Desktop.Models.ListingVersionVm? version)
    {
        if (version is null || !version.CanRestore) return;
        await _editService.RestoreFieldAsync(version.ListingId, version.FieldName, version.OldValue);
        await LoadAsync(_listingId);
        StatusMessage = $"Champ « {version.FieldName} » restauré.";
    }

    [RelayCommand]
    private void Cancel() => _navigator.GoBackToListings();

    partial void OnIsTitleTutorialOpenChanged(bool value) => OnPropertyChanged(nameof(IsChecklistVisible));
    partial void OnIsTitleClarityTutorialOpenChanged(bool value) => OnPropertyChanged(nameof(IsChecklistVisible));
    partial void OnIsAltTextTutorialOpenChanged(bool value) => OnPropertyChanged(nameof(IsChecklistVisible));
    partial void OnIsVideoTutorialOpenChanged(bool value) => OnPropertyChanged(nameof(IsChecklistVisible));
    partial void OnIsTagsTutorialOpenChanged(bool value) => OnPropertyChanged(nameof(IsChecklistVisible));
    partial void OnIsDescriptionTutorialOpenChanged(bool value) => OnPropertyChanged(nameof(IsChecklistVisible));
    /// <summary>
    /// Keeps every score-driven view in sync. The statistics are always notified, but the clarity
    /// checks, both scores, indicators, checklists, suggestions and highlights are recomputed only
    /// after LoadAsync.
    /// </summary>
    private void RecomputeLiveScore()
    {
        OnPropertyChanged(nameof(DescriptionStatistics));
        OnPropertyChanged(nameof(TitleStatistics));
        if (!_isLoaded) return;
        ClarityChecks.Clear();
        foreach (var check in ListingClarityAnalysis.Evaluate(EditTitle, EditDescription, Materials, FocusKeyword, _mediaAudit))
            ClarityChecks.Add(check);
        var result = MiroRix.Application.Scoring.EtsySeoScoringService.Evaluate(EditTitle, EditDescription, EditTags.ToList(), FocusKeyword);
        // An AI verdict takes the place of the local result for the same rule id. Rules without
        // one keep the local result.
        var mergedRules = result.Rules.Select(r => _aiRuleResults.TryGetValue(r.RuleId, out var aiResult) ? aiResult : r).ToList();
        // The result is rebuilt from the merged rules so that Score, Tier and coverage reflect the
        // AI verdicts.
        result = new MiroRix.Domain.Scoring.ScoreResult(result.Label, mergedRules, result.RulesetVersion);
        // The quality score depends only on the image count and the media audit, not on the text
        // fields.
        var qualityResult = MiroRix.Application.Scoring.ListingQualityScoringService.Evaluate(_imageCount, _mediaAudit);
        // A null score, for example when nothing could be evaluated, is shown as 0. The tier flags
        // below tell the view whether it is unknown.
        LiveScore = result.Score ?? 0;
        QualityScore = qualityResult.Score ?? 0;
        SeoCoverageDisplay = result.IsPartialAudit
            ? "Audit partiel · couverture " + result.CoverageDisplay
            : "Couverture " + result.CoverageDisplay;
        QualityCoverageDisplay = qualityResult.IsPartialAudit
            ? "Audit partiel · couverture " + qualityResult.CoverageDisplay
            : "Couverture " + qualityResult.CoverageDisplay;
        ScoreMethodDisplay = "Deux scores distincts, propres à SEO Studio : ils ne reproduisent aucun score officiel Etsy. Les critères non évaluables (jugement sémantique/visuel sans IA, catégorie, infos d'achat) sont exclus du calcul, pas pénalisés — d'où la couverture affichée sur chaque carte.";
        LiveScoreIsGood = result.Tier == "good";
        LiveScoreIsWarning = result.Tier == "warning";
        LiveScoreIsBad = result.Tier == "bad";
        LiveScoreIsUnknown = result.Tier == "unknown";
        QualityScoreIsGood = qualityResult.Tier == "good"; QualityScoreIsWarning = qualityResult.Tier == "warning"; QualityScoreIsBad = qualityResult.Tier == "bad"; QualityScoreIsUnknown = qualityResult.Tier == "unknown";
        Suggestions.Clear();
        foreach (var tip in MiroRix.Desktop.Models.ScoreRuleMapping.ToSuggestions(result.Rules.Concat(qualityResult.Rules)))
            Suggestions.Add(tip);
        SeoIndicators.Clear();
        // Indicators show applicable rules, while the checklists below show evaluable rules. The
        // two sets can differ.
        foreach (var rule in result.Rules.Where(r => r.Applicable))
            SeoIndicators.Add(MiroRix.Desktop.Models.ScoreRuleMapping.ToIndicator(rule));
        QualityIndicators.Clear();
        foreach (var rule in qualityResult.Rules.Where(r => r.Applicable))
            QualityIndicators.Add(MiroRix.Desktop.Models.ScoreRuleMapping.ToIndicator(rule));
        SeoChecklist.Clear();
        foreach (var item in result.Rules.Where(r => r.Evaluable).Select(MiroRix.Desktop.Models.ScoreRuleMapping.ToChecklistItem))
            SeoChecklist.Add(item);
        QualityChecklist.Clear();
        foreach (var item in qualityResult.Rules.Where(r => r.Evaluable).Select(MiroRix.Desktop.Models.ScoreRuleMapping.ToChecklistItem))
            QualityChecklist.Add(item);
        // The summary shows passed and total counts. For example, 7 passing items out of 9 gives
        // "Checklist SEO (7/9)".
        SeoChecklistSummary = $"Checklist SEO ({SeoChecklist.Count(c => c.Passed)}/{SeoChecklist.Count})";
        QualityChecklistSummary = $"Checklist Qualité ({QualityChecklist.Count(c => c.Passed)}/{QualityChecklist.Count})";
        // Highlights are rebuilt last, so they see the counts and pending-edit state just
        // computed.
        RefreshHighlights();
    }

    partial void OnAssistantResponseChanged(string? value) => OnPropertyChanged(nameof(HasAssistantResponse));

    partial void OnFocusKeywordChanged(string? value) => RecomputeLiveScore();

    /// <summary>
    /// Demo galleries are built with the Etsy rules, so every item is unlocked here for local
    /// media, deletion and, for photos, alt-text editing. Outside demo mode the flags from Build
    /// are kept.
    /// </summary>
    partial void OnMediaGalleryChanged(MiroRix.Desktop.Models.ListingMediaGalleryVm value)
    {
        if (!IsDemoMode) return;
        for (var index = 0; index < value.Photos.Count; index++)
            value.Photos[index] = value.Photos[index] with { AllowLocalMedia = true, CanEditAltText = true, CanDelete = true };
        for (var index = 0; index < value.Videos.Count; index++)
            value.Videos[index] = value.Videos[index] with { AllowLocalMedia = true, CanDelete = true };
    }

    /// <summary>
    /// Reference, price and quantity do not enter either score, so their changes only refresh the
    /// pending-edit state and the highlights.
    /// </summary>
    partial void OnReferenceChanged(string? value) => RefreshHighlights();
    partial void OnEditTitleChanged(string value)
    {
        TitleTutorial.CurrentTitle = value;
        TitleClarityTutorial.Title = value;
        // Any title change drops AI verdicts, because they were computed for the previous title.
        InvalidateAiScoring();
        RecomputeLiveScore();
    }
    /// <summary>
    /// The description tutorial is given the title and tags too, because its checks compare the
    /// description with them.
    /// </summary>
    partial void OnEditDescriptionChanged(string value)
    {
        DescriptionTutorial.Description = value;
        DescriptionTutorial.Title = EditTitle;
        DescriptionTutorial.Tags = EditTags.ToArray();
        DescriptionTutorial.Refresh();
        InvalidateAiScoring();
        RecomputeLiveScore();
    }
    partial void OnEditPriceChanged(decimal value)
    {
        RefreshHighlights();
    }

    partial void OnEditQuantityChanged(int value) => RefreshHighlights();
    /// <summary>
    /// Materials feed the clarity analysis, so changing them triggers a full rescore.
    /// </summary>
    partial void OnMaterialsChanged(string? value) => RecomputeLiveScore();
    partial void OnNewTagInputChanged(string value) => OnPropertyChanged(nameof(TagInputStatistics));
}
