using System.Globalization;
using System.Text.RegularExpressions;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Quy đổi đơn vị định mức.
    /// Lead: "100m" -> 100, "m" -> 1.
    /// Đổi KG -> TẤN khi ĐVT định mức là tấn và nguồn là khối lượng KG.
    /// </summary>
    public static class NormUnitScale
    {
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// Reads the leading number of a unit; "100m" -&gt; 100, "1.000 m" -&gt; 1000, since both
        /// ',' and '.' are treated as thousands separators and dropped.
        /// </summary>
        public static double Lead(string unit)
        {
            var s = (unit ?? "").Trim();
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == ',' || s[i] == '.'))
                i++;
            // No leading number, a zero, or a value that will not parse all give 1, so the divisor
            // is never 0.
            if (i == 0) return 1;
            return double.TryParse(s.Substring(0, i).Replace(",", "").Replace(".", ""),
                       NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v > 0
                ? v
                : 1;
        }

        public static string Core(string unit)
        {
            var s = (unit ?? "").Trim();
            int i = 0;
            // Spaces are skipped here too, so "100 m" and "100m" both give "m".
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == ',' || s[i] == '.'
                    || s[i] == ' '))
                i++;
            return s.Substring(i).Trim().ToLowerInvariant();
        }

        public static bool IsTon(string unit)
        {
            var c = Core(unit);
            return c == "tấn" || c == "t" || c == "tan";
        }

        /// <summary>
        /// "kg" must stand alone from letters, so "kgf" does not match; any text containing "mass"
        /// counts as a KG source too.
        /// </summary>
        static readonly Regex KgRe = new Regex(
            @"(^|[^\p{L}])kg([^\p{L}]|$)|mass",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static bool IsKgSource(string source)
        {
            return !string.IsNullOrWhiteSpace(source) && KgRe.IsMatch(source);
        }

        /// <summary>
        /// Số chia so với đơn vị nguồn định mức, đã gồm đổi KG->TẤN.
        /// </summary>
        public static double Divisor(string normUnit, string source)
        {
            var b = Lead(normUnit);
            // Example: unit "10 tấn" with a KG source gives 10 * 1000 = 10000.
            if (IsTon(normUnit) && IsKgSource(source)) b *= 1000;
            return b;
        }

        /// <summary>Ghi chú giải thích hệ số thật (rỗng khi chia 1).</summary>
        public static string Note(string normUnit, string source)
        {
            var b = Divisor(normUnit, source);
            // The tolerance treats a divisor of exactly 1 as no scaling, so no note is produced.
            if (System.Math.Abs(b - 1) < 1e-12) return "";
            // The vi-VN N0 format writes 10000 as "10.000".
            return "Khối lượng chia " + b.ToString("N0", Vn) + " theo ĐVT "
                + (normUnit ?? "").Trim();
        }
    }
}
