/*
 * Formats a fraction as percentage text for WPF bindings and parses edited text back into a
 * fraction, using invariant culture both ways.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalvoFen.Converter;

/// <summary>
/// Convert value in range 0-1 to percentage
/// </summary>
public class PercentageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double dValue)
        {
            var decimals = ParseDecimals(parameter);
            // Multiplies by 100 and applies the N format with the parsed decimal count, so 0.256
            // with parameter 1 gives "25.6%".
            return (dValue * 100).ToString($"N{decimals}", CultureInfo.InvariantCulture) + "%";
        }
        return "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string str)
            return DependencyProperty.UnsetValue;

        str = str.Trim().TrimEnd('%').Trim();

        if (string.IsNullOrEmpty(str))
            return 0.0;

        // A comma is read as the decimal point, so "12,5 %" becomes 0.125; negative results clamp
        // to 0.
        str = str.Replace(',', '.');

        if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
            return Math.Max(0, result / 100.0);

        return DependencyProperty.UnsetValue;
    }

    private static int ParseDecimals(object parameter, int defaultValue = 2)
    {
        if (parameter == null) return defaultValue;

        // Only 0 to 6 decimals are accepted; anything else falls back to 2.
        if (int.TryParse(parameter.ToString(), out var d) && d is >= 0 and <= 6)
            return d;

        return defaultValue;
    }
}
