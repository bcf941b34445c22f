using System.Text.RegularExpressions;
using MiroRix.Application.Listings;

namespace MiroRix.Application.Content;

/// <summary>
/// A character span that should be visually highlighted inside a listing
/// text. Produced by <see cref="TagHighlightService"/>; the result carries
/// no platform knowledge.
/// </summary>
public record TagHighlight(int Start, int Length, bool IsFocus);

/// <summary>
/// Decides which tag occurrences are highlighted inside a listing
/// title/description. The Focus keyword is marked distinctly and takes
/// precedence over any tag it overlaps.
/// </summary>
public static class TagHighlightService
{
    /// <param name="tags">Every highlightable term (pre-normalized or raw).</param>
    /// <param name="focus">The Focus keyword; highlighted distinctly.</param>
    public static List<TagHighlight> Find(
        string? text, IEnumerable<string> tags, string? focus)
    {
        if (string.IsNullOrEmpty(text))
            return new List<TagHighlight>();

        // Normalized like the tags, so a tag equal to the focus is skipped below.
        focus = TagNormalizer.Normalize(focus ?? "");
        // One flag per character. A match touching any taken character is skipped whole, so
        // highlights never overlap.
        var occupied = new bool[text.Length];
        var result = new List<TagHighlight>();

        void Scan(string term, bool isFocus)
        {
            // Focus matches at any length and anywhere, even inside words. Other terms need three
            // characters and no letter, digit or underscore on either side.
            if (term.Length < (isFocus ? 1 : 3))
                return;

            var pattern = isFocus
                ? Regex.Escape(term)
                : @"(?<![\p{L}\p{N}_])" + Regex.Escape(term) + @"(?![\p{L}\p{N}_])";

            foreach (Match match in Regex.Matches(text, pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)))
            {
                if (Enumerable.Range(match.Index, match.Length).Any(i => occupied[i]))
                    continue;
                Array.Fill(occupied, true, match.Index, match.Length);
                result.Add(new TagHighlight(match.Index, match.Length, isFocus));
            }
        }

        // Focus runs first so it claims its spans before any tag.
        if (focus.Length > 0)
            Scan(focus, isFocus: true);

        foreach (var term in TagNormalizer.NormalizeMany(tags)
                     .Where(t => !t.Equals(focus, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(t => t.Length))
        {
            Scan(term, isFocus: false);
        }

        // Spans are appended per term, not by position; sorting restores text order.
        return result.OrderBy(h => h.Start).ToList();
    }
}
