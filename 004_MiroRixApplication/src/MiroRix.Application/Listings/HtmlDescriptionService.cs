/*
 * Converts listing descriptions from HTML or plain text into three forms: styled runs for a visual
 * editor, structure-aware plain text, and an allow-listed HTML subset. ReadRuns and Sanitize each
 * parse with AngleSharp's HtmlParser and walk the body's nodes recursively, sharing the Hidden,
 * Blocks and Allowed tag sets. Input that LooksLikeHtml rejects is never parsed. SafeContentUrl
 * screens link and image addresses for Sanitize, and ToPlainText reuses ReadRuns so line structure
 * matches the editor.
 */
using System.Net;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace MiroRix.Application.Content;

/// <summary>
/// One piece of styled text. A plain description is a single ordinary run.
/// </summary>
public record DescriptionRun(string Text, bool Bold = false, bool Italic = false, bool Underline = false, double Size = 13);

/// <summary>
/// Shared description importer/exporter (visual editor and in-store HTML alike).
/// </summary>
public static class HtmlDescriptionService
{
    /// <summary>
    /// A letter must follow the "&lt;", so "&lt;b&gt;" and "&lt;/p&gt;" count as tags but "a &lt;
    /// b" does not. A 200 ms timeout raises an exception rather than returning false.
    /// </summary>
    private static bool LooksLikeHtml(string value) =>
        Regex.IsMatch(value, @"</?[a-zA-Z][^>]*>", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Reads a description (HTML or plain text) into styled runs for the
    /// visual editor. Block structure becomes line breaks; inline weight and
    /// size are preserved.
    /// </summary>
    public static List<DescriptionRun> ReadRuns(string? source)
    {
        if (string.IsNullOrEmpty(source))
            return new List<DescriptionRun>();

        // Non-HTML text becomes one ordinary run with entities decoded, so "Fish &amp; chips"
        // reads as "Fish & chips".
        if (!LooksLikeHtml(source))
            return new List<DescriptionRun> { new(WebUtility.HtmlDecode(source)) };

        var document = new HtmlParser().ParseDocument(source);
        var runs = new List<DescriptionRun>();
        // While positive, block tags inside list items add no breaks of their own. This keeps
        // "<li><p>x</p></li>" on a single line.
        var listItemDepth = 0;

        // Trims trailing whitespace from the last run and drops that run if nothing is left. It
        // then appends a "\n" run only if one isn't already there, so adjacent block boundaries
        // collapse into one break and no break is emitted before any content.
        void Newline()
        {
            if (runs.Count == 0)
                return;
            var last = runs[^1];
            var trimmed = last.Text.TrimEnd(' ', '\t', '\r', '\n');
            if (trimmed.Length == 0)
                runs.RemoveAt(runs.Count - 1);
            else if (trimmed.Length != last.Text.Length)
                runs[^1] = last with { Text = trimmed };
            if (runs.Count > 0 && !runs[^1].Text.EndsWith('\n'))
                runs.Add(new DescriptionRun("\n"));
        }

        void Visit(INode node, bool bold, bool italic, bool underline, double size, bool pre)
        {
            if (node is IText text)
            {
                var content = text.Data;
                // Outside pre, whitespace-only nodes such as indentation between tags are skipped,
                // and tabs turn into spaces.
                if (!pre)
                {
                    content = content.Replace('\t', ' ');
                    if (string.IsNullOrWhiteSpace(content))
                        return;
                }
                if (content.Length > 0)
                    runs.Add(new DescriptionRun(content, bold, italic, underline, size));
                return;
            }

            // Hidden contains img, so images add nothing to the runs.
            if (node is not IElement element || Hidden.Contains(element.LocalName))
                return;

            var tag = element.LocalName;
            if (tag is "br" or "hr")
            {
                Newline();
                return;
            }
            if (tag == "li")
            {
                Newline();
                listItemDepth++;
            }
            else if (Blocks.Contains(tag) && listItemDepth == 0)
            {
                Newline();
            }

            // Matches h1 through h9, and these are always bold. Sizes are 23, 20 and 17 for h1 to
            // h3, and 15 for any deeper heading.
            var heading = tag.Length == 2 && tag[0] == 'h' && char.IsDigit(tag[1]);
            var childBold = bold || tag is "strong" or "b" or "th" || heading;
            var childItalic = italic || tag is "em" or "i";
            var childUnderline = underline || tag is "u" or "a";
            var childSize = heading ? tag switch { "h1" => 23.0, "h2" => 20.0, "h3" => 17.0, _ => 15.0 } : size;

            if (tag == "li")
            {
                // The ordinal counts earlier li siblings plus one, so the third item of an ol gets
                // "3. ". The marker run uses default styling, not the inherited styling.
                var ordered = element.ParentElement?.LocalName == "ol";
                var ordinal = element.ParentElement?.Children
                    .TakeWhile(c => c != element).Count(x => x.LocalName == "li") + 1;
                runs.Add(new DescriptionRun(ordered ? $"{ordinal}. " : "• "));
            }

            // Once inside pre, every descendant keeps its whitespace.
            foreach (var child in element.ChildNodes)
                Visit(child, childBold, childItalic, childUnderline, childSize, pre || tag == "pre");

            if (tag == "li")
            {
                listItemDepth--;
                Newline();
            }
            else if (Blocks.Contains(tag) && listItemDepth == 0)
            {
                Newline();
            }
        }

        // Top-level nodes start unstyled at size 13.
        foreach (var child in document.Body!.ChildNodes)
            Visit(child, false, false, false, 13, false);

        // Drop the structural trailing break.
        while (runs.Count > 0 && string.IsNullOrWhiteSpace(runs[^1].Text))
            runs.RemoveAt(runs.Count - 1);

        return runs;
    }

    /// <summary>Plain text of a description, structure-aware.</summary>
    public static string ToPlainText(string? source) =>
        string.Concat(ReadRuns(source).Select(r => r.Text)).Trim();

    /// <summary>Accepts https/http, or a relative URL when the caller asks for one.</summary>
    public static string? SafeContentUrl(string? source, bool allowRelative = false)
    {
        if (string.IsNullOrWhiteSpace(source))
            return null;

        var candidate = source.Trim();
        // Control characters and backslashes are rejected outright, before any scheme check.
        if (candidate.Any(char.IsControl) || candidate.Contains('\\'))
            return null;

        if (candidate.StartsWith("//", StringComparison.Ordinal))
            candidate = "https:" + candidate;

        if (Regex.IsMatch(candidate, @"^[a-zA-Z][a-zA-Z0-9+.-]*:", RegexOptions.CultureInvariant))
        {
            return Uri.TryCreate(candidate, UriKind.Absolute, out var absolute)
                && absolute.Scheme is "https" or "http"
                && string.IsNullOrEmpty(absolute.UserInfo)
                ? candidate
                : null;
        }

        // Without a scheme, a value such as "/img/a.png" passes only when relative URLs are
        // allowed.
        return allowRelative ? candidate : null;
    }

    /// <summary>
    /// Allow-lists in-store HTML so creators can write rich descriptions
    /// without letting them inject scripts.
    /// </summary>
    public static string Sanitize(string? source, bool allowMediaAndRelativeLinks = false)
    {
        // Non-HTML input is fully encoded, so it renders as literal text.
        if (!LooksLikeHtml(source!))
            return WebUtility.HtmlEncode(source);

        var document = new HtmlParser().ParseDocument(source!);

        string Encode(INode node)
        {
            // Text is re-escaped for &, < and >. Quotes need no escaping outside attributes.
            if (node is IText textNode)
                return textNode.Data.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            if (node is not IElement element)
                return "";

            var tag = element.LocalName;
            // Handled before the Hidden check because img is in Hidden. Only src, alt, and width
            // or height from 1 to 10,000 survive.
            if (tag == "img" && allowMediaAndRelativeLinks)
            {
                var src = SafeContentUrl(element.GetAttribute("src"), allowRelative: true);
                if (src is null)
                    return "";
                var attrs =
                    $" src=\"{WebUtility.HtmlEncode(src)}\" alt=\"{WebUtility.HtmlEncode(element.GetAttribute("alt") ?? "")}\"";
                foreach (var size in new[] { "width", "height" })
                {
                    if (int.TryParse(element.GetAttribute(size), out var value) && value is > 0 and <= 10_000)
                        attrs += $" {size}=\"{value}\"";
                }
                return $"<img{attrs}>";
            }
            if (Hidden.Contains(tag))
                return "";
            // Children are encoded first so that a disallowed tag is unwrapped: "<font>hi</font>"
            // becomes "hi". Allowed tags keep no attributes except a safe href.
            var inner = string.Concat(element.ChildNodes.Select(Encode));
            if (!Allowed.Contains(tag))
                return inner;
            // These are emitted as void tags and their children are discarded.
            if (tag is "br" or "hr")
                return $"<{tag}>";
            var attributes = "";
            // A link whose href fails SafeContentUrl stays as a bare <a> around its text.
            if (tag == "a")
            {
                var href = SafeContentUrl(element.GetAttribute("href"), allowRelative: allowMediaAndRelativeLinks);
                if (href is not null)
                    attributes = $" href=\"{WebUtility.HtmlEncode(href)}\"";
            }
            return $"<{tag}{attributes}>{inner}</{tag}>";
        }

        return string.Concat(document.Body!.ChildNodes.Select(Encode));
    }

    /// <summary>
    /// Content under these tags is dropped entirely by both ReadRuns and Sanitize, apart from the
    /// img case above.
    /// </summary>
    private static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "iframe", "object", "embed", "svg", "math", "template",
        "noscript", "form", "input", "button", "img", "video", "audio"
    };

    /// <summary>
    /// Opening and closing one of these adds a line break in ReadRuns.
    /// </summary>
    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "section", "article", "blockquote", "pre",
        "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "tr"
    };

    /// <summary>
    /// Sanitize keeps only these tags and unwraps every other one to its sanitized content.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "br", "strong", "b", "em", "i", "u", "s", "ul", "ol", "li",
        "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "a", "span", "pre",
        "code", "hr", "table", "thead", "tbody", "tr", "td", "th", "sup", "sub"
    };
}
