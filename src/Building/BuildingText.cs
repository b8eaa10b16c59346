using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalvoFen.Building
{
    /// <summary>Chữ và số của bàn Lưới trục, cao độ tầng (mm, khoảng nhịp, tên trục), tách khỏi cửa sổ để dùng lại.</summary>
    internal static class BuildingText
    {
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>Tên không trùng: thêm dấu ' cho tới khi không trùng.</summary>
        internal static string UniqueName(string name, List<string> used)
        {
            string r = name; int k = 2;
            // Adds one more apostrophe on each pass. For a taken "A" the result is "A'", then
            // "A''", and so on. The comparison ignores case, so "a" also blocks "A".
            while (used.Any(s => string.Equals(s, r, StringComparison.CurrentCultureIgnoreCase))) { r = name + "'".PadRight(k - 1, '\''); k++; }
            return r;
        }

        /// <summary>Vị trí các trục từ khoảng nhịp, bắt đầu tại 0.</summary>
        internal static List<double> Positions(List<double> spans)
        {
            var p = new List<double>();
            if (spans == null) return p;
            // The first axis always sits at 0 and each span adds one axis: spans [4, 6] give [0,
            // 4, 10]. A null span list gives an empty list, which the caller treats as "no axes in
            // this direction".
            double c = 0; p.Add(0);
            foreach (double s in spans) { c += s; p.Add(c); }
            return p;
        }

        /// <summary>Phân tích "4000 6000; 3x8000" (mm) thành danh sách khoảng nhịp (mét); sai thì trả lỗi.</summary>
        internal static List<double> ParseSpans(string text, out string err)
        {
            err = null;
            string s = (text ?? "").Trim();
            if (s.Length == 0) return null;
            var list = new List<double>();
            foreach (string seg in Regex.Split(s, @"[\s;]+"))
            {
                if (seg.Length == 0) continue;
                // "3x8000", "3X8000" and "3*8000" repeat a span: k = 3 and v = "8000", which adds
                // three 8 m spans. A segment without a count is one span with k = 1.
                Match m = Regex.Match(seg, @"^(\d+)\s*[xX\*]\s*(.+)$");
                int k = 1; string v = seg;
                if (m.Success)
                {
                    if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out k)) { err = seg; return null; }
                    v = m.Groups[2].Value;
                }
                // Each span must be positive and each repeat count must be between 1 and 200. The
                // failing segment is returned in err so the status line can quote it back to the
                // user.
                if (ParseMm(v) is not double per || per <= 0 || k < 1 || k > 200) { err = seg; return null; }
                for (int i = 0; i < k; i++) list.Add(per);
            }
            if (list.Count == 0) return null;
            // The total is capped at 300 spans after expansion, so "200x1000 200x1000" is rejected
            // even though each segment is within its own limit.
            if (list.Count > 300) { err = "quá nhiều nhịp"; return null; }
            return list;
        }

        /// <summary>Mét sang chuỗi mm, tối đa 1 số lẻ, dấu phân cách nhóm kiểu vi-VN.</summary>
        internal static string Mm(double m) => (Math.Round(m * 1000, 1)).ToString("#,##0.#", Vn);

        /// <summary>Chuỗi mm sang mét, lỗi thì null.</summary>
        internal static double? ParseMm(string text)
        {
            if (ParseNum(text) is not double mm) return null;
            return mm / 1000;
        }

        /// <summary>Số gõ tay, chấp dấu phân cách nhóm ("3000" "3.000" "3 000") và dấu phẩy thập phân ("3 000,5"); lỗi thì null.</summary>
        internal static double? ParseNum(string text)
        {
            string t = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
            if (t.Length == 0) return null;
            // When there is a comma, it is the decimal mark and every dot is a group separator:
            // "3.000,5" becomes 3000.5. Spaces and non-breaking spaces were already removed above,
            // so "3 000,5" gives the same result.
            if (t.Contains(','))
                t = t.Replace(".", "").Replace(',', '.'); // dấu phẩy thập phân, dấu chấm nhóm
            else if (Regex.IsMatch(t, @"^[+-]?\d{1,3}(\.\d{3})+$"))
                t = t.Replace(".", ""); // 6.000, 12.345: dấu chấm nhóm phần nghìn
            // Non-finite results such as "1e400" (infinity) return null, so callers only ever
            // receive a finite number or null.
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : null;
        }
    }
}
