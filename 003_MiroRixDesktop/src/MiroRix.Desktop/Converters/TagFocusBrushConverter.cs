using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MiroRix.Application.Listings;

namespace MiroRix.Desktop.Converters;

/// <summary>Fond d'une pastille de tag : (tag, occurrences des tags, mot-clé principal) → rouge si doublon, vert si mot-clé principal, jaune sinon.</summary>
public class TagFocusBrushConverter : IMultiValueConverter
{
    public static readonly TagFocusBrushConverter Instance = new();

    private static readonly IBrush DuplicateBrush = new SolidColorBrush(Color.Parse("#F4A7A7")); // rouge : doublon
    private static readonly IBrush FocusBrush = new SolidColorBrush(Color.Parse("#A7EF9B")); // vert : mot-clé principal
    private static readonly IBrush TagBrush = new SolidColorBrush(Color.Parse("#FFE889")); // jaune : tags

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Fewer than three values, or a tag that isn't a string, gives the plain tag colour.
        if (values.Count < 3 || values[0] is not string tag) return TagBrush;
        // Occurrences are looked up by the normalized tag, so the dictionary must use normalized
        // keys. The duplicate colour wins over the focus colour.
        if (values[1] is IReadOnlyDictionary<string, int> occurrences && occurrences.GetValueOrDefault(TagNormalizer.Normalize(tag)) > 1)
            return DuplicateBrush;
        // The focus keyword is compared with the raw tag, ignoring case, not with its normalized
        // form.
        return values[2] is string focus && string.Equals(tag, focus, StringComparison.OrdinalIgnoreCase) ? FocusBrush : TagBrush;
    }
}
