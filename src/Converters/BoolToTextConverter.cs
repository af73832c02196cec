using System.Globalization;

namespace BelvaRo.Converters;

/// <summary>
/// A bool as text: the parameter gives "true text|false text", else "True" / "False".
/// </summary>
public class BoolToTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var texts = (parameter as string)?.Split('|');
        bool flag = value is true;
        return texts is { Length: 2 } ? texts[flag ? 0 : 1] : flag.ToString();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
