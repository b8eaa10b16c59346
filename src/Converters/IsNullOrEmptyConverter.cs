using System.Globalization;
using System.Windows.Data;

namespace GalvoFen.Converters;

/// <summary>
/// Converter: trả về true nếu giá trị null hoặc whitespace
/// </summary>
public class IsNullOrEmptyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null) return true;
        // Non-string, non-null values always count as non-empty.
        if (value is string str) return string.IsNullOrWhiteSpace(str);
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
