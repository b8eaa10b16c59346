using System;
using System.Globalization;

namespace GalvoFen.Coord
{
    /// <summary>
    /// Số và toạ độ hiển thị theo kiểu Việt Nam (dấu phẩy thập phân), đọc lại được cả dấu chấm;
    /// tên trục lưới so theo khoá chuẩn hoá.
    /// </summary>
    public static class CoordText
    {
        public static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>Số với tối đa <paramref name="dec"/> chữ số lẻ (bỏ số 0 cuối); không hữu hạn → 0.</summary>
        public static string F(double v, int dec)
        {
            double x = double.IsFinite(v) ? v : 0;
            var s = x.ToString(dec <= 0 ? "0" : "0." + new string('#', dec), Vn);
            return s == "-0" ? "0" : s;
        }

        /// <summary>Số người nhập: bỏ khoảng trắng; có cả phẩy và chấm thì chấm là phân nhóm.</summary>
        public static bool TryNum(string? text, out double v)
        {
            v = double.NaN;
            var s = Clean(text);
            if (s.Length == 0) return false;
            if (s.Contains(',') && s.Contains('.')) s = s.Replace(".", "").Replace(',', '.');
            else s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);
        }

        /// <summary>
        /// Toạ độ dán từ bản vẽ/bảng tính: dấu cuối cùng là dấu thập phân khi có cả phẩy và chấm
        /// ("2,345,678.12" hay "2.345.678,12"); một dấu lặp lại nhiều lần là phân nhóm.
        /// </summary>
        public static bool TryCoord(string? text, out double v)
        {
            v = double.NaN;
            var s = Clean(text);
            if (s.Length == 0) return false;
            int c = s.LastIndexOf(','), d = s.LastIndexOf('.');
            if (c >= 0 && d >= 0)
            {
                char group = c > d ? '.' : ',';
                s = s.Replace(group.ToString(), "").Replace(',', '.');
            }
            else
            {
                char m = c >= 0 ? ',' : '.';
                if (s.IndexOf(m) != s.LastIndexOf(m)) s = s.Replace(m.ToString(), "");
                else s = s.Replace(',', '.');
            }
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);
        }

        /// <summary>Khoảng cách mét → "850 m" hoặc "12,3 km".</summary>
        public static string Km(double m)
        {
            m = Math.Abs(m);
            return m < 1000 ? F(m, 0) + " m" : F(m / 1000, m < 100000 ? 1 : 0) + " km";
        }

        /// <summary>Khoá so tên trục: bỏ khoảng trắng, gạch, chữ "trục", không phân biệt hoa thường.</summary>
        public static string AxisKey(string? name)
        {
            var s = (name ?? "").Trim().ToUpperInvariant();
            if (s.StartsWith("TRỤC")) s = s.Substring(4);
            var b = new System.Text.StringBuilder();
            foreach (var ch in s)
                if (!char.IsWhiteSpace(ch) && ch != '-' && ch != '_') b.Append(ch);
            return b.ToString();
        }

        /// <summary>Trục số đứng trước trục chữ; phần số so theo giá trị (2 trước 10).</summary>
        public static int AxisCompare(string? a, string? b)
        {
            string x = AxisKey(a), y = AxisKey(b);
            bool dx = x.Length > 0 && char.IsDigit(x[0]), dy = y.Length > 0 && char.IsDigit(y[0]);
            if (dx != dy) return dx ? -1 : 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int i0 = i, j0 = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    var nx = x.Substring(i0, i - i0).TrimStart('0'); var ny = y.Substring(j0, j - j0).TrimStart('0');
                    int r = nx.Length != ny.Length ? nx.Length.CompareTo(ny.Length) : string.CompareOrdinal(nx, ny);
                    if (r != 0) return r;
                }
                else
                {
                    int r = x[i].CompareTo(y[j]);
                    if (r != 0) return r;
                    i++; j++;
                }
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }

        private static string Clean(string? text) =>
            (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
    }
}
