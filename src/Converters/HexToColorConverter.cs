using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace GalvoFen.Converters;

/// <summary>
/// Converter: hex string → Color.
/// Dùng khi cần bind vào Color (ví dụ GradientStop.Color).
/// </summary>
public class HexToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            var hex = value?.ToString()?.Trim();
            // Empty input gives Transparent; a leading '#' is added when missing, so "FF0000"
            // reads as red.
            if (string.IsNullOrEmpty(hex)) return Colors.Transparent;
            if (!hex.StartsWith("#")) hex = "#" + hex;
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch { return Color.FromRgb(0xD4, 0xD4, 0xD4); } // light gray fallback
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not Color c) return "";
        // Alpha is dropped on the way back, so semi-transparent colors return as opaque hex.
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
