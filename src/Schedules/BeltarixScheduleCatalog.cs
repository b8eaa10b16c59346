/*
 * Holds a fixed table of schedule templates keyed by short table ids and turns them into
 * QuantityScheduleDefinition objects. Build converts one template into columns with display names,
 * alignment, number format and width, and then adds group levels, sort levels, a revision stamp, a
 * grand-total flag and equals/not-equals filters. GetOrCreate looks up the prefixed id in
 * ScheduleService.Instance. It adds a freshly built definition when none exists and rebuilds one
 * whose stored TplRev is lower than the template's. NewFromTemplate registers an independent copy
 * under a new Guid, while Reset and TryOpen build on GetOrCreate, and
 * SheetScheduleBridge.NotifyChanged tells open sheets to reload after a rebuild or reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Browsers;
using GalvoFen.Services;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Danh mục mẫu bảng thống kê dựng sẵn: mỗi mã bảng ứng với một định nghĩa bảng
    /// (cột, tiêu đề, nhóm, cộng dồn, lọc, sắp xếp, hàng tổng).
    /// </summary>
    static class BeltarixScheduleCatalog
    {
        // Tên category của phần tử — dùng làm Category của định nghĩa bảng.
        static string C(string s) => "GalvoFen " + s;
        /// <summary>
        /// Five member categories, each passed through C so they carry the "GalvoFen " prefix;
        /// shLevels and shMembers use them directly and Shoring extends them.
        /// </summary>
        static readonly string[] Members = {
            C("Thanh chống"), C("Thanh giằng"), C("Thanh chống góc"), C("Thanh chéo"), C("Dầm biên") };
        /// <summary>
        /// Concat builds a new array, so Members keeps its five entries while Shoring holds eight;
        /// only shQty uses Shoring.
        /// </summary>
        static readonly string[] Shoring = Members.Concat(new[] { C("Kingpost"), C("Cừ Larsen"), C("Cọc tường") }).ToArray();

        /// <summary>
        /// Grp appears only as a filter field; Type and Level also select built-in fallback
        /// headings in Build, and Qty and Steel select the "N0" number format there.
        /// </summary>
        const string Grp = "Nhóm thống kê"; // khoá các trường nhóm
        const string Type = "ExpressType";  // Kiểu cấu kiện
        const string Level = "Level";       // Tầng chống
        const string Qty = "Số lượng";
        const string Len = "Dài (m)";
        const string Steel = "Thép (kg)";

        /// <summary>
        /// Cols supplies both the column list and the column order. Each Group entry becomes a
        /// group level, with a leading "-" stripped and flagged true. A Filter value starting with
        /// "!" becomes a NotEquals rule. Heads overrides display names per field. Rev 0 leaves no
        /// revision stamp, and Itemize is read only by ItemizeDefault.
        /// </summary>
        sealed record Tpl(string Name, string[] Cats, string[] Cols, string[] Group, string[] Sum,
            (string Field, string Value)[] Filter = null,
            (string Field, string Head)[] Heads = null,
            bool Itemize = false,
            string[] Sort = null,    // cột sắp xếp từ trên xuống; "-F" = giảm dần
            int Rev = 0,
            bool? Totals = null);    // hàng tổng toàn bảng (null = giữ mặc định)

        /// <summary>Cột chung của bảng cửa đi và cửa sổ.</summary>
        static readonly string[] DoorCols =
        {
            "Type Mark", "Loại", "Bề rộng (mm)", "Chiều cao (mm)", "Mark", Level,
            "Cao độ đáy lỗ (mm)", "Mark tường chủ", Qty
        };

        /// <summary>Tiêu đề ngắn cho các cột của bảng cửa đi và cửa sổ.</summary>
        static readonly (string, string)[] DoorHeads =
        {
            ("Type Mark", "Ký hiệu"), ("Loại", "Tên loại"), ("Bề rộng (mm)", "Rộng (mm)"), ("Chiều cao (mm)", "Cao (mm)"),
            (Level, "Tầng"), ("Cao độ đáy lỗ (mm)", "Đáy lỗ (mm)"), ("Mark tường chủ", "Tường chủ"), (Qty, Qty)
        };

        /// <summary>
        /// Keys are compared ordinally, so lookups are case-sensitive. Each key also becomes the
        /// definition id through IdOf, so changing a key makes GetOrCreate create a new definition
        /// instead of finding the stored one. The door and window entries share the DoorCols and
        /// DoorHeads arrays, but Build copies Cols into new lists for each definition.
        /// </summary>
        static readonly Dictionary<string, Tpl> Map = new(StringComparer.Ordinal)
        {
            ["shQty"] = new Tpl("Tổng hợp vật tư hệ chống", Shoring,
                new[] { "Hố", Type, "Loại", "Thép", "Mác thép", Qty, Len, Steel, "Bê tông (m³)" },
                new[] { "Hố", Type, "Loại", "Thép", "Mác thép" },
                new[] { Qty, Len, Steel, "Bê tông (m³)" },
                Rev: 1),
            ["shLevels"] = new Tpl("Thép theo tầng chống", Members,
                new[] { "Hố", Level, Type, "Name", "Cao độ tim (m)", "Thép", Len, Steel },
                new[] { "Hố", Level },
                new[] { Len, Steel }),
            ["shKp"] = new Tpl("Thống kê kingpost", new[] { C("Kingpost") },
                new[] { "Hố", "Name", "Loại", "Type Mark", "Tâm (X; Y)", "Cao độ đỉnh (m)", "Cao độ chân (m)",
                        "Thép", "Mác thép", Len, Steel, "Cọc", Qty },
                new[] { "Hố" },
                new[] { Qty, Len, Steel },
                Heads: new[] { ("Name", "Mã"), ("Tâm (X; Y)", "Tâm X; Y (m)"),
                               ("Cao độ đỉnh (m)", "Đỉnh (m)"), ("Cao độ chân (m)", "Chân (m)"), ("Cọc", "Cọc đỡ") },
                Itemize: true, Rev: 1),
            ["shMembers"] = new Tpl("Thống kê thanh chống theo tầng", Members,
                new[] { "Hố", Level, "Name", Type, "Loại", "Type Mark", "Thép", "Mác thép", "Ghép", Len, "Kích", Steel },
                new[] { "Hố", Level },
                new[] { Len, Steel },
                Heads: new[] { ("Name", "Mã"), (Type, "Kiểu thanh"), ("Thép", "Tiết diện") },
                Itemize: true, Rev: 1),
            ["shSegs"] = new Tpl("Thống kê đoạn thép hệ chống", new[] { C("Đoạn thép") },
                new[] { "Mark", "Mã đặt hàng", "Loại", "Type Mark", "Thanh", "Thuộc", Level, "Thép", "Mác thép", "Dài đoạn (m)", "Loại đoạn", Qty, Steel },
                new[] { "Hố", "-Mã đặt hàng" },
                new[] { Qty, Steel },
                Heads: new[] { ("Thuộc", "Dùng cho"), ("Thép", "Tiết diện"), (Qty, "Số thanh") },
                Itemize: true, Sort: new[] { "Mark" }, Rev: 2),
            ["shSegSum"] = new Tpl("Tổng hợp đoạn thép theo mã đặt hàng", new[] { C("Đoạn thép") },
                new[] { "Thép", "Mác thép", "Mã đặt hàng", "Dài đoạn (m)", "Loại đoạn", "Thuộc", Qty, Steel },
                new[] { "Hố", "-Mã đặt hàng" },
                new[] { Qty, Steel },
                Heads: new[] { ("Thép", "Tiết diện"), ("Thuộc", "Dùng cho"), (Qty, "Số thanh") },
                Rev: 2, Totals: true), // luôn có hàng tổng
            ["shSheet"] = new Tpl("Thống kê cừ Larsen", new[] { C("Cừ Larsen") },
                new[] { "Hố", "Loại", "Type Mark", "Mã đặt hàng", "Loại cừ", "Name", "Cạnh hố",
                        "Cao độ đỉnh (m)", "Cao độ chân (m)", Len, "Dài đặt hàng cả hố (m)", Steel, Qty },
                new[] { "Hố", "Loại", "Mã đặt hàng" },
                new[] { Qty, Len, Steel },
                Rev: 1),
            ["items"] = new Tpl("Thống kê thiết bị", new[] { C("Thiết bị") },
                new[] { "Type Mark", "Nhóm thư viện", "Mẫu thư viện", "Name", "Mark",
                        "Dài x rộng (m)", "Cao (m)", "Có mặt từ", "Rút trước", Qty },
                new[] { "Nhóm thư viện", "Mẫu thư viện" },
                new[] { Qty },
                Filter: new[] { ("Vào thống kê", "Có"), (Grp, "!Người") }), // bỏ nhóm Người (bảng người có riêng)
            ["lamps"] = new Tpl("Thống kê đèn sử dụng trong công trường", new[] { C("Thiết bị") },
                new[] { "Vai trò", "Mẫu đèn", "Name", "Số bóng", "Công suất (W)", "Tổng công suất (W)", "Quang thông (lm)", "Bật", Qty },
                new[] { "Vai trò", "Mẫu đèn" },
                new[] { Qty, "Số bóng", "Tổng công suất (W)" },
                Filter: new[] { ("Có đèn", "Có"), ("Bật", "!Tắt") }),
            ["lampSpec"] = new Tpl("Chi tiết, thông số kỹ thuật đèn", new[] { C("Thiết bị") },
                new[] { "Loại đèn", "Mẫu đèn", "Mẫu thư viện", "Name", "Cao lắp (m)", "Công suất (W)", "Quang thông (lm)", "Hiệu suất (lm/W)", "Góc chiếu (°)", "Số bóng" },
                new[] { "Loại đèn", "Mẫu đèn" },
                new[] { "Số bóng" },
                Filter: new[] { ("Có đèn", "Có") }),
            ["zones"] = new Tpl("Thống kê thiết bị, kho bãi trên mặt bằng",
                new[] { C("Thiết bị"), C("Cây xanh"), C("Hàng rào"), C("Đường tạm"), C("Ống cấp nước"), C("Thoát nước"), C("Cáp điện") },
                new[] { "Type Mark", "Mục thống kê", "Dài x rộng (m)", Len, Qty, "Name", "Mark" },
                new[] { "Khu thống kê", "Type Mark" },
                new[] { Qty, Len },
                Filter: new[] { ("Vào thống kê", "!Không"), (Grp, "!Người"), ("Kết cấu", "!Đường hiện hữu") },
                Heads: new[] { ("Type Mark", "STT"), ("Mục thống kê", "Tên thiết bị, kho bãi"), ("Dài x rộng (m)", "Kích thước (m)"), (Qty, Qty), ("Name", "Ghi chú") }),
            ["cams"] = new Tpl("Thống kê camera giám sát", new[] { C("Thiết bị") },
                new[] { "Kiểu camera", "Lắp đặt", "Cao lắp (m)", "Góc nhìn (°)", "Tầm nhìn (m)", "Độ phân giải (MP)", "Hồng ngoại", "Name", "Vùng quan sát (m²)", Qty },
                new[] { "Kiểu camera" },
                new[] { Qty, "Vùng quan sát (m²)" },
                Filter: new[] { (Grp, "Camera") }),
            ["rods"] = new Tpl("Thống kê kim thu sét", new[] { C("Thiết bị") },
                new[] { "Loại kim", "Cao đỉnh kim (m)", "dT (µs)", "Cấp bảo vệ", "Rp (m)", "Name", Qty },
                new[] { "Loại kim" },
                new[] { Qty },
                Filter: new[] { (Grp, "Kim thu sét") }),
            ["ads"] = new Tpl("Thống kê biển hiệu, quảng cáo", new[] { C("Thiết bị") },
                new[] { "Mẫu thư viện", "Name", "Dài x rộng (m)", "Cao (m)", Qty },
                new[] { "Mẫu thư viện" },
                new[] { Qty },
                Filter: new[] { (Grp, "Biển hiệu, quảng cáo") }),
            ["people"] = new Tpl("Thống kê người trên mặt bằng", new[] { C("Thiết bị") },
                new[] { "Vai trò", "Name", "Số người" },
                new[] { "Vai trò" },
                new[] { "Số người" },
                Filter: new[] { (Grp, "Người") }),
            ["ddStages"] = new Tpl("Khối lượng đào đất theo đợt", new[] { C("Đợt đào") },
                new[] { "Hố", "Đợt", "Name", "Đáy", "Cao độ đáy (m)", "Số luống", "Đào (m³)", "Dốc (m³)", "Lấp (m³)", "Công tác" },
                new[] { "Hố" },
                new[] { "Đào (m³)", "Dốc (m³)", "Lấp (m³)" },
                Heads: new[] { ("Name", "Nội dung"), ("Cao độ đáy (m)", "Đáy (m)"), ("Số luống", "Luống"), ("Công tác", "Công tác, thời gian") },
                Itemize: true), // mỗi đợt 1 dòng
            ["ddLanes"] = new Tpl("Khối lượng đào theo luống", new[] { C("Luống đào") },
                new[] { "Hố", "Đợt", "Name", "Thứ tự đào", "Diện tích (m²)", "Đào (m³)", "Ghi chú", "Luống vẽ tay" },
                new[] { "Hố", "Đợt" },
                new[] { "Diện tích (m²)", "Đào (m³)" },
                Heads: new[] { ("Name", "Luống"), ("Đào (m³)", "Khối lượng (m³)") },
                Itemize: true),
            ["trees"] = new Tpl("Thống kê cây xanh", new[] { C("Cây xanh") },
                new[] { "Mẫu thư viện", "Name", "Cao (m)", "Dài x rộng (m)", Qty },
                new[] { "Mẫu thư viện" },
                new[] { Qty }),
            ["fences"] = new Tpl("Thống kê hàng rào, cổng", new[] { C("Hàng rào") },
                new[] { "Kiểu tuyến", "Name", Len, "Chiều cao (m)", "Cổng", "Dài phần rào (m)", "Diện tích tấm (m²)", "Số tấm tôn", "Móng trụ" },
                new[] { "Kiểu tuyến" },
                new[] { Len, "Dài phần rào (m)", "Diện tích tấm (m²)", "Số tấm tôn" }),
            ["roads"] = new Tpl("Thống kê đường tạm, giao thông", new[] { C("Đường tạm") },
                new[] { "Kết cấu", "Name", Len, "Rộng phần xe chạy (m)", "Số làn", "Một chiều", "Vỉa hè trái, phải (m)" },
                new[] { "Kết cấu" },
                new[] { Len }),
            ["water"] = new Tpl("Thống kê đường ống cấp nước thi công", new[] { C("Ống cấp nước") },
                new[] { "Kiểu tuyến", "Name", Len },
                new[] { "Kiểu tuyến" },
                new[] { Len }),
            ["drain"] = new Tpl("Thống kê thoát nước: ống, mương", new[] { C("Thoát nước") },
                new[] { "Kiểu tuyến", "Name", Len },
                new[] { "Kiểu tuyến" },
                new[] { Len }),
            ["power"] = new Tpl("Thống kê cáp điện thi công", new[] { C("Cáp điện") },
                new[] { "Kiểu tuyến", "Name", Len },
                new[] { "Kiểu tuyến" },
                new[] { Len }),

            // ===== Thống kê cửa đi / cửa sổ: dùng chung cột và tiêu đề =====
            ["elDoors"] = new Tpl("Bảng thống kê cửa đi", new[] { C("Cửa đi") },
                DoorCols,
                new[] { "Type Mark" },
                new[] { Qty },
                Heads: DoorHeads,
                Itemize: true,
                Sort: new[] { "Mark" },
                Totals: true), // hàng tổng toàn bảng luôn có
            ["elWindows"] = new Tpl("Bảng thống kê cửa sổ", new[] { C("Cửa sổ") },
                DoorCols,
                new[] { "Type Mark" },
                new[] { Qty },
                Heads: DoorHeads,
                Itemize: true,
                Sort: new[] { "Mark" }, Totals: true),
        };

        /// <summary>Mẫu để người dùng tạo bảng mới: mã bảng và tên hiển thị.</summary>
        public static readonly (string, string)[] UserTemplates =
        {
            ("elDoors", "Bảng thống kê cửa đi"), ("elWindows", "Bảng thống kê cửa sổ")
        };

        /// <summary>
        /// Returns null for an unknown id. Otherwise it returns a new definition that is not yet
        /// registered; GetOrCreate and NewFromTemplate decide whether to add it, update with it or
        /// re-id it.
        /// </summary>
        internal static QuantityScheduleDefinition Build(string tableId)
        {
            if (!Map.TryGetValue(tableId, out var t)) return null;
            // A single category is used as is, while several (zones lists seven) are combined by
            // QtoCommonFields.BuildMultiCategory. Columns and ColumnOrder receive separate list
            // copies of Cols.
            var def = new QuantityScheduleDefinition
            {
                Id = IdOf(tableId), Name = t.Name,
                Category = t.Cats.Length == 1 ? t.Cats[0] : QtoCommonFields.BuildMultiCategory(t.Cats),
                Columns = t.Cols.ToList(), ColumnOrder = t.Cols.ToList(),
                SumByFields = t.Sum.ToList(),
            };
            // Heading example: in shKp, "Name" matches Heads and shows "Mã". In shLevels, Heads is
            // null, so "Name" falls back to "Tên" and Type to "Loại cấu kiện". A field missing
            // from a non-null Heads gets the default tuple, whose null Head also reaches the
            // fallback. Numeric-looking fields are right-aligned. Widths are 170, 230 for "Khu
            // thống kê", 80 for marks, 100 for "Mã đặt hàng", 150 for "Loại" in door and window
            // tables, and 110 otherwise.
            foreach (var c in t.Cols)
                def.ColumnFormats[c] = new ColumnFormat
                {
                    DisplayName = t.Heads?.FirstOrDefault(h => h.Field == c).Head
                                  ?? (c == Type ? "Loại cấu kiện" : c == Level ? "Tầng chống" : c == "Name" ? "Tên" : c),
                    Alignment = (c == Qty || c.EndsWith("(m)", StringComparison.Ordinal)
                                 || c.EndsWith("(kg)", StringComparison.Ordinal) || c.EndsWith("(m²)", StringComparison.Ordinal)
                                 || c.EndsWith("(m³)", StringComparison.Ordinal) || c == "Số tấm tôn" || c == "Số làn"
                                 || c.EndsWith("(W)", StringComparison.Ordinal) || c.EndsWith("(lm)", StringComparison.Ordinal)
                                 || c.EndsWith("(°)", StringComparison.Ordinal) || c.EndsWith("(MP)", StringComparison.Ordinal)
                                 || c.EndsWith("(µs)", StringComparison.Ordinal) || c == "Số người" || c == "Số luống"
                                 || c == "Thứ tự đào" || c == "Số bóng" || c.EndsWith("(lm/W)", StringComparison.Ordinal) || c.EndsWith("(mm)", StringComparison.Ordinal))
                                ? "Right" : "Left",
                    NumberFormat = c == Steel ? "N0" : c == Qty ? "N0" : c.EndsWith("(mm)", StringComparison.Ordinal) ? "N0" : "", // làm tròn thành số nguyên
                    Width = c == "Name" || c == "Mẫu thư viện" ? 170
                          : c is "Kiểu tuyến" or "Nhóm thư viện" or "Mẫu đèn" or "Công tác" or "Mục thống kê" ? 170
                          : c == "Khu thống kê" ? 230
                          : c is "Type Mark" or "Mark" ? 80
                          : c == "Mã đặt hàng" ? 100
                          : c == "Loại" && t.Cats.Any(x => x == C("Cửa đi") || x == C("Cửa sổ")) ? 150
                          : 110,
                };
            // Every template has at least one group field. For shSegs this gives "Hố" as a plain
            // level and then "Mã đặt hàng" built with the true flag after its dash is stripped.
            ScheduleViewSettings.SetGroupLevels(def, t.Group.Select(f => f.StartsWith('-') ? new ScheduleSortLevel(f[1..], true) : new ScheduleSortLevel { Field = f }));
            // Only shSegs, elDoors and elWindows set Sort, each on "Mark"; the same dash rule
            // applies as for groups.
            if (t.Sort is { Length: > 0 })   // không có cột sắp xếp thì giữ thứ tự gốc
                ScheduleViewSettings.SetSortLevels(def, t.Sort.Select(f => f.StartsWith('-') ? new ScheduleSortLevel(f[1..], true) : new ScheduleSortLevel { Field = f }));
            // GetOrCreate compares this stamp with the template's Rev to decide whether a stored
            // definition gets rebuilt.
            if (t.Rev > 0) def.TplRev = t.Rev;                   // dấu phiên bản mẫu → tự cập nhật bảng cũ
            // Null leaves GrandTotals at whatever the new definition defaults to; shSegSum,
            // elDoors and elWindows force it to true.
            if (t.Totals.HasValue) def.GrandTotals = t.Totals;
            if (t.Filter is { Length: > 0 })
            {
                // All pairs go into one ScheduleFilterSettings. For "items" this yields "Vào thống
                // kê" Equals "Có" and Grp NotEquals "Người", with the "!" removed from the stored
                // value.
                var f = new ScheduleFilterSettings();
                foreach (var (Field, Value) in t.Filter)
                    f.Rules.Add(Value.StartsWith('!')
                        ? new ScheduleFilterRule { Field = Field, Operator = ScheduleFilterOperator.NotEquals, Value = Value[1..] }
                        : new ScheduleFilterRule { Field = Field, Operator = ScheduleFilterOperator.Equals, Value = Value });
                ScheduleViewSettings.SetFilter(def, f);
            }
            return def;
        }

        /// <summary>
        /// Returns null for an unknown id; otherwise it returns the registered definition, creating
        /// or upgrading it as needed.
        /// </summary>
        public static QuantityScheduleDefinition GetOrCreate(string tableId)
        {
            if (!Map.TryGetValue(tableId, out var t)) return null;
            var svc = ScheduleService.Instance;
            var id = IdOf(tableId);
            // Stored definitions are matched by the prefixed id, so copies made by NewFromTemplate
            // are never found here.
            var existing = svc.Definitions.FirstOrDefault(d => d.Id == id);
            if (existing != null)
            {
                // Example: shSegs has Rev 2, so a stored copy stamped 1 or unstamped is rebuilt. A
                // template with Rev 0 is not rebuilt when the stored stamp is null or zero.
                if (t.Rev > (existing.TplRev ?? 0))              // mẫu mới hơn → dựng lại bảng, giữ giai đoạn cũ
                {
                    var fresh = Build(tableId);
                    if (fresh != null)
                    {
                        // A rebuild discards the stored columns, filters and formats but carries
                        // over the phase and phase filter, which Build never sets.
                        fresh.PhaseId = existing.PhaseId;
                        fresh.PhaseFilterId = existing.PhaseFilterId;
                        svc.Update(fresh);
                        // Notification failures are swallowed, so the rebuilt definition is still
                        // returned after Update.
                        try { SheetScheduleBridge.NotifyChanged(id); } catch (Exception) { }  // giấy đang mở phản ánh ngay
                        return fresh;
                    }
                }
                // Equal or higher stamps return the stored definition as it is, user edits
                // included.
                return existing;
            }
            // First use: the definition is built from Map and registered, stamped with Rev when
            // Rev is above zero.
            existing = Build(tableId);
            if (existing == null) return null;
            svc.Add(existing);
            return existing;
        }

        /// <summary>Tạo bảng mới từ mẫu; trùng tên thì đặt tên bản sao.</summary>
        public static QuantityScheduleDefinition NewFromTemplate(string tableId, IEnumerable<string> usedNames)
        {
            // Builds from the template but registers the result as a separate, user-owned
            // schedule.
            var def = Build(tableId);
            if (def == null) return null;
            // A Guid id has no Prefix, so GetOrCreate and Reset never touch this copy and
            // ItemizeDefault returns true for it.
            def.Id = Guid.NewGuid().ToString();
            // Null or empty names are dropped before the collision check.
            var used = usedNames.Where(n => !string.IsNullOrEmpty(n)).ToList();
            // Only a name clash, as judged by ProjectBrowserLogic.SameName, causes renaming
            // through CopyName against the remaining names.
            if (used.Any(n => ProjectBrowserLogic.SameName(n, def.Name)))
                def.Name = ProjectBrowserLogic.CopyName(def.Name, used);
            // Clears any stamp set by Build.
            def.TplRev = null;                                   // bảng riêng → không bị cập nhật theo mẫu
            // Stored as local time text, such as "2024-03-05 14:07" in this format.
            def.CreateAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            ScheduleService.Instance.Add(def);
            return def;
        }

        /// <summary>Có mẫu cho mã bảng này không.</summary>
        public static bool Has(string tableId) => tableId != null && Map.ContainsKey(tableId);

        /// <summary>Bảng có liệt kê từng phần tử không: bảng ngoài danh mục mặc định có,
        /// bảng trong danh mục theo mẫu.</summary>
        public static bool ItemizeDefault(string scheduleId)
        {
            // A null id becomes "" and, lacking the prefix, falls into the itemize-by-default
            // case.
            var s = scheduleId ?? "";
            if (!s.StartsWith(Prefix, StringComparison.Ordinal)) return true;
            // "galvofen-shKp" gives "shKp", which has Itemize true. "galvofen-shQty" gives false,
            // and a prefixed id missing from Map also gives false.
            return Map.TryGetValue(s[Prefix.Length..], out var t) && t.Itemize;
        }

        /// <summary>
        /// Shared by IdOf and ItemizeDefault; changing it orphans every definition already stored
        /// under the old prefix.
        /// </summary>
        const string Prefix = "galvofen-";
        /// <summary>
        /// "shKp" becomes "galvofen-shKp".
        /// </summary>
        public static string IdOf(string tableId) => Prefix + tableId;

        /// <summary>Đặt lại bảng in-code về mẫu gốc: xoá bảng đã tuỳ chỉnh rồi tạo lại từ mẫu,
        /// sau đó báo các giấy đang mở nạp lại bảng này.</summary>
        public static void Reset(string tableId)
        {
            // Unknown or null ids return without removing anything or sending a notification.
            if (!Has(tableId)) return;
            var id = IdOf(tableId);
            try
            {
                var svc = ScheduleService.Instance;
                // Because the stored definition is removed first, GetOrCreate takes its
                // build-and-add path. User changes and the previous phase settings are therefore
                // dropped, unlike a revision rebuild.
                if (svc.Definitions.Any(d => d.Id == id)) svc.Remove(id);
                GetOrCreate(tableId);   // tạo lại ngay từ Map
            }
            catch (Exception) { }
            // Runs after the try block, so open sheets are notified even when removal or
            // recreation threw.
            SheetScheduleBridge.NotifyChanged(id);
        }

        /// <summary>Lấy (khởi tạo nếu thiếu) bảng in-code rồi mở lên.</summary>
        public static bool TryOpen(string tableId)
        {
            // Unknown ids fail early, before any definition is created.
            if (tableId == null || !Has(tableId)) return false;
            try
            {
                // Opening a table that has never been opened creates and registers its definition
                // first.
                var def = GetOrCreate(tableId);
                if (def == null) return false;
                // Any exception from creating or opening the definition is logged with the table
                // id and reported as false.
                ProjectBrowserUC.OpenQuantitySchedule(def);
                return true;
            }
            catch (Exception ex) { try { App.WriteErrorLog("BeltarixScheduleCatalog.TryOpen " + tableId, ex); } catch { } return false; }
        }
    }
}
