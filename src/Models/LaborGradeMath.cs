using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalvoFen.Models
{
    /// <summary>
    /// Quy đổi đơn giá nhân công theo cấp bậc — Thông tư 13/2021.
    /// Đơn giá = Đơn giá nhóm × interp(scale, Bậc) ÷ AvgCoef.
    /// </summary>
    public static class LaborGradeMath
    {
        // ("2,5/4", "1/7", "5/7", "3/4") → số
        public static double ParseGrade(string gradeText)
        {
            // Blank or unparseable text gives 0, which Interp clamps to the lowest scale entry.
            if (string.IsNullOrWhiteSpace(gradeText)) return 0;
            string s = gradeText.Trim();
            int idx = s.IndexOf('/');
            // Only the part before '/' counts: "2,5/4" → 2.5; the maximum after the slash is
            // ignored.
            if (idx >= 0) s = s.Substring(0, idx);
            s = s.Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        // Bóc cấp bậc từ tên ("2.5 / 4", "5/7", "3.0/7") → "2,5/4".
        private static readonly Regex GradeInName = new(
            @"(\d+(?:[.,]\d+)?)\s*/\s*([47])(?!\d)",
            RegexOptions.CultureInvariant);

        public static string FromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            var m = GradeInName.Match(name);
            if (!m.Success) return "";
            // Normalises to comma decimal so the result matches the form typed in the Bậc column.
            return m.Groups[1].Value.Replace('.', ',') + "/" + m.Groups[2].Value;
        }

        // Nhân công (Labor) để trống Bậc thì bóc từ tên ("2.5 / 4");
        // vật liệu/máy vẫn trả raw.
        public static string Effective(ResourceType type, string grade, string name)
        {
            // An explicitly entered grade always wins over one found in the name.
            if (type == ResourceType.Labor && string.IsNullOrWhiteSpace(grade))
                return FromName(name);
            return grade ?? "";
        }

        // Nội suy tuyến tính trên đường cong hệ số theo bậc: trùng bậc trả đúng
        // hệ số đã nhập; ngoài [min,max] clamp biên; giữa hai bậc nội suy tuyến tính.
        public static double Interp(IReadOnlyDictionary<int, double> scale, double grade)
        {
            if (scale == null || scale.Count == 0) return 1.0;
            var keys = scale.Keys.OrderBy(k => k).ToList();
            // Whole grades hit the stored value directly, so 3.0 on {3:1.2} returns 1.2 without
            // interpolation.
            int r = (int)Math.Round(grade);
            if (Math.Abs(grade - r) < 1e-9 && scale.TryGetValue(r, out double exact))
                return exact;
            // Outside the scale range the nearest end value is used, never extrapolated.
            if (grade <= keys.First()) return scale[keys.First()];
            if (grade >= keys.Last()) return scale[keys.Last()];
            int lo = keys.Where(k => k <= grade).Max();
            int hi = keys.Where(k => k >= grade).Min();
            if (lo == hi) return scale[lo];
            // Example: scale {2:1.08, 3:1.18}, grade 2.5 → t = 0.5 → 1.13.
            double t = (grade - lo) / (double)(hi - lo);
            return scale[lo] + t * (scale[hi] - scale[lo]);
        }

        /// <summary>
        /// Đơn giá ngày: giá gốc nhóm × scale(Bậc) ÷ AvgCoef; AvgCoef ≤ 0 thì trả giá gốc nhóm.
        /// </summary>
        public static double DayRate(double groupRate,
            IReadOnlyDictionary<int, double> scale, double gradeNumeric, double avgCoef)
        {
            // A zero or negative average would divide by zero or flip the sign, so the group rate
            // is returned unscaled.
            if (avgCoef <= 0) return groupRate;
            // Example: rate 300000, interp 1.13, AvgCoef 1.0733 → about 315848.
            return groupRate * Interp(scale, gradeNumeric) / avgCoef;
        }
    }
}
