/*
 * Holds a fixed, code-built catalog of site route kinds as SiteRouteType records: sheet, mesh and
 * ribbon fences, temporary railings, buried water and drain pipes, an open channel, and overhead
 * power lines. It also holds two colour palettes, and SiteRouteBand, one horizontal paint band of
 * a wall. Get resolves a stored Id to a catalog entry, and PaintName turns a hex code into a
 * palette name for labels and schedules. For bands, Normalize cleans one band's fields using
 * NormHex, and FitHeights then trims a stacked list so its heights add up to the panel height. All
 * lists are static and built once when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
namespace GalvoFen.Anim4D;

/// Catalog tuyến hàng rào / ống / cáp trên công trường. Mỗi loại: tên, gợi ý, tham số mặc
/// định (H, S, Dn...) cùng giới hạn, kiểu tấm, trụ, xà ngang, màu và nét vẽ trên mặt bằng.
public static class SiteRouteTypes
{
    /// <summary>
    /// Linear scan by exact, case-sensitive Id. An unknown or null id quietly returns All[0] (the
    /// "ton" fence) rather than null, so a saved route with a removed or misspelled type still
    /// renders as the first entry.
    /// </summary>
    public static SiteRouteType Get(string id) =>
        All.FirstOrDefault(t => t.Id == id) ?? All[0];

    /// Tên tiếng Việt của một màu sơn — hiển thị tham số & bảng kê. Không tra được thì trả
    /// chính mã màu (vd "#a5b4fc"), không bao giờ để trống.
    public static string PaintName(string hex) =>
        PaintColors.FirstOrDefault(x => string.Equals(x.Hex, hex, StringComparison.OrdinalIgnoreCase))?.Name
        ?? (hex ?? "");

    /// <summary>
    /// Cached read-only vi-VN culture, shared so callers format numbers the same way; in this
    /// culture the decimal separator is a comma.
    /// </summary>
    public static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Order matters: entry 0 is Get's fallback, and duplicate Ids would hide later entries because
    /// Get takes the first match. Entries with Util set reuse H as burial depth, channel depth or
    /// hanging height, as their HLabel says. They use S as the spacing of valve boxes, manholes,
    /// inlets or poles, and Dn as the pipe or channel width. Fence entries pick a Panel kind
    /// ("sheet", "vsheet", "mesh", "none") instead. For "tondung", the default bands 1.0 + 0.25 +
    /// 1.75 equal its default H of 3 m.
    /// </summary>
    public static IReadOnlyList<SiteRouteType> All { get; } = new[]
    {
        new SiteRouteType
        {
            // This first entry is what Get returns for any id it cannot find, so it should stay a
            // complete, valid fence definition.
            Id = "ton", Name = "Hàng rào tôn",
            Hint = "Tôn sóng bắt vào 2 xà gồ, trụ thép hộp 80 x 80 trên móng bê tông",
            H = 2.4, HMin = 1.2, HMax = 4, S = 2.5, SMin = 1, SMax = 4,
            Panel = "sheet", PanelName = "Tôn sóng", PanelBottom = 0.05,
            PanelThick = 0.015, PanelColor = "#3a7bd5", HasColor = true,
            PostShape = "box", PostName = "Trụ thép hộp 80 x 80",
            PostW = 0.08, GatePostW = 0.15, PostColor = "#5f6b73",
            Rails = new[]
            {
                new SiteRouteRail("Xà gồ dưới (thép hộp 40 x 80)", 0.3, 0.08, 0.04, "solid", "#6b7680"),
                new SiteRouteRail("Xà gồ trên (thép hộp 40 x 80)", -0.3, 0.08, 0.04, "solid", "#6b7680"),
            },
            GateLeaf = true, GateColor = "#4a5560", FootW = 0.4, FootD = 0.4, FootH = 0.5,
            PlanColor = "#263238", PlanWidth = 0.6,
        },
        new SiteRouteType
        {
            Id = "tondung", Name = "Hàng rào tôn đứng có khung đỡ",
            Hint = "Tôn dựng đứng rộng 0,3 m bắt vào thanh sườn ngang (1 m cao 1 thanh), khung đỡ có chống xiên phía trong, sơn mặt ngoài theo dải màu",
            H = 3, HMin = 1.5, HMax = 6, S = 1, SMin = 0.5, SMax = 3,
            Panel = "vsheet", PanelName = "Tôn đứng", PanelBottom = 0,
            PanelThick = 0.012, PanelColor = "#c9cfd4",
            PostShape = "frame", PostName = "Khung đỡ (cột, chống xiên)",
            PostWord = "khung", SpacingLabel = "Khung đỡ cách (m)",
            PostW = 0.05, GatePostW = 0.1, PostColor = "#6b7680", PostCap = 0,
            SheetW = 0.3, RailEvery = 1, RailMin = 3,
            RailTemplate = new SiteRouteRail("Thanh sườn ngang", 0, 0.05, 0.05,
                "solid", "#7d868c"),
            BraceAt = 0.7, BraceD = 0.45,
            DefBands = new[]
            {
                new SiteRouteBand { Name = "Xanh dương nhạt",  H = 1.0,  Color = "#5aa9e6" },
                new SiteRouteBand { Name = "Xanh dương đậm",  H = 0.25, Color = "#1f4e9c" },
                new SiteRouteBand { Name = "Trắng",            H = 1.75, Color = "#f2f4f5" },
            },
            GateLeaf = true, GateColor = "#4a5560",
            PlanColor = "#1f4e9c", PlanWidth = 0.6,
        },
        new SiteRouteType
        {
            Id = "b40", Name = "Hàng rào lưới B40",
            Hint = "Lưới B40 căng trên trụ ống D60, ống ngang trên D42",
            H = 2, HMin = 1, HMax = 3, S = 2.5, SMin = 1, SMax = 3.5,
            Panel = "mesh", PanelName = "Lưới B40", PanelBottom = 0.1,
            PanelThick = 0.006, PanelColor = "#b0b8be",
            PostShape = "round", PostName = "Trụ ống thép D60",
            PostW = 0.06, GatePostW = 0.10, PostColor = "#7a8288",
            Rails = new[]
            {
                new SiteRouteRail("Ống ngang trên D42", 0, 0.042, 0.042, "solid", "#7a8288"),
            },
            GateLeaf = true, FootW = 0.3, FootD = 0.3, FootH = 0.4,
            PlanColor = "#455a64", PlanWidth = 0.35, PlanDash = new double[] { 3, 1 },
        },
        new SiteRouteType
        {
            Id = "canhbao", Name = "Rào chắn dây cảnh báo",
            Hint = "Cọc sơn đỏ trắng, 2 dây cảnh báo (quanh hố đào, vùng nguy hiểm)",
            H = 1, HMin = 0.6, HMax = 1.5, S = 3, SMin = 1, SMax = 6,
            Panel = "none",
            PostShape = "round", PostName = "Cọc rào chắn",
            PostW = 0.05, GatePostW = 0.05, PostColor = "#d32f2f", PostCap = 0.03,
            Rails = new[]
            {
                new SiteRouteRail("Dây cảnh báo trên", -0.05, 0.07, 0.004, "ribbon", null),
                new SiteRouteRail("Dây cảnh báo dưới", 0.5, 0.07, 0.004, "ribbon", null),
            },
            GateLeaf = false, PlanColor = "#d32f2f", PlanWidth = 0.35,
            PlanDash = new double[] { 2, 1, .5, 1 },
        },
        new SiteRouteType
        {
            Id = "lancan", Name = "Lan can an toàn tạm",
            Hint = "Lan can ống D48 (tay vịn, thanh giữa), ván chặn chân 150 mm, căng được lưới chắn; mép sàn, mép hố",
            H = 1.1, HMin = 0.9, HMax = 1.5, S = 2, SMin = 1, SMax = 3,
            Panel = "none",
            PostShape = "round", PostName = "Trụ ống D48",
            PostW = 0.048, GatePostW = 0.048, PostColor = "#f2b705", PostCap = 0.02,
            Rails = new[]
            {
                new SiteRouteRail("Tay vịn ống D48", 0, 0.048, 0.048, "solid", "#f2b705"),
                new SiteRouteRail("Thanh giữa ống D48", 0.55, 0.048, 0.048, "solid", "#f2b705"),
            },
            KickH = 0.15, NetOk = true,
            GateLeaf = false, PlanColor = "#b8860b", PlanWidth = 0.35,
        },
        new SiteRouteType
        {
            Id = "capnuoc", Name = "Ống cấp nước", Util = "water",
            PipeName = "Ống HDPE", PipeColor = "#1e88e5", CoverColor = "#1565c0",
            Hint = "Ống HDPE cấp nước thi công chôn dưới đất, hộp van ở 2 đầu, mọi góc và theo khoảng cách",
            H = 0.5, HMin = 0.3, HMax = 3, HLabel = "Sâu chôn (m)", S = 50, SMin = 5, SMax = 300, Dn = 0.063, DnMin = 0.016, DnMax = 0.4,
            PostShape = "box", PostName = "Hộp van", PostWord = "hộp van",
            SpacingLabel = "Hộp van cách (m)", PostCap = 0,
            GateLeaf = false, PlanColor = "#1e88e5", PlanWidth = 0.4,
        },
        new SiteRouteType
        {
            Id = "thoatnuoc", Name = "Ống thoát nước", Util = "drain",
            PipeName = "Ống thoát nước", PipeColor = "#8d8f91",
            Hint = "Ống thoát nước mưa, nước thải (uPVC, bê tông cốt thép) chôn dưới đất, hố ga ở 2 đầu, mọi góc và theo khoảng cách",
            H = 0.7, HMin = 0.3, HMax = 5, HLabel = "Sâu chôn (m)", S = 20, SMin = 3, SMax = 60, Dn = 0.3, DnMin = 0.1, DnMax = 2,
            PostShape = "box", PostName = "Hố ga", PostWord = "hố ga",
            SpacingLabel = "Hố ga cách (m)", PostCap = 0,
            GateLeaf = false, PlanColor = "#6d4c41", PlanWidth = 0.5, PlanDash = new double[] { 4, 1.5 },
        },
        new SiteRouteType
        {
            Id = "muong", Name = "Mương thoát nước", Util = "channel",
            PipeName = "Mương thoát nước", PipeColor = "#9e9e9e",
            Hint = "Mương xây, bê tông hở thoát nước mặt, hố thu có song chắn rác ở 2 đầu, mọi góc và theo khoảng cách",
            H = 0.5, HMin = 0.3, HMax = 2, HLabel = "Sâu lòng (m)", S = 15, SMin = 3, SMax = 60, Dn = 0.4, DnMin = 0.15, DnMax = 2,
            PostShape = "box", PostName = "Hố thu", PostWord = "hố thu",
            SpacingLabel = "Hố thu cách (m)", PostCap = 0,
            GateLeaf = false, PlanColor = "#00897b", PlanWidth = 0.6,
        },
        new SiteRouteType
        {
            Id = "dienchinh", Name = "Tuyến điện chính", Util = "power",
            CableDef = "CVV 4x25 mm²", PipeColor = "#1c1f22", CableR = 0.014,
            Hint = "Cáp điện thi công treo trên cột thép ống chạy vòng công trường, tủ điện gắn lên cột theo khoảng cách hoặc số tủ",
            H = 4, HMin = 2.5, HMax = 12, HLabel = "Treo cao (m)", S = 6, SMin = 2, SMax = 50,
            PostShape = "pole", PostName = "Cột thép ống D76 đỡ dây",
            PostWord = "cột", SpacingLabel = "Cột cách (m)", PostW = 0.076, PostColor = "#8d969c", PostCap = 0,
            BoxModeDef = "space", BoxNDef = 4, BoxSDef = 30,
            GateLeaf = false, PlanColor = "#d84315", PlanWidth = 0.5,
        },
        new SiteRouteType
        {
            Id = "diennhanh", Name = "Tuyến điện nhánh", Util = "power",
            CableDef = "CVV 4x10 mm²", PipeColor = "#1c1f22", CableR = 0.010,
            Hint = "Cáp nhánh từ tuyến điện chính vào bãi gia công, kho, lán trại; bấm điểm đầu sát 1 cột tuyến chính thì dùng chung cột đó; tủ điện ở cuối tuyến",
            H = 4, HMin = 2.5, HMax = 12, HLabel = "Treo cao (m)", S = 6, SMin = 2, SMax = 50,
            PostShape = "pole", PostName = "Cột thép ống D60 đỡ dây",
            PostWord = "cột", SpacingLabel = "Cột cách (m)", PostW = 0.06, PostColor = "#8d969c", PostCap = 0,
            BoxModeDef = "count", BoxNDef = 1, BoxSDef = 30,
            GateLeaf = false, PlanColor = "#ef6c00", PlanWidth = 0.35, PlanDash = new double[] { 3, 1.5 },
        },
    };

    /// Dải màu cho hàng rào / trụ.
    public static IReadOnlyList<SiteRouteColor> Colors { get; } = new[]
    {
        new SiteRouteColor("Xanh dương", "#3a7bd5"),
        new SiteRouteColor("Xanh lá", "#3f8f4f"),
        new SiteRouteColor("Trắng", "#e9edf0"),
        new SiteRouteColor("Cam", "#e07020"),
        new SiteRouteColor("Đỏ", "#c0392b"),
        new SiteRouteColor("Xám bạc", "#a5adb4"),
    };

    /// Màu sơn cho từng MẢNG tường — bảng màu sơn hàng rào.
    public static IReadOnlyList<SiteRouteColor> PaintColors { get; } = new[]
    {
        new SiteRouteColor("Xanh dương nhạt", "#5aa9e6"),
        new SiteRouteColor("Xanh dương", "#3a7bd5"),
        new SiteRouteColor("Xanh dương đậm", "#1f4e9c"),
        new SiteRouteColor("Xanh lá", "#3f8f4f"),
        new SiteRouteColor("Xanh lá đậm", "#1e6b3a"),
        new SiteRouteColor("Trắng", "#f2f4f5"),
        new SiteRouteColor("Vàng", "#f2c200"),
        new SiteRouteColor("Cam", "#e07020"),
        new SiteRouteColor("Đỏ", "#c0392b"),
        new SiteRouteColor("Xám", "#8a939b"),
        new SiteRouteColor("Đen", "#263238"),
    };
}

/// Một MẢNG sơn của tường: chiều cao (m) + tên + mã màu riêng. Xếp từ đáy lên.
/// Nếu Name rỗng/null, tên tự suy từ màu qua SiteRouteTypes.PaintName.
public sealed class SiteRouteBand
{
    /// <summary>
    /// Band-count limit exposed to callers; neither Normalize nor FitHeights looks at it, and both
    /// accept lists of any length.
    /// </summary>
    public const int Max = 5;
    /// Tên do người dùng đặt cho mảng (vd "Xanh dương 1m"). null = tự suy từ màu khi hiển thị.
    public string Name { get; set; }
    /// Chiều cao mảng theo mét.
    public double H { get; set; } = 1.0;
    /// Mã màu mảng.
    public string Color { get; set; } = "#f2f4f5";
    /// Dữ liệu JSON không nhận ra — giữ nguyên khi lưu lại.
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> Extra { get; set; }
    /// Nhãn hiển thị: Name khi có, không thì tên màu.
    [System.Text.Json.Serialization.JsonIgnore]
    public string Label
    {
        // Computed on every read and never serialized, so a band saved without a Name keeps
        // following its colour's palette name.
        get
        {
            // A whitespace-only Name counts as absent, the same rule Normalize uses when it
            // collapses such names to null.
            if (!string.IsNullOrWhiteSpace(Name)) return Name;
            // If Color is not in PaintColors, the hex text itself is shown; if Color is null, the
            // label is an empty string.
            return SiteRouteTypes.PaintName(Color);
        }
    }
    /// <summary>
    /// Brings a band loaded from JSON or user input into a usable state. It does not relate H to
    /// any panel height; FitHeights does that for the whole list afterwards.
    /// </summary>
    public void Normalize()
    {
        // Blank names become null so Label falls back to the colour name instead of showing
        // spaces.
        Name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim();
        // An unreadable colour is replaced by the default "#f2f4f5", the same value as the
        // property initializer, so a band never keeps a malformed colour.
        Color = NormHex(Color) ?? "#f2f4f5";
        // NaN, infinities and negative heights all become 0; positive values are kept as given,
        // even if larger than the wall.
        if (!double.IsFinite(H) || H < 0) H = 0;
    }

    /// Chuẩn hoá HEX #RGB/#RRGGBB -> #rrggbb. Sai định dạng trả null.
    public static string NormHex(string s)
    {
        // Null becomes an empty string, and every leading '#' is removed, so "##ABC" is handled
        // like "ABC".
        s = (s ?? "").Trim().TrimStart('#');
        // Short form is expanded by doubling each digit: "AbC" becomes "AAbbCC".
        if (s.Length == 3) s = string.Concat(s.Select(c => new string(c, 2)));
        // Only exactly six hex digits pass, so 8-digit forms with alpha, or any other length,
        // return null. Uri.IsHexDigit accepts 0-9, a-f and A-F.
        if (s.Length != 6 || !s.All(Uri.IsHexDigit)) return null;
        // Lower-casing gives a single spelling per colour, so stored values compare equal as plain
        // strings.
        return "#" + s.ToLowerInvariant();
    }

    /// Chia chiều cao tấm panelH cho các mảng: mỗi mảng (trừ mảng cuối) bị cắt về phần còn
    /// lại, mảng cuối nhận trọn phần dư để tổng đúng bằng chiều cao tường.
    public static void FitHeights(IList<SiteRouteBand> list, double panelH)
    {
        // An empty list has no band to receive the remainder, so nothing is changed.
        if (list.Count == 0) return;
        // A negative panel height is treated as 0, which makes every band height come out 0.
        double rest = Math.Max(0, panelH);
        // Stops before the last band, which is set separately from whatever height is left.
        for (int i = 0; i < list.Count - 1; i++)
        {
            // Non-finite or negative band heights count as 0 and take none of the wall.
            var c = double.IsFinite(list[i].H) ? Math.Max(0, list[i].H) : 0;
            // Each band is cut to what is left and rounded to millimetres. Example: panel 2.4 with
            // bands 1, 0.25, 1.75 gives 1 and 0.25, leaving 1.15 for the last band. With panel 3
            // and bands 1, 2.5, 0.5, the second band is cut to 2 and the last gets 0.
            c = Math.Round(Math.Min(c, rest), 3);
            // Writes back into the caller's band objects; the list is changed in place, not
            // copied.
            list[i].H = c;
            // Rounding can push c a fraction above rest, so the result is clamped to keep the
            // remainder from going negative.
            rest = Math.Max(0, rest - c);
        }
        // The last band's own H is ignored: it grows or shrinks to the remaining height, so the
        // bands add up to panelH within rounding.
        list[list.Count - 1].H = Math.Round(rest, 3);
    }
}
