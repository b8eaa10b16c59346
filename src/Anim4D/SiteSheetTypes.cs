using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D;

/// <summary>Loại tờ bản vẽ công trường: số hiệu, tên, nhóm, đối tượng hiện trên tờ, bảng kèm, mẫu xuất.</summary>
public sealed class SiteSheetType
{
    public string Id { get; init; } = "";
    public string Code { get; init; } = "";          // số tờ hiển thị (TMB-…)
    public string Name { get; init; } = "";          // tiêu đề hiển thị
    public string Group { get; init; } = "";
    public string Phase { get; init; } = "";         // rỗng = tờ cố định; khác rỗng = tờ theo giai đoạn
    public string Base { get; init; } = "top";
    public string[] Show { get; init; } = Array.Empty<string>();
    public string[] Hide { get; init; } = Array.Empty<string>();
    public bool Routes { get; init; } = true;
    public bool Terrain { get; init; } = true;
    public bool Ifc { get; init; } = true;
    public string Hint { get; init; } = "";
    public string[] AnnoOff { get; init; } = Array.Empty<string>();
    public string[] AnnoOn { get; init; } = Array.Empty<string>();
    /// <summary>Bảng thống kê gắn kèm tờ (id bảng).</summary>
    public string[] Tables { get; init; } = Array.Empty<string>();
    /// <summary>Mẫu xuất tờ: id và tên; để trống thì dùng "site:" + Id và tên dựng từ mã, tiêu đề tờ.</summary>
    public string TemplateId { get; init; } = "";
    public string TemplateName { get; init; } = "";
    /// <summary>
    /// An empty TemplateId falls back to "site:" + Id, e.g. Id "gate" gives "site:gate".
    /// </summary>
    public string TplId => TemplateId.Length > 0 ? TemplateId : "site:" + Id;
    public string TplName
    {
        get
        {
            if (TemplateName.Length > 0) return TemplateName;
            // Tên mẫu mặc định: mã tờ (bỏ đuôi "-01") và tiêu đề tờ viết hoa chữ đầu.
            var c = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            // Lowercasing uses the vi-VN culture so that Vietnamese letters change case correctly.
            var nm = Name.ToLower(c);
            nm = nm.Length > 0 ? char.ToUpper(nm[0], c) + nm[1..] : nm;
            // Example: Code "TMB-01" with Name "MẶT BẰNG" gives "TMB - Mặt bằng"; "TMB-02" keeps
            // its suffix.
            var cc = Code.EndsWith("-01", StringComparison.Ordinal) ? Code[..^3] : Code;
            // With an empty code, the name stands alone without the " - " separator.
            return (cc.Length > 0 ? cc + " - " : "") + nm;
        }
    }
    /// <summary>Khóa chú thích hiện mặc định trên tờ.</summary>
    public string[] AnnoShow { get; init; } = new[] { "itemTag" };
    public bool IsPhase => Phase.Length > 0;
    public string Set { get; init; } = "";
    public bool PerGate { get; init; }
    public bool TagRoutes { get; init; }
    public bool PerPit { get; init; }
    public bool PerLevel { get; init; }
    public bool PerStage { get; init; }
    public string ShoreView { get; init; } = "";
    public string DigView { get; init; } = "";
    /// <summary>
    /// Ids whose TableName is empty are left out of the text.
    /// </summary>
    public string TablesText => string.Join(", ", Tables.Select(SiteSheetCatalog.TableName).Where(x => x.Length > 0));

