/*
 * Backs a feedback form whose visible fields depend on the kind fixed at construction, copying the
 * form's values into one reused draft before validating, sending or exporting it. Sending moves
 * the form through a small state machine: Editing, then Sending, then either Sent or NetworkError.
 * Each state change refreshes the derived flags and asks the submit and add-attachment commands to
 * re-check whether they can run. File picking, saving, clipboard access and closing go through
 * host-supplied callbacks, and each of those actions does nothing when its callback is unset. A
 * failed send keeps the draft in the draft store, and a successful one deletes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtavex.Feedback.Client;
using Valtavex.Feedback.Core.Contracts;
using Valtavex.Feedback.Core.Models;
using Valtavex.Feedback.Core.Validation;

namespace Valtavex.Feedback.Avalonia.ViewModels;

public sealed partial class FeedbackFormViewModel : ObservableObject
{
    private readonly FeedbackServices _services;
    /// <summary>
    /// Submit, retry and export all write into this same instance, so they share whatever
    /// ClientRequestId it carries, including the key used for draft store saves and deletes.
    /// </summary>
    private readonly FeedbackDraft _draft;

    public ObservableCollection<FeedbackAttachment> Attachments { get; } = new();
    public IReadOnlyList<ImpactOption> ImpactOptions { get; } = new[]
    {
        new ImpactOption(FeedbackImpact.Minor, "Mineur"),
        new ImpactOption(FeedbackImpact.Annoying, "Gênant"),
        new ImpactOption(FeedbackImpact.Blocking, "Bloquant"),
    };
    /// <summary>
    /// Rating stays null until one of these values is chosen, and it is sent only for the
    /// Experience kind.
    /// </summary>
    public int[] RatingOptions { get; } = [1, 2, 3, 4, 5];

    [ObservableProperty] private int? _rating;
    [ObservableProperty] private string _contextLine = string.Empty;
    [ObservableProperty] private bool _includeDiagnostics;
    [ObservableProperty] private string _diagnosticsPreview = string.Empty;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _steps = string.Empty;
    [ObservableProperty] private string _expected = string.Empty;
    [ObservableProperty] private string _actual = string.Empty;
    [ObservableProperty] private string _contactEmail = string.Empty;
    [ObservableProperty] private bool _allowContact;
    [ObservableProperty] private ImpactOption? _selectedImpact;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationErrors))]
    private string _validationSummary = string.Empty;
    [ObservableProperty] private string _referenceText = string.Empty;
    /// <summary>
    /// Only IsEditing is raised from here; OnStateChanged raises the other state flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    private FormState _state = FormState.Editing;

    public FeedbackFormViewModel(FeedbackServices services, FeedbackKind kind)
    {
        _services = services;
        Kind = kind;
        _draft = new FeedbackDraft { Kind = kind };
        // Submit and add-attachment are enabled only while editing, while Retry has no guard so it
        // can resend from the NetworkError state after Submit has been disabled.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, () => IsEditing);
        AddAttachmentCommand = new AsyncRelayCommand(AddAttachmentAsync, () => IsEditing);
        RemoveAttachmentCommand = new RelayCommand<FeedbackAttachment>(RemoveAttachment);
        RetryCommand = new AsyncRelayCommand(SubmitAsync);
        ExportDraftCommand = new AsyncRelayCommand(ExportAsync);
        CopyReferenceCommand = new AsyncRelayCommand(CopyReferenceAsync);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
    }

    /// <summary>Callbacks sémantiques fournis par l'hôte.</summary>
    public Func<Task<IReadOnlyList<FeedbackAttachment>>>? PickAttachments { get; set; }
    public Func<string, string, Task<bool>>? SaveTextFile { get; set; }
    public Func<string, Task>? CopyToClipboard { get; set; }
    public Action? RequestClose { get; set; }

    public IAsyncRelayCommand SubmitCommand { get; }
    public IAsyncRelayCommand AddAttachmentCommand { get; }
    public IRelayCommand<FeedbackAttachment> RemoveAttachmentCommand { get; }
    public IAsyncRelayCommand RetryCommand { get; }
    public IAsyncRelayCommand ExportDraftCommand { get; }
    public IAsyncRelayCommand CopyReferenceCommand { get; }
    public IRelayCommand CloseCommand { get; }

    public FeedbackKind Kind { get; }
    public bool IsBug => Kind == FeedbackKind.Bug;
    public bool IsIdea => Kind == FeedbackKind.Idea;
    public bool IsExperience => Kind == FeedbackKind.Experience;
    public bool ShowImpact => IsBug;
    public bool ShowRepro => IsBug;
    public bool ShowRating => IsExperience;
    public string WindowTitle => Kind switch
    {
        FeedbackKind.Bug => "Signaler une anomalie",
        FeedbackKind.Idea => "Proposer une amélioration",
        _ => "Donner mon avis",
    };
    public string DescriptionLabel => Kind switch
    {
        FeedbackKind.Idea => "Décrivez l'amélioration et le problème qu'elle résout",
        FeedbackKind.Experience => "Qu'est-ce qui fonctionne bien ou pourrait être amélioré ?",
        _ => "Description du problème",
    };

    public bool IsEditing => State == FormState.Editing;
    public bool IsSending => State == FormState.Sending;
    public bool IsSent => State == FormState.Sent;
    public bool IsNetworkError => State == FormState.NetworkError;
    public bool HasValidationErrors => !string.IsNullOrEmpty(ValidationSummary);

    /// <summary>
    /// Re-querying both commands here is what greys out their buttons once the form leaves Editing.
    /// </summary>
    partial void OnStateChanged(FormState value)
    {
        OnPropertyChanged(nameof(IsSending));
        OnPropertyChanged(nameof(IsSent));
        OnPropertyChanged(nameof(IsNetworkError));
        SubmitCommand.NotifyCanExecuteChanged();
        AddAttachmentCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The context line joins the parts with a centred dot and omits a blank module, so AppId
    /// "app", version "1.2", channel "beta" gives "app  ·  v1.2  ·  beta". Any failure shows a
    /// fallback line and leaves the preview empty.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var diagnostics = await _services.Context.GetSafeDiagnosticsAsync(false);
            ContextLine = $"{diagnostics.AppId}  ·  v{diagnostics.AppVersion}  ·  {diagnostics.ReleaseChannel}"
                        + (string.IsNullOrWhiteSpace(diagnostics.Module) ? "" : $"  ·  {diagnostics.Module}");
            DiagnosticsPreview = $"Application : {diagnostics.AppId} v{diagnostics.AppVersion} ({diagnostics.ReleaseChannel})\n"
                               + $"Module : {diagnostics.Module ?? "—"}\n"
                               + $"Système : {diagnostics.OperatingSystem} ({diagnostics.Architecture})\n"
                               + $"Horodatage UTC : {diagnostics.TimestampUtc:u}";
        }
        catch { ContextLine = "Contexte application indisponible"; }
    }

    /// <summary>
    /// Picked files are appended until the count reaches FeedbackValidator.MaxAttachments, and the
    /// rest are dropped with no message. With a limit of 5 and 4 already attached, picking 3 adds
    /// only the first.
    /// </summary>
    private async Task AddAttachmentAsync()
    {
        if (PickAttachments is null) return;
        foreach (var attachment in await PickAttachments())
        {
            if (Attachments.Count >= FeedbackValidator.MaxAttachments) break;
            Attachments.Add(attachment);
        }
    }

    private void RemoveAttachment(FeedbackAttachment? attachment)
    {
        if (attachment is not null) Attachments.Remove(attachment);
    }

    /// <summary>
    /// Validation errors send the form back to Editing with one bullet line per error. Nothing is
    /// sent in that case.
    /// </summary>
    private async Task SubmitAsync()
    {
        ValidationSummary = string.Empty;
        BuildDraft();
        var validation = FeedbackValidator.Validate(_draft);
        if (!validation.IsValid)
        {
            State = FormState.Editing;
            ValidationSummary = string.Join("\n", validation.Errors.Select(e => "• " + e.Message));
            return;
        }

        // Full diagnostics are fetched only after validation passes, and a failure here is
        // swallowed so the feedback is still sent without them.
        if (IncludeDiagnostics)
        {
            try { _draft.Diagnostics = await _services.Context.GetSafeDiagnosticsAsync(true); }
            catch { /* diagnostics facultatifs */ }
        }

        State = FormState.Sending;
        StatusMessage = "Envoi en cours…";
        try
        {
            // The stored draft is deleted only after the service returns a receipt, and the
            // reference is kept for CopyReferenceCommand.
            var receipt = await _services.Submission.SubmitAsync(_draft);
            await _services.DraftStore.DeleteAsync(_draft.ClientRequestId);
            ReferenceText = receipt.PublicReference;
            StatusMessage = "Retour envoyé — référence " + receipt.PublicReference;
            State = FormState.Sent;
        }
        catch (FeedbackSubmissionException ex) when (ex.IsNetworkFailure)
        {
            await _services.DraftStore.SaveAsync(_draft);
            StatusMessage = "Le retour n'a pas été envoyé. Il est conservé en brouillon.";
            State = FormState.NetworkError;
        }
        catch (FeedbackSubmissionException ex)
        {
            await _services.DraftStore.SaveAsync(_draft);
            StatusMessage = ex.Message;
            State = FormState.NetworkError;
        }
        catch (Exception)
        {
            await _services.DraftStore.SaveAsync(_draft);
            StatusMessage = "Une erreur inattendue est survenue. Le brouillon est conservé.";
            State = FormState.NetworkError;
        }
    }

    /// <summary>
    /// Fields that the current kind hides are nulled, so text left in hidden inputs is never sent.
    /// Impact falls back to the enum default when nothing is selected. The consent flags are
    /// derived, not read from a single checkbox. The attachment flag follows the attachment count
    /// alone, and AllowContact needs both the checkbox and a non-blank email. With the box ticked
    /// and an email of "  ", neither the flag nor the address is set.
    /// </summary>
    private void BuildDraft()
    {
        _draft.Title = Title;
        _draft.Description = Description;
        _draft.Steps = ShowRepro ? NullIfBlank(Steps) : null;
        _draft.Expected = ShowRepro ? NullIfBlank(Expected) : null;
        _draft.Actual = ShowRepro ? NullIfBlank(Actual) : null;
        _draft.Impact = ShowImpact ? (SelectedImpact?.Value ?? default(FeedbackImpact)) : default(FeedbackImpact);
        _draft.Rating = ShowRating ? Rating : null;
        _draft.ContactEmail = NullIfBlank(ContactEmail);
        _draft.AppId = _services.Context.AppId;
        _draft.AppVersion = _services.Context.AppVersion;
        _draft.ReleaseChannel = _services.Context.ReleaseChannel;
        _draft.Module = _services.Context.CurrentModule;
        // ToList takes a copy, so later edits to the bound collection do not change the draft
        // until the next build.
        _draft.Attachments = Attachments.ToList();
        var consent = ConsentFlags.None;
        if (IncludeDiagnostics) consent |= ConsentFlags.IncludeDiagnostics;
        if (Attachments.Count > 0) consent |= ConsentFlags.IncludeAttachments;
        if (AllowContact && !string.IsNullOrWhiteSpace(ContactEmail)) consent |= ConsentFlags.AllowContact;
        _draft.Consent = consent;
    }

    /// <summary>
    /// Export rebuilds the draft from the current form without validating it, and it saves to
    /// "retour-" plus the request id plus ".json". The callback's boolean result is ignored.
    /// </summary>
    private async Task ExportAsync()
    {
        if (SaveTextFile is null) return;
        BuildDraft();
        var text = FeedbackJson.Serialize(_draft);
        await SaveTextFile("retour-" + _draft.ClientRequestId + ".json", text);
    }

    private async Task CopyReferenceAsync()
    {
        // ReferenceText is set only on a successful send, so before that this does nothing.
        if (CopyToClipboard is not null && !string.IsNullOrEmpty(ReferenceText))
            await CopyToClipboard(ReferenceText);
    }

    /// <summary>
    /// Whitespace-only input becomes null, and other text is trimmed at both ends.
    /// </summary>
    private static string? NullIfBlank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public enum FormState { Editing, Sending, Sent, NetworkError }
}
