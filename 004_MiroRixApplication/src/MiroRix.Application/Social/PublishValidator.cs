/*
 * Checks a social publication payload against one network's capabilities and collects every
 * problem found instead of stopping at the first. Each check adds a coded issue marked either
 * blocking or advisory. Advisory issues (extra images, a link that isn't clickable, ignored alt
 * text) warn without rejecting. The result is valid only when no blocking issue was recorded.
 */
using MiroRix.Domain.Social;

namespace MiroRix.Application.Social;

public static class PublishValidator
{
    public static ValidationResult Validate(PublishPayload payload, ProviderCapabilities caps)
    {
        var issues = new List<ValidationIssue>();

        // Having no image at all blocks. The single-image warning is reached only when at least
        // one image exists: for example, three images on a network without multi-photo support
        // give one advisory issue.
        if (payload.MediaPaths.Count == 0)
        {
            issues.Add(new ValidationIssue(
                "media.required",
                "Au moins une image est requise pour cette publication.",
                IsBlocking: true));
        }
        else if (payload.MediaPaths.Count > 1 && !caps.SupportsMultiplePhotos)
        {
            issues.Add(new ValidationIssue(
                "media.single-only",
                "Ce réseau ne gère qu'une image par publication en V1 ; seule la première sera utilisée.",
                IsBlocking: false));
        }

        // A null limit means no limit. With a limit of 100, a 101-character title blocks.
        if (caps.MaxTitleLength is { } maxTitle && payload.Title.Length > maxTitle)
        {
            issues.Add(new ValidationIssue(
                "title.too-long",
                $"Le titre dépasse {maxTitle} caractères.",
                IsBlocking: true));
        }

        if (caps.MaxTextLength is { } maxText && payload.Text.Length > maxText)
        {
            issues.Add(new ValidationIssue(
                "text.too-long",
                $"Le texte dépasse {maxText} caractères.",
                IsBlocking: true));
        }

        if (caps.RequiresBoard && string.IsNullOrWhiteSpace(payload.BoardId))
        {
            issues.Add(new ValidationIssue(
                "board.required",
                "Un tableau Pinterest doit être sélectionné.",
                IsBlocking: true));
        }

        if (!string.IsNullOrWhiteSpace(payload.Link))
        {
            // A malformed or non-HTTPS link blocks, and the clickability warning is then skipped.
            // An empty or whitespace link skips both checks.
            if (!Uri.TryCreate(payload.Link, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps)
            {
                issues.Add(new ValidationIssue(
                    "link.https",
                    "Le lien doit être une URL HTTPS absolue.",
                    IsBlocking: true));
            }
            else if (caps.SupportsLink && !caps.LinkClickableInBody)
            {
                issues.Add(new ValidationIssue(
                    "link.not-clickable",
                    "Sur ce réseau, le lien dans le texte n'est généralement pas cliquable.",
                    IsBlocking: false));
            }
        }

        if (!string.IsNullOrWhiteSpace(payload.AltText) && !caps.SupportsAltText)
        {
            issues.Add(new ValidationIssue(
                "alt.unsupported",
                "Le texte alternatif n'est pas pris en charge ici et sera ignoré.",
                IsBlocking: false));
        }

        // Advisory issues stay in the list but do not affect validity.
        var valid = !issues.Any(i => i.IsBlocking);
        return new ValidationResult(valid, issues);
    }
}
