using System.Globalization;

namespace BelvaRo.Converters;

/// <summary>
/// A success status (true) as green, any other as red, the colours SettingsPage shows.
/// </summary>
public class StatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Colors.Green : Colors.Red;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
