using System.Text.RegularExpressions;

namespace Valtavex.Feedback.Core.Redaction;

/// <summary>
/// Redacts secrets, authentication material, and personal data from diagnostic text before it
/// leaves the user's machine.
/// </summary>
public static partial class LogRedactor
{
    private const string Mask = "[expurgé]";

    /// <summary>
    /// Patterns run in array order, and each one sees the output of the previous ones. The
    /// Authorization rule already masks the rest of its line, so a Bearer token in that header is
    /// gone before BearerToken runs.
    /// </summary>
    private static readonly (Regex Pattern, string Replacement)[] Patterns =
    [
        // Authorization headers and their values.
        (AuthorizationHeader(), "$1 " + Mask),
        // Bearer tokens anywhere in text.
        (BearerToken(), "Bearer " + Mask),
        // Cookie and Set-Cookie header values.
        (CookieHeader(), "$1: " + Mask),
        // Key/value secrets: key=value or key: value, in plain text.
        (KeyValueSecret(), "$1=" + Mask),
        // JSON string fields whose name suggests a secret.
        (JsonSecret(), "\"$1\": \"" + Mask + "\""),
        // E-mail addresses.
        (Email(), Mask),
        // Long opaque tokens (likely session or refresh tokens). Must run after the targeted
        // patterns above so labelled secrets keep their clearer masking.
        (LongToken(), Mask),
    ];

    /// <summary>Redacts a block of text.</summary>
    /// <param name="input">Text to redact, possibly multi-line.</param>
    /// <returns>Redacted text.</returns>
    public static string Redact(string input)
    {
        // Null and empty input are returned as they are.
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        string result = input;
        foreach ((Regex pattern, string replacement) in Patterns)
        {
            result = pattern.Replace(result, replacement);
        }

        return result;
    }

    /// <summary>Redacts a sequence of log lines.</summary>
    public static IReadOnlyList<string> Redact(IEnumerable<string> lines)
        => lines.Select(Redact).ToList();

    /// <summary>
    /// The trailing `.*` masks everything after "Authorization:" up to the end of the line, because
    /// `.` does not match a newline.
    /// </summary>
    [GeneratedRegex(@"(?i)(Authorization\s*:)\s*\S+.*", RegexOptions.None)]
    private static partial Regex AuthorizationHeader();

    [GeneratedRegex(@"(?i)Bearer\s+[A-Za-z0-9\-._~+/]+=*")]
    private static partial Regex BearerToken();

    /// <summary>
    /// `(?m)` makes `$` match at every line end, so only the rest of the current line is masked.
    /// </summary>
    [GeneratedRegex(@"(?im)(Cookie|Set-Cookie)\s*:\s*.*$")]
    private static partial Regex CookieHeader();

    /// <summary>
    /// The value may be double-quoted, single-quoted or bare up to whitespace, a comma, a semicolon
    /// or a quote. The replacement uses '=' whatever the separator was, so "pwd: 'x'" becomes
    /// "pwd=[expurgé]".
    /// </summary>
    [GeneratedRegex(@"(?i)\b(api[_-]?key|access[_-]?token|refresh[_-]?token|client[_-]?secret|secret|password|pwd|token)\b\s*[:=]\s*(?:""[^""\r\n]*""|'[^'\r\n]*'|[^\s,;""']+)")]
    private static partial Regex KeyValueSecret();

    [GeneratedRegex(@"(?i)""(api[_-]?key|access[_-]?token|refresh[_-]?token|client[_-]?secret|secret|password|token)""\s*:\s*""[^""]*""")]
    private static partial Regex JsonSecret();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    /// <summary>
    /// This catches runs of 40 or more token characters, such as a 40-digit hex string, with up to
    /// two '=' padding characters.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z0-9\-._~+/]{40,}={0,2}\b")]
    private static partial Regex LongToken();
}
