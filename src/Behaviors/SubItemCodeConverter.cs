/*
 * Builds a sub-item code from a multi-binding whose first value is the zero-based index and whose
 * second is the parent code; it converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GalvoFen.Behaviors
{
    /// <summary>
    /// 0-tabanlı sıra (int) + üst kod (string) → alt kalem kodu.
    /// Ör: (0, "1.1") → "1.1.1"; (5, "1.1") → "1.1.6".
    /// </summary>
    public class SubItemCodeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2) return "";
            // A non-int index becomes -1, so it yields an empty string, as does a blank parent.
            int idx = values[0] is int i ? i : -1;
            string parent = values[1] as string ?? "";
            if (idx < 0 || string.IsNullOrWhiteSpace(parent)) return "";
            return $"{parent}.{idx + 1}";
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
