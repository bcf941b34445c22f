/*
 * Localizes the UI from per-language JSON catalogs embedded in the assembly, with French as the
 * source. Get looks a key up in the chosen catalog, then in French, then returns the key itself.
 * Translate starts from French text and tries an exact reverse lookup, then placeholder patterns,
 * then each line on its own. Initialize must run before views load, since markup resolves its text
 * only once.
 */
using System;
using System.Reflection;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MiroRix.Desktop.Localization;

public sealed class LocExtension(string key) : MarkupExtension
{
    private readonly string _key = key;

    /// <summary>
    /// Returns a plain string, not a binding, so later language changes leave it untouched.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => UiText.Get(_key);
}

public sealed class UiTextConverter : IValueConverter
{
    public static readonly UiTextConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A string parameter is a catalog key for a format template: a template "{0} items" with
        // value 3 yields "3 items".
        if (parameter is string format) return string.Format(culture, UiText.Get(format), value);
        // Non-string values, including null, pass through unchanged.
        return value is string text ? UiText.Translate(text) : value!;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}

public sealed class SectionLabelConverter : IValueConverter
{
    public static readonly SectionLabelConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is "Toutes les catégories" ? UiText.Translate("Toutes les catégories") : value!;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}

public sealed record AppLanguage(string Code, string Name, string CultureName)
{
    public override string ToString() => Name;
}

public static class UiText
{
    public const string SettingKey = "ui_language";
    /// <summary>
    /// Each Code must match an embedded catalog name, and CultureName drives Initialize.
    /// </summary>
    public static IReadOnlyList<AppLanguage> Languages { get; } =
    [
        new("fr", "Français", "fr-FR"), new("en", "English", "en-US"), new("de", "Deutsch", "de-DE"),
        new("es", "Español", "es-ES"), new("it", "Italiano", "it-IT"), new("pt", "Português (Portugal)", "pt-PT")
    ];
    public static string CurrentLanguage { get; private set; } = "fr";
    private static readonly Dictionary<string, string> Source = ReadCatalog("fr");
    /// <summary>
    /// Maps French text back to its key; two keys with identical French text make ToDictionary
    /// throw during type initialization.
    /// </summary>
    private static readonly Dictionary<string, string> SourceKeys = Source.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);
    /// <summary>
    /// Every catalog loads eagerly, so one missing resource makes the whole class fail to
    /// initialize.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Catalogs = Languages.ToDictionary(l => l.Code, l => ReadCatalog(l.Code));
    /// <summary>
    /// Matches "{0}" but not the escaped "{{0}}".
    /// </summary>
    private static readonly Regex Placeholder = new(@"(?<!\{)\{(\d+)\}(?!\})", RegexOptions.CultureInvariant);
    /// <summary>
    /// Keeps messages with a placeholder and three letters of fixed text, longest fixed text first,
    /// so the most specific message wins.
    /// </summary>
    private static readonly Lazy<MessagePattern[]> Patterns = new(() => Source.Where(p => Placeholder.IsMatch(p.Value) && Regex.IsMatch(Placeholder.Replace(p.Value, ""), "[a-zA-ZÀ-ÿ]{3}")).OrderByDescending(p => Placeholder.Replace(p.Value, "").Length).Select(p => new MessagePattern(p.Key, p.Value)).ToArray());

    private sealed class MessagePattern
    {
        public string Key { get; }
        public int Count { get; }
        public Regex Regex { get; }

        public MessagePattern(string key, string source)
        {
            Key = key;
            var matches = Placeholder.Matches(source).ToArray();
            // One past the highest index: "{0} and {2}" gives 3, and the absent p1 group later
            // reads as an empty string.
            Count = matches.Max(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)) + 1;
            var pattern = @"\A";
            var previous = 0;
            foreach (var match in matches)
            {
                // Doubled braces are unescaped before regex escaping so the pattern matches
                // formatted output; each placeholder becomes a lazy group that also spans
                // newlines.
                pattern += Regex.Escape(source[previous..match.Index].Replace("{{", "{").Replace("}}", "}")) + "(?<p" + match.Groups[1].Value + ">[\\s\\S]*?)";
                previous = match.Index + match.Length;
            }
            // \A and \z make the entire text match, not a substring.
            Regex = new(pattern + Regex.Escape(source[previous..].Replace("{{", "{").Replace("}}", "}")) + @"\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        }
    }

    public static string ResolveLanguage(string? requested, CultureInfo? system = null)
    {
        // "en-GB" becomes "en"; a null request skips to the system culture.
        var code = requested?.Split('-')[0].ToLowerInvariant();
        if (Languages.Any(language => language.Code == code))
            return code!;
        code = (system ?? CultureInfo.InstalledUICulture).TwoLetterISOLanguageName;
        return Languages.Any(language => language.Code == code) ? code : "en";
    }

    public static void Initialize(string? requested)
    {
        CurrentLanguage = ResolveLanguage(requested);
        // Single cannot fail here because ResolveLanguage only returns listed codes.
        var culture = CultureInfo.GetCultureInfo(Languages.Single(language => language.Code == CurrentLanguage).CultureName);
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    public static IReadOnlyDictionary<string, string> GetCatalog(string language) => Catalogs[language];

    public static string Get(string key, string? language = null) =>
        Catalogs.GetValueOrDefault(language ?? CurrentLanguage)?.GetValueOrDefault(key)
        ?? Source.GetValueOrDefault(key)
        ?? key;

    public static string Translate(string text, string? language = null)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var code = language ?? CurrentLanguage;
        if (code == "fr")
            return text;
        if (SourceKeys.TryGetValue(text, out var key))
            return Get(key, code);
        // Very long text skips the costly pattern and line-splitting steps.
        if (text.Length > 20000)
            return text;
        foreach (var pattern in Patterns.Value)
        {
            var match = pattern.Regex.Match(text);
            if (!match.Success)
                continue;
            // Captured fragments are reinserted as strings, so they are not re-formatted or
            // translated.
            var values = Enumerable.Range(0, pattern.Count)
                .Select(i => (object)match.Groups["p" + i].Value)
                .ToArray();
            return string.Format(CultureInfo.CurrentCulture, Get(pattern.Key, code), values);
        }
        // Multi-line text is retried line by line; an unmatched single line returns unchanged.
        return text.Contains('\n')
            ? string.Join('\n', text.Split('\n').Select(line => Translate(line, code)))
            : text;
    }

    private static Dictionary<string, string> ReadCatalog(string language)
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("MiroRix.Desktop.Localization.Catalogs." + language + ".json")
            ?? throw new InvalidOperationException("Missing UI catalog: " + language);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
