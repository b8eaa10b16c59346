using System.Collections.Generic;

namespace GalvoFen.Models
{
    /// <summary>
    /// **Registry mã chuẩn** — code hạng mục đã theo luật + khung mặc định cho project mới
    /// (NĐ 47/2014).
    ///
    /// **Ghi chú cách tổ chức**: mỗi dòng chính ("code cha" — ví dụ "BT.DAT") là nhóm mục chi phí theo luật,
    /// chẳng hạn "Bồi thường về đất". Những dòng cha đó chứa những dòng con 1 thửa đất cụ thể
    /// (BT.DAT.01, BT.DAT.02...). User đổi Quantity + UnitPrice trên dòng con,
    /// Amount của con tự tính → cha rollup.
    /// </summary>
    public static class CompensationRegistry
    {
        /// <summary>Màu hex cho group header mỗi Category.</summary>
        public static readonly Dictionary<string, string> CategoryColors = new()
        {
            { "Bồi thường về đất",                "#8D6E63" },  // brown-600
            { "Bồi thường tài sản",               "#FF7043" },  // deep-orange-600
            { "Hỗ trợ",                            "#42A5F5" },  // blue-600
            { "Tái định cư",                       "#66BB6A" },  // green-600
            { "Tổ chức thực hiện",                "#AB47BC" },  // purple-600
            { "Khác",                              "#607D8B" },  // grey-600
        };

        /// <summary>Danh mục NĐ 47: bồi thường + hỗ trợ + TĐC + tổ chức. Thứ tự xuất hiện trong Category dropdown.</summary>
        public static readonly List<string> Categories = new()
        {
            "Bồi thường về đất",
            "Bồi thường tài sản",
            "Hỗ trợ",
            "Tái định cư",
            "Tổ chức thực hiện",
            "Khác",
        };

        /// <summary>Default entries cho project mới — code cha theo Hồ sơ mẫu NĐ 47.
        /// Unit mặc định (m²/hộ/suất).</summary>
        public static readonly List<Entry> DefaultEntries = new()
        {
            new Entry
            {
                // Parent codes are the lookup keys for FindByCode and the prefix that child codes
                // such as "BT.DAT.01" extend. Renaming one here orphans any saved child whose
                // ParentCode uses the old value.
                Code = "BT.DAT", Name = "Bồi thường về đất",
                Category = "Bồi thường về đất", Unit = "m²",
                ChildUnit = "m²", ChildNamePrefix = "Bồi thường đất ",
                Notes = "Đơn giá đất theo bảng giá / hệ số điều chỉnh của tỉnh",
            },
            new Entry
            {
                Code = "BT.TS", Name = "Bồi thường tài sản trên đất (nhà, vật kiến trúc, cây cối)",
                Category = "Bồi thường tài sản", Unit = "m²",
                ChildUnit = "m²", ChildNamePrefix = "Bồi thường ",
                Notes = "Đơn giá xây dựng mới / đơn giá cây trồng của tỉnh",
            },
            new Entry
            {
                Code = "BT.HT", Name = "Hỗ trợ (ổn định đời sống, chuyển đổi nghề, di chuyển)",
                Category = "Hỗ trợ", Unit = "hộ",
                ChildUnit = "hộ", ChildNamePrefix = "Hỗ trợ ",
                Notes = "Mức hỗ trợ theo NĐ 47/2014 + quy định của tỉnh",
            },
            new Entry
            {
                Code = "BT.TDC", Name = "Tái định cư (suất TĐC, hạ tầng khu TĐC)",
                Category = "Tái định cư", Unit = "suất",
                ChildUnit = "suất", ChildNamePrefix = "Tái định cư ",
                Notes = "Suất tái định cư tối thiểu theo phê duyệt",
            },
            new Entry
            {
                Code = "BT.TCTH", Name = "Chi phí tổ chức thực hiện bồi thường",
                Category = "Tổ chức thực hiện", Unit = "khoản",
                ChildUnit = "khoản", ChildNamePrefix = "Chi phí ",
                Notes = "≤ 2% kinh phí bồi thường, hỗ trợ (NĐ 47/2014 Điều 31)",
            },
        };

        /// <summary>Tìm theo Code — dùng cho Panel Chi phí bồi thường lookup.</summary>
        public static Entry? FindByCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            // The match ignores case, so "bt.dat" finds the "BT.DAT" entry. Null or blank input
            // returns null without scanning.
            return DefaultEntries.Find(e => string.Equals(e.Code, code, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Tra màu Category pre-defined → hex string.</summary>
        public static string GetColorByCategory(string? category)
        {
            // Blank categories get the same grey as "Khác", so unknown and "other" rows look
            // alike.
            if (string.IsNullOrWhiteSpace(category)) return "#607D8B";
            // The dictionary uses the default ordinal comparer, so the lookup is case- and
            // accent-exact. "bồi thường về đất" with different casing falls back to grey.
            return CategoryColors.TryGetValue(category, out var c) ? c : "#607D8B";
        }

        /// <summary>Tạo mới danh sách default (dòng cha). UI dùng để reset Panel hay Init project mở.
        /// Clone entries — user có thể chỉnh Price / Notes thoải mái.</summary>
        public static List<CompensationItem> CreateDefault()
        {
            var list = new List<CompensationItem>();
            foreach (var e in DefaultEntries)
            {
                if (!e.DefaultActive) continue;  // bỏ qua entries tắt mặc định
                // Each call builds new CompensationItem objects, so edits in the panel never
                // change DefaultEntries. Only parent-level fields are copied; IsParent is not set
                // here.
                list.Add(new CompensationItem
                {
                    Code = e.Code,
                    Name = e.Name,
                    Category = e.Category,
                    Unit = e.Unit,
                    Notes = e.Notes,
                    IsActive = true,
                });
            }
            return list;
        }

        public class Entry
        {
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            /// <summary>
            /// An entry that omits Category lands in "Khác", which exists in both Categories and
            /// CategoryColors.
            /// </summary>
            public string Category { get; set; } = "Khác";
            public string Unit { get; set; } = "";
            public string Notes { get; set; } = "";
            /// <summary>
            /// ChildUnit and ChildNamePrefix describe the child rows created under this parent.
            /// They are not copied onto the parent item in CreateDefault.
            /// </summary>
            public string ChildUnit { get; set; } = "";
            public string ChildNamePrefix { get; set; } = "";
            public bool DefaultActive { get; set; } = true;
        }
    }
}
