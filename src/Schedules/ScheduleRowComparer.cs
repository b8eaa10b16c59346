using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// So sánh 1..3 cấp khoá cho hàng quantity — so theo GIÁ TRỊ THÔ của cột: cả hai là số (kể cả kèm đơn vị) ⇒ số,
    /// còn lại ⇒ text tự nhiên (Natural Compare); trống luôn cuối; hoà ⇒ EntityLabel số/ordinal tăng dần.
    /// </summary>
    public sealed class ScheduleRowComparer : IComparer, IComparer<QuantityRow>
    {
        /// <summary>
        /// Keys with blank fields are dropped; duplicates and the level limit are not checked here.
        /// </summary>
        public ScheduleRowComparer(IEnumerable<ScheduleSortLevel> keys)
        {
            _keys = keys != null ? keys.Where(k => !string.IsNullOrWhiteSpace(k.Field)).ToList() : new List<ScheduleSortLevel>();
        }

        public bool IsEmpty { get { return _keys.Count == 0; } }

        int IComparer.Compare(object x, object y) { return Compare(x as QuantityRow, y as QuantityRow); }

        public int Compare(QuantityRow a, QuantityRow b)
        {
            if (ReferenceEquals(a, b)) return 0;
            // A null row sorts after any real row.
            if (a == null) return 1;
            if (b == null) return -1;
            foreach (ScheduleSortLevel k in _keys)
            {
                string x = ScheduleViewSettings.GetRawValue(a, k.Field);
                string y = ScheduleViewSettings.GetRawValue(b, k.Field);
                bool ex = ScheduleViewSettings.IsEmptyValue(x), ey = ScheduleViewSettings.IsEmptyValue(y);
                if (ex || ey)
                {
                    // Trống LUÔN cuối (cả khi giảm dần).
                    if (ex == ey) continue;
                    // An empty value sorts last whatever the direction, because this return is
                    // never negated for Descending.
                    return ex ? 1 : -1;
                }
                int c = CompareValues(x, y);
                if (c != 0) return k.Descending ? -c : c;
            }
            // Hoà ⇒ EntityLabel (số/ordinal) tăng dần — không giảm dần.
            int ia, ib;
            // The tie-break compares numbers only when both labels parse as integers; otherwise it
            // uses ordinal text comparison, so the final order is always complete and ascending.
            if (int.TryParse(a.EntityLabel, out ia) && int.TryParse(b.EntityLabel, out ib)) return ia.CompareTo(ib);
            return string.CompareOrdinal(a.EntityLabel, b.EntityLabel);
        }

        /// <summary>So 1 cặp giá trị thô: cả hai là số đo lường ⇒ so số, còn lại (hoặc bằng nhau) ⇒ text tự nhiên (bỏ qua hoa thường).</summary>
        public static int CompareValues(string x, string y)
        {
            bool ex = ScheduleViewSettings.IsEmptyValue(x), ey = ScheduleViewSettings.IsEmptyValue(y);
            if (ex || ey) return ex == ey ? 0 : (ex ? 1 : -1);
            double dx, dy;
            if (ScheduleViewSettings.TryParseMeasure(x, out dx) && ScheduleViewSettings.TryParseMeasure(y, out dy))
            {
                int nc = dx.CompareTo(dy);
                // Equal numbers such as "1.0" and "1" fall through to the text comparison, so the
                // order between them still holds steady.
                if (nc != 0) return nc;
            }
            return NaturalCompare(x.Trim(), y.Trim());
        }

        /// <summary>So tự nhiên: đoạn số so theo GIÁ TRỊ (bỏ số 0 đầu, dài bằng nhau thì lexicographic trên chuỗi cắt), còn lại so text bỏ qua hoa thường qua ViCompare.</summary>
        public static int NaturalCompare(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    string va = a.Substring(si, i - si).TrimStart('0');
                    string vb = b.Substring(sj, j - sj).TrimStart('0');
                    // After leading zeros are removed, a longer run of digits is the larger
                    // number, which avoids overflow on very long digit runs; "007" and "7" compare
                    // as equal.
                    if (va.Length != vb.Length) return va.Length.CompareTo(vb.Length);
                    int c = string.CompareOrdinal(va, vb);
                    if (c != 0) return c;
                }
                else
                {
                    int si = i, sj = j;
                    while (i < a.Length && !char.IsDigit(a[i])) i++;
                    while (j < b.Length && !char.IsDigit(b[j])) j++;
                    int c = ViCompare.Compare(a.Substring(si, i - si), b.Substring(sj, j - sj), CompareOptions.IgnoreCase);
                    if (c != 0) return c;
                }
            }
            // When one string is a prefix of the other, the shorter one comes first.
            return (a.Length - i).CompareTo(b.Length - j);
        }

        private static readonly CompareInfo ViCompare = CultureInfo.GetCultureInfo("vi-VN").CompareInfo;

        private readonly List<ScheduleSortLevel> _keys;
    }
}
