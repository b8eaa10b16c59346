using System.Globalization;
using System.Windows.Data;

namespace GalvoFen.Converters;

/// <summary>
/// Chuyển đổi width thành orientation dựa trên ngưỡng breakpoint
/// Dùng cho responsive layout trên Detail page
/// </summary>
public class WidthToOrientationConverter : IValueConverter
{
    /// <summary>
    /// Convert width thành bool (true = stacked, false = columns)
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double width)
        {
            // Default breakpoint là 80
            double breakpoint = 80.0;

            // Parse parameter nếu có
            if (parameter != null)
            {
                if (parameter is double dBreakpoint)
                {
                    breakpoint = dBreakpoint;
                }
                else if (double.TryParse(parameter.ToString(), out double parsedBreakpoint))
                {
                    breakpoint = parsedBreakpoint;
                }
            }

            // True means stacked: widths below the breakpoint, e.g. 79 against 80, stack; 80 and
            // above use columns.
            return width < breakpoint;
        }

        return false;
    }

    /// <summary>
    /// Không cần ConvertBack vì đây là one-way binding
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException("WidthToOrientationConverter chỉ hỗ trợ one-way binding");
    }
}
