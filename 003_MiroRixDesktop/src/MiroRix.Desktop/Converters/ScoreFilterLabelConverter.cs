/*
 * Turns a ScoreFilter value into a translated label for display; conversion is one-way only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Converters;

public class ScoreFilterLabelConverter : IValueConverter
{
    /// <summary>
    /// A single shared instance, since the converter holds no state.
    /// </summary>
    public static readonly ScoreFilterLabelConverter Instance = new();

    /// <summary>
    /// Unknown values fall back to ToString, and null stays null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        ScoreFilter.All => UiText.Translate("Tous les scores"),
        ScoreFilter.Good => UiText.Translate("Bon (80 et plus)"),
        ScoreFilter.Medium => UiText.Translate("Moyen (60 à 79)"),
        ScoreFilter.Low => UiText.Translate("Faible (moins de 60)"),
        _ => value?.ToString()
    };

    /// <summary>
    /// Labels cannot be turned back into filters, so a two-way binding throws here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