    /// <summary>Quy tắc hiển thị của tờ dưới dạng từ điển.</summary>
    public object Rule() => new Dictionary<string, object>
    {
        ["show"] = Show, ["hide"] = Hide, ["routes"] = Routes, ["terrain"] = Terrain, ["ifc"] = Ifc,
        ["tags"] = TagShow ?? (Show.Length > 0 ? Show : null),
        ["annoOff"] = AnnoOff, ["annoOn"] = AnnoOn,
        ["tables"] = Tables, ["lux"] = Lux, ["routeTypes"] = RouteTypeIds, ["rev"] = 179,
        ["tpl"] = TplId, ["tplName"] = TplName, ["annoShow"] = AnnoShow,
        ["perGate"] = PerGate ? true : null,
        ["tagRoutes"] = TagRoutes ? true : null,
        ["perPit"] = PerPit ? true : null,
        ["perLevel"] = PerLevel ? true : null,
        ["shoreView"] = ShoreView.Length > 0 ? ShoreView : null,
        ["perStage"] = PerStage ? true : null,
        ["digView"] = DigView.Length > 0 ? DigView : null,
    };

    public bool DefaultOn { get; init; }
    public string[] TagShow { get; init; }      // khóa thẻ hiện trên tờ; null = theo Show
    public bool Lux { get; init; }
    public string[] RouteTypes { get; init; }   // loại tuyến dùng ở tờ; null = mọi loại trừ tuyến tiện ích
    /// <summary>Giá trị đánh dấu chọn mọi loại tuyến (so theo tham chiếu).</summary>
    public static readonly string[] AllRoutes = new[] { "*" };
    /// <summary>
    /// Only the AllRoutes instance itself means every type; a separate { "*" } array counts as a
    /// normal list.
    /// </summary>
    public string[] RouteTypeIds => ReferenceEquals(RouteTypes, AllRoutes) ? null
        : RouteTypes ?? SiteRouteTypes.All.Where(t => !t.IsUtil).Select(t => t.Id).ToArray();
}

/// <summary>Khai báo một bảng thống kê có thể gắn lên bản vẽ.</summary>
public sealed class SiteTableInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    public string Hint { get; init; } = "";
    public bool IsLegend { get; init; }             // bảng chú thích ký hiệu
    public bool IsUser { get; init; }               // bảng do người dùng định nghĩa
    public bool IsEdited { get; init; }             // đã sửa trong dự án
    /// <summary>
    /// The asterisk marks a table edited in the project.
    /// </summary>
    public string DisplayName => Name + (IsEdited ? " *" : "");
    public override string ToString() => DisplayName;
    /// <summary>
    /// Every catalog is scanned on each read, and UsedBy is read twice per ToolTip.
    /// </summary>
    public string UsedBy => string.Join(", ", SiteSheetCatalog.All.Concat(ShoreSheetCatalog.All).Concat(DigSheetCatalog.All)
        .Where(t => t.Tables.Contains(Id)).Select(t => t.Code));
    public string ToolTip => Title + "\n" + Hint
        + (UsedBy.Length > 0 ? "\nCó sẵn trên bản vẽ công trường: " + UsedBy + "." : "")
        + (IsEdited ? "\nĐã sửa trong dự án này (chuột phải > Khôi phục mặc định để bỏ phần sửa)." : "")
        + (!IsLegend && GalvoFen.Schedules.BeltarixScheduleCatalog.Has(Id)
            ? "\nNhấp đúp để mở bảng thống kê (lọc, nhóm, tổng, xuất CSV, PDF, gán định mức). Chuột phải > Mở hộp soạn để sửa bảng trên tờ (xem trước, nhóm, cột)."
            : "\nNhấp đúp để mở hộp soạn (xem trước, sửa" + (IsLegend ? " dòng, ký hiệu" : " nhóm, cột") + ").")
        + " Kéo thả vào tờ bản vẽ đang mở để đặt (thả lên cột bảng thì nối cuối cột), hoặc chuột phải > Đặt vào bản vẽ đang mở."
        + (IsLegend ? " Đặt được trên nhiều tờ; nội dung tự động theo tuyến, thiết bị đang hiện trên khung nhìn của tờ."
            : " Số liệu tự cập nhật theo mặt bằng, ngày tiến độ của tờ.");
}
