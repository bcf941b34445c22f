/*
 * Labels page-size choices: positive integers print in the binding culture, zero or negative shows
 * "Tout", other values use ToString, and converting back is unsupported.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace MiroRix.Desktop.Converters;

public class PageSizeLabelConverter : IValueConverter
{
    public static readonly PageSizeLabelConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int i ? (i > 0 ? i.ToString(culture) : "Tout") : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
