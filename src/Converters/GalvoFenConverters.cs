using System;
using System.Globalization;
using System.Windows.Data;

namespace GalvoFen.Converters
{
    /// <summary>Convert a percent double (0-100) into a pixel width using a max width param.</summary>
    public class PercentToWidthConverter : IValueConverter
    {
        public static readonly PercentToWidthConverter Instance = new();

        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Percent is scaled to max and clamped to [0, max]. With max "200", 50 gives 100, 150
            // gives 200 and -10 gives 0. The parameter is parsed with the current culture.
            if (value is double pct && p is string maxStr && double.TryParse(maxStr, out double max))
                return Math.Max(0, Math.Min((pct / 100.0) * max, max));
            // Any non-double value or unparsable parameter gives zero width.
            return 0.0;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>Format a double as Vietnamese currency string (e.g. 6.223.690.500 ₫).</summary>
    public class VndConverter : IValueConverter
    {
        public static readonly VndConverter Instance = new();

        // Vietnam uses dots (.) as thousands separators and comma (,) as decimal separator.
        private static readonly CultureInfo VN = new("vi-VN");

        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            if (value is not double d) return "";
            // Zero shows as blank, and ConvertBack turns blank back into 0.0, so zero round-trips
            // through an empty box.
            if (d == 0) return "";

            // Output as "6.223.690.500" (integers have no decimal places)
            string baseStr = d.ToString("N0", VN);

            // If a currency suffix (like "₫") is provided, append it after a space
            if (p is string suffix && !string.IsNullOrEmpty(suffix))
                return baseStr + " " + suffix;

            return baseStr;
        }

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
        {
            // Every comma is removed too, so input is read as a whole number: "1,5" becomes 15.
            if (value is not string s || string.IsNullOrWhiteSpace(s)) return 0.0;
            // Strip dots AND commas (thousand separators), strip the ₫ symbol and parse
            if (double.TryParse(
                    s.Replace(".", "")
                     .Replace(",", "")
                     .Replace("₫", "")
                     .Trim(),
                    out double result))
                return result;
            // Unparsable text becomes 0.0, which Convert then shows as blank.
            return 0.0;
        }
    }
}
