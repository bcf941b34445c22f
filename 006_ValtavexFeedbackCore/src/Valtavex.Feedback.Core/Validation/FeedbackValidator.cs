using Valtavex.Feedback.Core.Models;

namespace Valtavex.Feedback.Core.Validation;

/// <summary>Outcome of validating a feedback draft.</summary>
/// <param name="Errors">Typed errors; empty when the draft is valid.</param>
public sealed record ValidationResult(IReadOnlyList<ValidationError> Errors)
{
    /// <summary>A valid result.</summary>
    public static readonly ValidationResult Ok = new([]);

    /// <summary>Gets a value indicating whether the draft has no validation errors.</summary>
    public bool IsValid => Errors.Count == 0;
}

/// <summary>
/// Validates a feedback draft against the shared rules. Kept pure so it is unit-testable.
/// </summary>
public static class FeedbackValidator
{
    /// <summary>Minimum title length, in characters.</summary>
    public const int TitleMin = 10;

    /// <summary>Maximum title length, in characters.</summary>
    public const int TitleMax = 120;

    /// <summary>Minimum description length for bug/question/improvement, in characters.</summary>
    public const int DescriptionMin = 20;

    /// <summary>Maximum description length, in characters.</summary>
    public const int DescriptionMax = 10_000;

    /// <summary>Maximum number of attachments per submission.</summary>
    public const int MaxAttachments = 3;

    /// <summary>Maximum attachment size in bytes (10 MB).</summary>
    public const long MaxAttachmentBytes = 10 * 1024 * 1024;

    private static readonly string[] AllowedAttachmentTypes =
    [
        "image/png", "image/jpeg", "image/webp", "text/plain",
    ];

    /// <summary>Validates <paramref name="draft"/> and returns every violation found.</summary>
    public static ValidationResult Validate(FeedbackDraft draft)
    {
        // Every violation is collected rather than stopping at the first, so the form can flag all
        // fields at once.
        var errors = new List<ValidationError>();

        // Trimming first means padding spaces don't count towards the length. A null title is
        // treated as empty and fails the minimum.
        string title = draft.Title?.Trim() ?? string.Empty;
        if (title.Length < TitleMin || title.Length > TitleMax)
        {
            errors.Add(new ValidationError("Title",
                $"Le titre doit contenir entre {TitleMin} et {TitleMax} caractères."));
        }

        string description = draft.Description?.Trim() ?? string.Empty;
        // Experience feedback only needs a non-blank description. Every other kind needs at least
        // 20 characters.
        int descriptionMin = draft.Kind == FeedbackKind.Experience ? 1 : DescriptionMin;
        if (description.Length < descriptionMin || description.Length > DescriptionMax)
        {
            errors.Add(new ValidationError("Description",
                $"La description doit contenir entre {descriptionMin} et {DescriptionMax} caractères."));
        }

        // A missing rating passes, and the range is checked only for Experience.
        if (draft.Kind == FeedbackKind.Experience && draft.Rating is { } rating
            && (rating is < 1 or > 5))
        {
            errors.Add(new ValidationError("Rating", "La note doit être comprise entre 1 et 5."));
        }

        // The e-mail is optional, so a blank value is skipped.
        if (!string.IsNullOrWhiteSpace(draft.ContactEmail) && !LooksLikeEmail(draft.ContactEmail!))
        {
            errors.Add(new ValidationError("ContactEmail", "L'adresse e-mail n'est pas valide."));
        }

        // This count error is added once. The loop below still checks every attachment, so
        // "Attachments" can appear several times.
        if (draft.Attachments.Count > MaxAttachments)
        {
            errors.Add(new ValidationError("Attachments", $"Au maximum {MaxAttachments} pièces jointes."));
        }

        foreach (FeedbackAttachment attachment in draft.Attachments)
        {
            if (attachment.ByteLength > MaxAttachmentBytes)
            {
                errors.Add(new ValidationError("Attachments",
                    $"« {attachment.FileName} » dépasse {MaxAttachmentBytes / (1024 * 1024)} Mo."));
            }

            // This is a whole-string match that ignores case, so "text/plain; charset=utf-8" is
            // rejected.
            if (!AllowedAttachmentTypes.Contains(attachment.ContentType, StringComparer.OrdinalIgnoreCase))
            {
                errors.Add(new ValidationError("Attachments",
                    $"Type de fichier non autorisé : {attachment.ContentType}."));
            }
        }

        return new ValidationResult(errors);
    }

    private static bool LooksLikeEmail(string value)
    {
        int at = value.IndexOf('@');
        return at > 0 && at < value.Length - 1 && value.IndexOf('.', at) > at && !value.Contains(' ');
    }
}
