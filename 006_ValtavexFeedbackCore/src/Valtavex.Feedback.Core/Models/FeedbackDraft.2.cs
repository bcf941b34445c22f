namespace Valtavex.Feedback.Core.Models;

// The single object the UI authors. Every lens renders this same instance — nothing
// in the UI holds its own copy of a field, so there is exactly one place a value
// lives. Implements INotifyPropertyChanged so the whole draft can be bound two-way.
public sealed class FeedbackDraft : ObservableObject
{
    private FeedbackKind _kind;
    private string? _title;
    private string? _description;
    private string? _steps;
    private string? _expected;
    private string? _actual;
    private FeedbackImpact _impact;
    private int? _rating;
    private string? _contactEmail;
    private ConsentFlags _consent;
    private string? _proposedFix;
    private bool _isInternalDraft;

    public FeedbackKind Kind { get => _kind; set => Set(ref _kind, value); }

    public string? Title { get => _title; set => Set(ref _title, value); }
    public string? Description { get => _description; set => Set(ref _description, value); }
    public string? Steps { get => _steps; set => Set(ref _steps, value); }
    public string? Expected { get => _expected; set => Set(ref _expected, value); }
    public string? Actual { get => _actual; set => Set(ref _actual, value); }
    public FeedbackImpact Impact { get => _impact; set => Set(ref _impact, value); }

    // 1-5, Idea and Experience only. Nullable rather than defaulting to 0 so "not
    // selected" and "rated zero" stay distinct.
    public int? Rating { get => _rating; set => Set(ref _rating, value); }

    public string? ContactEmail { get => _contactEmail; set => Set(ref _contactEmail, value); }

    public ConsentFlags Consent { get => _consent; set => Set(ref _consent, value); }

    // Idea-only, but still lives on the one shared draft.
    public string? ProposedFix { get => _proposedFix; set => Set(ref _proposedFix, value); }
    public bool IsInternalDraft { get => _isInternalDraft; set => Set(ref _isInternalDraft, value); }
}
