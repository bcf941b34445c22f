using System.Globalization;
using Avalonia.Data.Converters;

namespace MiroRix.Desktop.Converters;

/// <summary>Dates of the workspace tools (DateTimeOffset?) for the date pickers (DateTime?), the day only.</summary>
public class WorkspaceDateConverter : IValueConverter
{
    public static readonly WorkspaceDateConverter Instance = new();

    /// <summary>
    /// Keeps the calendar day in the value's own offset, not the local one.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTimeOffset date ? date.Date : null;

    /// <summary>
    /// A DateTime of Local or Unspecified kind is given the machine's local offset.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTime date ? new DateTimeOffset(date.Date) : null;
}
