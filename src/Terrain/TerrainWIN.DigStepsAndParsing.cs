/*
 * Holds the fixed text for the two six-step wizards (excavation and temporary shoring) and small
 * input helpers for the window. The helpers parse typed level lists and coordinates, normalise
 * names for matching, look up soil layer names and grades by index, and total volumes by grade.
 * When input is bad, the parsers report it through Status with the flag set to true and return
 * null or false, so the caller stops. AddSavedGate and FocusHole change window state: the gate
 * dropdown options, the hole grid selection and the rows shown in the row grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using GalvoFen.Coord;

namespace GalvoFen.Terrain
{
    public partial class TerrainWIN : Window
    {
        // Tên 6 bước hướng dẫn đào đất.
        private static readonly string[] DigStepTitles =
        {
            "Bước 1: Chọn hố, máy đào", "Bước 2: Hướng đào",
            "Bước 3: Hố đào cục bộ đài móng", "Bước 4: Các đợt đào",
            "Bước 5: Kiểm tra, khối lượng, bản vẽ",
            "Bước 6: Đào, lấp theo tiến độ" };

        // Lời hướng dẫn cho từng bước đào đất.
        private static readonly string[] DigStepHints =
        {
"Chọn hố ở danh sách bên trái, đánh dấu Đào theo đợt, nhập máy đào. Bề rộng luống tự tính theo bán kính đào và góc quay gầu; nhập số riêng khi cần.",
"Chọn cổng chính (xe vào) và cổng phụ (xe ra) lấy từ Bố trí mặt bằng, hoặc nhập góc, vẽ hướng bằng 2 điểm. Để trống cả hai: đào vuông góc các thanh chống (hố không có hệ chống: theo cạnh dài).",
"Đài móng, giằng, hố thang sâu hơn đáy hố được đào cục bộ có mái taluy. Lấy từ mô hình hoặc từ cấu kiện đang chọn; hố không có đài thì bỏ qua bước này.",
"Bấm Gợi ý để lập các đợt theo tầng chống, đáy tầng hầm, đài móng, rồi sửa tên, loại, đáy từng đợt. Vẽ vùng khi đợt chỉ đào 1 phần hố, vẽ luống khi muốn tự chia luống.",
"Xem hố ở từng bước thi công trên vùng 3D, mặt bằng 2D; tính khối lượng theo đợt, luống; tạo bộ bản vẽ biện pháp đào đất.",
"Gắn công tác TimeLiner đào, lấp cho từng đợt để mô phỏng 4D đào lần lượt từng luống, hệ chống lắp theo phần đã đào. Gắn công tác ghi ngay, không cần Áp dụng."
        };

        // Tên bước gọn cho thanh chuỗi bước ở đầu tab Đào đất.
        private static readonly string[] DigStepShort =
        {
            "Máy đào", "Hướng đào", "Đài móng", "Các đợt", "Kiểm tra", "Tiến độ"
        };

        // Tên 6 bước hướng dẫn bố trí thanh chống tạm.
        private static readonly string[] ShoreStepTitles =
        {
            "Bước 1: Chọn hố đào, thiết lập hệ giằng",
            "Bước 2: Thiết lập tầng chống", "Bước 3: Thông số bố trí",
            "Bước 4: Bố trí thanh chống", "Bước 5: Kiểm tra và khối lượng",
            "Bước 6: Lắp, tháo theo tiến độ"
        };

        /// <summary>
        /// There is one hint per shoring step. ShoreStepTitles, ShoreStepHints and ShoreStepShort
        /// each hold six entries, so the same index points to the same step in all three.
        /// </summary>
        private static readonly string[] ShoreStepHints =
        {
"Chọn hố ở danh sách bên trái, đánh dấu Dựng hệ chống, chọn phương án giằng (chưa rõ thì để Theo gợi ý). Lấy cọc khoan nhồi và cột, tường, dầm trong hố để kingpost cắm vào cọc, thanh chống tránh kết cấu.",
"Mỗi dòng là 1 tầng chống từ trên xuống: cao độ tim, loại thanh chống, loại dầm biên (thép H, ghép đôi theo loại), số thanh góc, thanh chéo. Gợi ý nhanh: Theo chiều sâu hố hoặc Theo sàn tầng hầm.",
"Nhịp chống, nhịp kingpost, cọc biện pháp, chiều dài đoạn thép (cũng là Đoạn tối đa mặc định khi vẽ thanh), thanh chéo, thanh góc, khe dầm biên. Chưa có yêu cầu riêng thì để mặc định.",
"Tự động: phần mềm bố trí theo phương án giằng, sửa vị trí trục ở bảng. Tự thiết kế: vẽ dầm biên, thanh chống, thanh giằng, thanh chéo, kingpost trên mặt bằng như vẽ cầu thang trong Revit.",
"Kết quả bố trí, lưu ý, so sánh phương án, chỗ vướng kết cấu và khối lượng thép. Bấm đúp 1 dòng để dùng phương án đó hoặc đưa camera tới chỗ vướng.",
"Gắn công tác TimeLiner lắp, tháo cho từng tầng chống để mô phỏng 4D lắp dần, tháo dần và tính thời gian thuê thép (5D). Gắn công tác ghi ngay, không cần Áp dụng."
        };

        // Tên bước gọn cho thanh chuỗi bước ở đầu tab Bố trí thanh chống.
        private static readonly string[] ShoreStepShort =
        {
            "Hố, giằng", "Tầng chống", "Thông số",
            "Bố trí thanh", "Kiểm tra", "Tiến độ"
        };

        /// <summary>
        /// Maps the five internal kind keys to the display words shown to the user.
        /// </summary>
        private static readonly Dictionary<string, string> KindNames =
            new Dictionary<string, string>
            { ["footing"] = "móng", ["beam"] = "dầm", ["slab"] = "sàn", ["wall"] = "tường", ["other"] = "loại khác" };

        /// <summary>
        /// Adds a previously saved gate to the gate dropdown unless an option with the same key is
        /// already there, so a gate is never listed twice.
        /// </summary>
        private void AddSavedGate(double[] p, string name)
        {
            // A null point means no gate was saved, so nothing is added.
            if (p == null)
                return;
            // The key comes only from the first two values, X and Y, so two saved gates at the
            // same XY count as one.
            string k = GateKey(p[0], p[1]);
            // When the name is null, the generic gate label is used, followed by the saved marker.
            if (_digGateOpts.All(o => o.Key != k))
                _digGateOpts.Add(new TerrainOption(k,
                    (name ?? "Cổng") + " (đã lưu)"));
        }

        // Đọc danh sách tầng chống từ ô nhập (số thứ tự 1, 2, 3...): trống
        // hoặc "Mọi tầng" = mọi tầng (không giới hạn), ngược lại danh sách
        // số tầng duy nhất theo thứ tự tăng dần. Trả null
        // nếu nhập sai và đẩy thông báo.
        private List<int> ParseLevels(string text, string who, int levelCount)
        {
            // Null input is treated the same as empty input.
            string t = (text ?? "").Trim();
            // Returns an empty list, meaning no restriction; callers must tell this apart from
            // null, which means the input was invalid.
            if (t.Length == 0
                || t.Equals("Mọi tầng", StringComparison.OrdinalIgnoreCase))
                return new List<int>();
            List<int> l = new List<int>();
            // Splits on commas, semicolons and spaces. For example, "2; 1 2" gives the parts 2, 1
            // and 2, then the indices 1, 0 and 1, and finally the result [0, 1].
            foreach (string part in t.Split(
                new[] {',', ';', ' '}, StringSplitOptions.RemoveEmptyEntries))
            {
                int k;
                // The upper limit is Math.Max(1, levelCount), so level 1 is still accepted when
                // levelCount is 0.
                if (!int.TryParse(part, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out k)
                    || k < 1 || k > Math.Max(1, levelCount))
                {
                    Status(who + ": cột Tầng nhập số tầng chống từ 1 đến "
                        + Math.Max(1, levelCount)
                        + " (ví dụ 1; 2) hoặc để trống.", true);
                    // Stops at the first bad part; a partly parsed list is never returned.
                    return null;
                }
                // Converts the 1-based level number typed by the user into a 0-based index.
                l.Add(k - 1); // chỉ số từ 0
            }
            return l.Distinct().OrderBy(i => i).ToList();
        }

        private bool TryXY(string text, string orig, double old, string who, out double v)
        {
            v = old;
            // If the text was not edited and the old value is finite, that value is kept without
            // reparsing, so an untouched field never changes the stored number.
            if (text == orig && double.IsFinite(old))
                return true;
            // A parsed value that is NaN or infinite counts as a failure.
            if (CoordText.TryCoord(text, out v) && double.IsFinite(v))
                return true;
            Status(who + ": nhập số cho toạ độ (m, hệ dự án; dấu phẩy thập phân).", true);
            return false;
        }

        /// <summary>
        /// Selects the hole in the grid and loads its rows into the row grid, so the user sees
        /// where the reported problem is.
        /// </summary>
        private void FocusHole(TerrainHoleVM hole, string m)
        {
            GridHoles.SelectedItem = hole;
            GridHoleRows.ItemsSource = hole.Rows;
            Status(m, true);
        }

        // Chuẩn hoá tên để so khớp: bỏ khoảng trắng thừa, chuyển chữ thường.
        internal static string NormalizeKey(string t)
        {
            // Trims the text, lower-cases it and collapses runs of spaces, for example "  Hố  A1 "
            // becomes "hố a1". Only the space character is collapsed.
            return string.Join(" ", (t ?? "").Trim().ToLowerInvariant()
                .Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries));
        }

        private static int SkippedCount(string k, TerrainPartsSel sel)
        {
            // Returns 0 when the key has no skipped entry.
            int n; return sel.Skipped.TryGetValue(k, out n) ? n : 0;
        }

        // Tên lớp đất theo chỉ số; thiếu thì sinh tên "Lớp n".
        private static string LayerName(int k, List<TerrainVolumeLayer> layers)
        {
            // An index past the end of the list gets a generated 1-based name, for example k = 3
            // with two layers gives "Lớp 4".
            return k < layers.Count ? layers[k].Name : "Lớp " + (k + 1);
        }

        private static string LayerGrade(int k, List<TerrainVolumeLayer> layers)
        {
            // A missing layer gives an empty grade, which AddByGrade then totals under the empty
            // key.
            return k < layers.Count ? layers[k].Grade : "";
        }

        // Cộng dồn giá trị theo cấp đất.
        private static void AddByGrade(string g, double v, SortedDictionary<string, double> byGrade)
        {
            double x;
            // The first value for a grade creates its entry, and later values are added to it. The
            // sorted dictionary keeps grades in key order.
            byGrade[g] = byGrade.TryGetValue(g, out x) ? x + v : v;
        }

        // Liên kết tác vụ với tệp tiến độ.
        private sealed record TaskLink(string Ref, string Name,
            double? Start, double? Finish);
    }
}
