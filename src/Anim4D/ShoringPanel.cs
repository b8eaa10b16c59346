/*
 * A static catalog of the five "HC" shoring drawing sheet types and the nine statistics tables
 * those sheets can list. The file also defines a row model for a camera picker. Every sheet shares
 * one group, one template and the same annotation on/off lists, and sheets name their tables by
 * the Id strings found in Tables. Find looks sheets up by Id, and Has wraps it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;

namespace GalvoFen.Anim4D;

// Mẫu bản vẽ hệ chống hố móng (Shoring Kingpost), bộ riêng đầu mã "HC":
//   HC-01  Mặt bằng định vị kingpost, cọc, cừ Larsen (mỗi hố 1 tờ)
//   HC-02  Mặt bằng bố trí hệ chống (mỗi tầng chống 1 tờ)
//   HC-11  Mặt cắt hệ chống (2 mặt cắt qua hố, kích thước, cao độ, đáy hố)
//   HC-21  Phối cảnh + tổng hợp vật tư hệ chống
//   HC-31  Ổn định thành hố đào (cừ Larsen / tường cọc / tường vây) + thống kê, trình tự thi công

// Danh mục các tờ Mẫu hệ chống (HC-01, HC-02, HC-11, HC-21, HC-31)
public static class ShoreSheetCatalog
{
    /// <summary>
    /// Group and SetName hold the same text; Group is copied into every sheet entry.
    /// </summary>
    public const string Group = "Hệ chống Shoring Kingpost";
    public const string SetName = "Hệ chống Shoring Kingpost";
    /// <summary>
    /// All five sheets share this template id and display name.
    /// </summary>
    const string Tpl = "site:hc";
    const string TplName = "HC - Hệ chống Shoring Kingpost";
    /// <summary>
    /// A one-entry marker list, not an empty array, assigned to both Show and TagShow of every
    /// sheet.
    /// </summary>
    static readonly string[] NoItems = new[] { "__hechong__" };
    /// <summary>
    /// Anno feeds AnnoShow and Off feeds AnnoOff on all five sheets. These array instances are
    /// shared, so changing an element changes it for every sheet.
    /// </summary>
    static readonly string[] Anno = new[] { "shoreTag", "shoreDim", "pitTag", "secMark" };
    static readonly string[] Off = new[] { "camZone", "rodZone", "walkPath", "craneR", "itemBox", "measure" };

    /// <summary>
    /// All five entries are DefaultOn with Set "shore", Routes false and an empty RouteTypes. They
    /// differ in Id, Code, ShoreView ("plan", "sec", "qty" or "wall"), their Tables ids and the
    /// layout flag: HC-02 alone sets PerLevel, while the other four set PerPit.
    /// </summary>
    public static IReadOnlyList<SiteSheetType> All { get; } = new List<SiteSheetType>
    {
        new() { Id = "hc_kp", Code = "HC-01", Group = Group, DefaultOn = true, Set = "shore", PerPit = true,
            ShoreView = "plan",
            Name = "MẶT BẰNG ĐỊNH VỊ KINGPOST, CỌC, CỪ LARSEN", Show = NoItems, TagShow = NoItems,
            Routes = false, RouteTypes = System.Array.Empty<string>(),
            TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
            Tables = new[] { "shKp", "shSheet", "lgShore" },
            Hint = "Mỗi hố 1 tờ: kingpost (mã, cắm cọc hiện hữu hay cọc biện pháp), cừ Larsen, " +
                "trục thanh chống trên mặt bằng tầng hầm thấp nhất" },
        new() { Id = "hc_tang", Code = "HC-02", Group = Group, DefaultOn = true, Set = "shore", PerLevel = true,
            ShoreView = "plan",
            Name = "MẶT BẰNG BỐ TRÍ HỆ CHỐNG", Show = NoItems, TagShow = NoItems,
            Routes = false, RouteTypes = System.Array.Empty<string>(),
            TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
            Tables = new[] { "shMembers", "lgShore" },
            Hint = "Mỗi tầng chống 1 tờ: thanh chống, dầm biên, thanh góc, thanh chéo, kích của tầng, " +
                "trên mặt bằng tầng ngay dưới tầng chống" },
        new() { Id = "hc_matcat", Code = "HC-11", Group = Group, DefaultOn = true, Set = "shore", PerPit = true,
            ShoreView = "sec",
            Name = "MẶT CẮT HỆ CHỐNG", Show = NoItems, TagShow = NoItems,
            Routes = false, RouteTypes = System.Array.Empty<string>(),
            TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
            Tables = new[] { "shLevels" },
            Hint = "Mỗi hố 1 tờ: 2 mặt cắt qua hố (1-1, 2-2), kích thước, cao độ mặt đất, tầng chống, " +
                "đáy hố ghi sẵn" },
        new() { Id = "hc_vattu", Code = "HC-21", Group = Group, DefaultOn = true, Set = "shore", PerPit = true,
            ShoreView = "qty",
            Name = "PHỐI CẢNH, TỔNG HỢP VẬT TƯ HỆ CHỐNG", Show = NoItems, TagShow = NoItems,
            Routes = false, RouteTypes = System.Array.Empty<string>(),
            TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
            Tables = new[] { "shQty", "shLevels", "shSegSum" },
            Hint = "Phối cảnh 3D nhìn xuống hố (cắt bỏ phần trên mặt đất), tổng hợp vật tư hệ chống, " +
                "cừ Larsen, tầng chống" },
        new() { Id = "hc_tuong", Code = "HC-31", Group = Group, DefaultOn = true, Set = "shore", PerPit = true,
            ShoreView = "wall",
            Name = "ỔN ĐỊNH THÀNH HỐ ĐÀO", Show = NoItems, TagShow = NoItems,
            Routes = false, RouteTypes = System.Array.Empty<string>(),
            TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
            Tables = new[] { "shSheet", "shPanels", "shWallSteps" },
            Hint = "Mỗi hố 1 tờ theo giải pháp vách hố: khai triển cừ Larsen (từng cây), " +
                "tường cọc (từng cọc, dầm mũ) hoặc tường vây (panel, thứ tự đào), mặt cắt điển hình " +
                "qua tường, phối cảnh; thống kê, trình tự thi công" }
    };

    /// <summary>
    /// Matches on Id, not Code, so "HC-01" returns null while "hc_kp" finds the first sheet. The
    /// comparison is ordinal and case-sensitive, and a null or empty id returns null without
    /// scanning.
    /// </summary>
    public static SiteSheetType Find(string id) =>
        string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(t => string.Equals(t.Id, id, System.StringComparison.Ordinal));
    /// <summary>
    /// True exactly when Find returns an entry.
    /// </summary>
    public static bool Has(string id) => Find(id) != null;

    // Các bảng thống kê dùng trên tờ hệ chống
    public static IReadOnlyList<SiteTableInfo> Tables { get; } = new List<SiteTableInfo>
    {
        new() { Id = "shQty", Name = "Tổng hợp vật tư hệ chống", Title = "TỔNG HỢP VẬT TƯ HỆ CHỐNG SHORING KINGPOST",
            Hint = "Thanh chống, dầm biên, thanh góc, thanh chéo, kingpost, cọc biện pháp, kích, cùm, mối " +
                "nối, bê tông chèn, cừ Larsen; tổng thép (tấn). Tờ của 1 hố chỉ tính hố đó." },
        new() { Id = "shLevels", Name = "Tầng chống, trình tự thi công", Title = "TẦNG CHỐNG VÀ TRÌNH TỰ THI CÔNG",
            Hint = "Từng tầng chống: cao độ tim, tiết diện thanh chống, dầm biên, đào tới cao độ nào thì " +
                "lắp, thép 1 tầng; dòng cuối đào tới đáy hố." },
        new() { Id = "shKp", Name = "Thống kê kingpost", Title = "THỐNG KÊ KINGPOST",
            Hint = "Mã kingpost như trên mặt bằng, toạ độ tâm, đỉnh, chân, dài, cọc đỡ (cọc hiện hữu lấy từ mô hình hay cọc biện pháp)." },
        new() { Id = "shMembers", Name = "Thống kê thanh chống theo tầng", Title = "THỐNG KÊ THANH CHỐNG",
            Hint = "Thanh chống, giằng, thanh góc, thanh chéo, dầm biên của tầng chống theo khung nhìn bảng đi theo (khung nhìn " +
                "không theo tầng: mọi tầng): mã, tiết diện, dài, khối lượng." },
        new() { Id = "shSegs", Name = "Thống kê đoạn thép hệ chống", Title = "THỐNG KÊ ĐOẠN THÉP HỆ CHỐNG",
            Hint = "Từng đoạn thép của thanh chống, giằng, thanh góc, thanh chéo, dầm biên (như thư viện lồng của Revit): Mark " +
                "(Mark của hố + số tầng chống + mã thanh + số đoạn, vd H1.1.TC1-2), mã đặt hàng (tiết diện + dài đoạn), " +
                "loại, Type Mark của loại, thanh, dùng cho, tầng chống, dài, đoạn điển hình hay lẻ, số thanh, khối lượng; " +
                "nhóm theo mã đặt hàng." },
        new() { Id = "shSegSum", Name = "Tổng hợp đoạn thép theo mã đặt hàng", Title = "TỔNG HỢP ĐOẠN THÉP THEO MÃ ĐẶT HÀNG",
            Hint = "Mỗi mã đặt hàng 1 dòng: tiết diện, mác thép, dài đoạn, đoạn điển hình hay lẻ, dùng cho, số thanh, " +
                "khối lượng để đặt mua, cắt thép." },
        new() { Id = "shSheet", Name = "Thống kê cừ Larsen", Title = "THỐNG KÊ CỪ LARSEN",
            Hint = "Loại cừ, số cây, cọc góc, dài cây, dài đặt hàng, tổng dài, khối lượng thép, chiều dài, diện tích tường, " +
                "ngàm nhỏ nhất (cừ dựng từng cây)." },
        new() { Id = "shPanels", Name = "Thống kê panel tường vây", Title = "THỐNG KÊ PANEL TƯỜNG VÂY",
            Hint = "Từng panel: loại (mở, nối tiếp, khoá), thứ tự đào, máy đào, dài, sâu, đỉnh, chân, bê tông; khớp nối, tường dẫn hướng." },
        new() { Id = "shWallSteps", Name = "Trình tự thi công tường chắn", Title = "TRÌNH TỰ THI CÔNG TƯỜNG CHẮN",
            Hint = "Các bước thi công và yêu cầu kỹ thuật theo giải pháp vách hố: cừ Larsen, tường cọc tròn, tường vây." },
    };
}

// Dòng chọn camera
public sealed class SiteCamPickRow
{
    /// <summary>
    /// Init-only row for the camera picker. The strings default to empty and Cam to a new
    /// SiteDecorCam, so only Thumb starts out null.
    /// </summary>
    public ImageSource Thumb { get; init; }
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Tip { get; init; } = "";
    public SiteDecorCam Cam { get; init; } = new();
}
