namespace Valtavex.Feedback.Core.Models;

// The single object the UI authors. Every lens renders this same instance — nothing
// in the UI holds its own copy of a field, so there is exactly one place a value
// lives.
public sealed partial class FeedbackDraft
{
    // Idea-only, but still lives on the one shared draft.
    public string? ProposedFix { get; set; }
    /// <summary>
    /// Also kept on the shared draft, so every lens sees one flag.
    /// </summary>
    public bool IsInternalDraft { get; set; }
}
