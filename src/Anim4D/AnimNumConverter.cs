using System;
using System.Globalization;
using System.Windows.Data;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Hiển thị và đọc số theo định dạng vi-VN.</summary>
    public sealed class AnimNumConverter : IValueConverter
    {
        public static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>Chuỗi ra số: "." tách nghìn, "," thập phân.</summary>
        public static bool TryParse(string text, out double value)
        {
            value = 0;
            var t = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");   // dấu cách tách nghìn
            if (t.Length == 0) return false;
            // When a comma is present, dots are thousand separators and removed: "1.234,5" gives
            // 1234.5; otherwise a dot is read as decimal: "2.5" gives 2.5.
            t = t.Contains(',') ? t.Replace(".", "") : t.Replace('.', ',');
            return double.TryParse(t, NumberStyles.Float, Vn, out value) && double.IsFinite(value);
        }

        public static string Format(double value, string format)
        {
            // Turns -0 into 0 so it never displays as "-0".
            if (value == 0) value = 0;
            return string.IsNullOrEmpty(format) ? value.ToString(Vn) : value.ToString(format, Vn);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-double values are passed through as vi-VN text, and null becomes an empty
            // string.
            if (value is not double d) return System.Convert.ToString(value, Vn) ?? "";
            return Format(d, parameter as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Không đọc được → UnsetValue: ô nhập giữ nguyên giá trị cũ.
            return TryParse(value as string, out var v) ? (object)v : System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
