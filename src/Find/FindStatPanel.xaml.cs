using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GalvoFen.Find
{
    /// <summary>Một dòng trong thanh bar thống kê — <see cref="Share"/> là tỉ lệ của nhóm trên tổng,
    /// dùng làm độ dài thanh.</summary>
    public class FindGroupRow
    {
        public FindGroupRow(string key, string display, List<int> ids, int total)
        {
            Key = key;
            Display = display;
            Ids = ids;
            Count = ids.Count;
            // Clamped to 0..1, so a count above the total still draws a full bar. A total of 0 or
            // less gives 0, avoiding division by zero. For example, 25 of 200 gives 0.125.
            Share = total > 0 ? Math.Clamp((double)ids.Count / total, 0.0, 1.0) : 0;
        }

        public string Key { get; }
        public string Display { get; }
        public List<int> Ids { get; }
        public int Count { get; }
        public double Share { get; }

        public string CountText => Count.ToString("N0");

        /// <summary>Hai cột (bar cam và phần còn lại mờ) bắt buộc dùng hai <see cref="System.Windows.GridLength"/>
        /// khác nhau — kiểu WPF không có binding map một double Width trực tiếp lên cột Star được. Luôn giữ
        /// ≈ 0,0001 phần tử bảo đảm cột không xem là biến mất hẳn ở mức pixel.</summary>
        public GridLength BarWidth  => new(Math.Max(Share, 0.0001), GridUnitType.Star);
        /// <summary>
        /// Star weights split the row proportionally: a Share of 0.125 gives bar 0.125* and rest
        /// 0.875*. The 0.0001 floor keeps both star values positive when Share is 0 or 1.
        /// </summary>
        public GridLength RestWidth => new(Math.Max(1 - Share, 0.0001), GridUnitType.Star);
    }
}
