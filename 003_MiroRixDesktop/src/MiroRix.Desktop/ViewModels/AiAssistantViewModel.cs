/*
 * Drives a listing assistant screen that offers either a local SEO analysis of a chosen listing or
 * a conversation with a remote assistant service. The constructor starts loading the listing
 * choices. Sends and quick actions go through RunAsync, which gathers the listing context, scores
 * it and either formats local suggestions or forwards recent turns to IAiAssistantService. The
 * IsBusy flag, a per-request cancellation source and the private turn history are shared between
 * commands. Changing the selected listing wipes the history and the visible messages.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.AI;
using MiroRix.Application.SEO;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

public partial class AiAssistantViewModel : ViewModelBase
{
    private readonly IListingRepository _repository;
    private readonly IAiAssistantService _assistant;
    private readonly AiSessionSettings _session;
    private readonly AppNavigator _navigator;
    /// <summary>
    /// Optional: when null, the focus keyword lookup is skipped and the media audit gets a null
    /// repository.
    /// </summary>
    private readonly IAppSettingRepository? _settings;
    /// <summary>
    /// Holds only turns from completed remote replies, stored as user/assistant pairs, so a failed
    /// or cancelled request leaves no trace here.
    /// </summary>
    private readonly List<AssistantTurn> _conversation = [];
    /// <summary>
    /// Set only while RunAsync is running, so Cancel has something to cancel; otherwise it is null.
    /// </summary>
    private CancellationTokenSource? _requestCancellation;
    /// <summary>
    /// Exposes the load started by the constructor so callers can await the listing choices being
    /// filled.
    /// </summary>
    public Task Initialization { get; }
    public ObservableCollection<AssistantListingChoice> Listings { get; } = [];
    public ObservableCollection<AssistantMessage> Messages { get; } = [];

    [ObservableProperty]
    private AssistantListingChoice? selectedListing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string prompt = "";

    [ObservableProperty]
    private bool useAi;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(NewConversationCommand), nameof(QuickActionCommand))]
    private bool isBusy;

    [ObservableProperty] private string status = "Choisissez une annonce pour commencer.";
    [ObservableProperty] private string scoreDisplay = "—";
    [ObservableProperty] private string listingSummary = "Aucune annonce sélectionnée";
    [ObservableProperty] private string lastResponse = "";
    /// <summary>
    /// Computed without a backing field, so OnSelectedListingChanged raises its change notification
    /// by hand.
    /// </summary>
    public bool HasListing => SelectedListing is not null;
    public string ModeDisplay => UseAi
        ? (string.IsNullOrWhiteSpace(_session.ApiKey) ? "Clé OpenAI manquante · à configurer dans Paramètres" : "Conversation IA · OpenAI")
        : "Analyse locale · Sans clé";

    [RelayCommand] private void OpenSettings() => _navigator.OpenSettings();

    public AiAssistantViewModel(IListingRepository repository, IAiAssistantService assistant, AiSessionSettings session, AppNavigator navigator, IAppSettingRepository? settings = null)
    {
        _repository = repository;
        _assistant = assistant;
        _session = session;
        _navigator = navigator;
        _settings = settings;
        Initialization = LoadAsync();
    }

    /// <summary>
    /// Every failure, repository errors included, is caught and turned into a status message, so
    /// the constructor's task never faults.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var listings = await _repository.GetAllAsync();
            foreach (var listing in listings) Listings.Add(new AssistantListingChoice(listing.Id, listing.Title));
            if (Listings.Count == 0) Status = "Importez votre catalogue depuis Annonces pour analyser une fiche.";
        }
        catch { Status = "Impossible de charger le catalogue. Revenez sur cette page pour réessayer."; }
    }

    private bool CanSend() => !IsBusy && !string.IsNullOrWhiteSpace(Prompt);
    private bool CanInteract() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private void NewConversation()
    {
        Messages.Clear(); _conversation.Clear(); LastResponse = ""; Prompt = ""; Status = "Nouvelle conversation prête.";
    }

    /// <summary>
    /// Does nothing when no request is running, because the field is null then.
    /// </summary>
    [RelayCommand] private void Cancel() => _requestCancellation?.Cancel();

    [RelayCommand]
    private void OpenEditor()
    {
        if (SelectedListing is not null) _navigator.OpenListingEditor(SelectedListing.Id);
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task QuickActionAsync(string action)
    {
        // "analyse" always runs locally, even when UseAi is on. Every other action only fills
        // Prompt for the user to send, and an unknown action falls back to the generic priorities
        // question.
        if (action == "analyse") { await RunAsync("Analyser les points SEO de cette annonce", local: true); return; }
        Prompt = UiText.Translate(action switch
        {
            "titres" => "Propose 3 titres clairs pour cette annonce en conservant uniquement ses caractéristiques connues. Explique brièvement chaque variante.",
            "tags" => "Propose jusqu'à 13 tags pertinents de 30 caractères maximum, sans doublons. Ne prétends pas connaître leur volume de recherche.",
            "description" => "Rédige une description structurée et naturelle à partir des informations de cette annonce. Indique les informations à compléter sans inventer de détails.",
            _ => "Quels sont les trois changements prioritaires pour améliorer cette annonce ?"
        });
        // Here the prepared prompt would still be sent to the local analysis, so the status tells
        // the user to switch modes first.
        if (!UseAi) Status = "Demande préparée. Activez le mode IA et renseignez votre clé pour générer des propositions.";
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task SendAsync() => RunAsync(Prompt.Trim(), local: !UseAi);

    private async Task RunAsync(string prompt, bool local)
    {
        // The length is checked on the trimmed text that SendAsync passes in, so surrounding
        // whitespace does not count.
        if (prompt.Length > 8_000) { Status = "Limitez votre message à 8 000 caractères."; return; }
        if (local && SelectedListing is null) { Status = "Sélectionnez une annonce pour lancer l'analyse locale."; return; }
        // Remote replies need both a key and a model name; either one missing stops the request
        // before IsBusy is set.
        if (!local && (string.IsNullOrWhiteSpace(_session.ApiKey) || string.IsNullOrWhiteSpace(_session.Model))) { Status = "Renseignez la clé OpenAI dans Paramètres."; return; }
        IsBusy = true;
        // The source also times out after 90 seconds, so a stalled reply ends as an
        // OperationCanceledException, the same as a manual Cancel.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            _requestCancellation = cancellation;
            Status = local ? "Analyse du catalogue…" : "L'assistant prépare sa réponse…";
            AssistantListingContext? context = null;
            int? imageCount = null;
            ListingMediaAudit? media = null;
            string? focusKeyword = null;
            if (SelectedListing is not null)
            {
                var listing = await _repository.GetByIdAsync(SelectedListing.Id);
                // Returning inside the try still runs the finally block, so IsBusy is reset.
                if (listing is null) { Status = "Cette annonce n'existe plus. Sélectionnez une autre annonce."; return; }
                var tags = (await _repository.GetTagsAsync(listing.Id)).Select(t => t.Value).ToList();
                context = new(listing.Title, listing.Description, tags, listing.Materials);
                imageCount = (await _repository.GetImagesAsync(listing.Id)).Count;
                media = await ListingMediaAuditService.LoadAsync(_settings, listing.Id);
                // The focus keyword is read from a per-listing settings key shaped like
                // "listing:42:focus".
                focusKeyword = _settings is null ? null : await _settings.GetAsync($"listing:{listing.Id}:focus");
                var seoEvaluation = SeoScoringService.Evaluate(listing.Title, listing.Description, tags, listing.Materials, focusKeyword, imageCount, media);
                ScoreDisplay = $"{seoEvaluation.Score} / 100";
                // Example: 5 tags, quantity 2 and price 12.5 in EUR give "5/13 tags · 2 en stock ·
                // 12.50 EUR", with the decimal separator set by the current culture.
                ListingSummary = $"{tags.Count}/13 tags · {listing.Quantity} en stock · {listing.Price:0.00} {listing.Currency}";
            }
            string answer;
            if (local)
            {
                // context is non-null here because local runs without a listing return early, and
                // a deleted listing returns at the lookup above.
                var result = SeoScoringService.Evaluate(context!.Title, context.Description, context.Tags, context.Materials, focusKeyword, imageCount, media);
                answer = UiText.Translate($"Analyse locale de « {context.Title} »\nScore SEO Studio : {result.Score}/100\n\n") + string.Join("\n\n", result.Suggestions.Select(s => "• " + UiText.Translate(s.Message)))
                                                                + UiText.Translate("\n\nCette analyse applique les critères internes de SEO Studio. Pour rédiger des titres, tags ou descriptions, activez le mode IA.");
            }
            else
            {
                // Sends at most the last 12 stored turns plus the new prompt. With 20 stored
                // turns, turns 9 through 20 and the prompt go out, 13 messages in total.
                var messages = _conversation.TakeLast(12).Append(new AssistantTurn("user", prompt)).ToList();
                answer = await _assistant.ReplyAsync(_session.ApiKey, _session.Model, messages, context, cancellation.Token);
                // Turns are recorded only after the reply arrives, so the history stays in matched
                // user/assistant pairs.
                _conversation.Add(new AssistantTurn("user", prompt)); _conversation.Add(new AssistantTurn("assistant", answer));
            }
            Messages.Add(new AssistantMessage("Vous", prompt, true));
            Messages.Add(new AssistantMessage(local ? "Analyse SEO Studio · locale" : "Assistant IA · OpenAI", answer, false));
            LastResponse = answer; Prompt = "";
            Status = "Réponse prête. Vous pouvez la copier ou ouvrir l'annonce pour la modifier.";
        }
        catch (OperationCanceledException) { Status = "Demande annulée ou délai dépassé. Vous pouvez réessayer."; }
        catch (HttpRequestException) { Status = "Connexion impossible à OpenAI. Vérifiez votre connexion Internet."; }
        catch (InvalidOperationException ex) { Status = ex.Message; }
        catch { Status = "La demande n'a pas abouti. Réessayez dans quelques instants."; }
        finally { _requestCancellation = null; IsBusy = false; }
    }

    partial void OnSelectedListingChanged(AssistantListingChoice? value)
    {
        OnPropertyChanged(nameof(HasListing));
        // Switching listings starts a new conversation, so turns about one listing are never sent
        // with another listing's context.
        _conversation.Clear(); Messages.Clear(); LastResponse = ""; ScoreDisplay = "—"; ListingSummary = value?.Title ?? "Aucune annonce sélectionnée";
        Status = value is null ? "Choisissez une annonce ou posez une question générale en mode IA." : "Annonce sélectionnée. Lancez son analyse ou posez votre question.";
    }

    /// <summary>
    /// Only a change of UseAi refreshes ModeDisplay.
    /// </summary>
    partial void OnUseAiChanged(bool value) => OnPropertyChanged(nameof(ModeDisplay));
}

public sealed partial record AssistantListingChoice { public override string ToString() => Title; }
public sealed partial record AssistantMessage
{
    /// <summary>
    /// The opposite of IsUser, which RunAsync sets to true for the user's own message and false for
    /// the reply.
    /// </summary>
    public bool FromAssistant => !IsUser;
}
