using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using GalvoFen.Anim4D;

namespace GalvoFen.Plan;

/// <summary>
/// Một view trên thanh view của bản vẽ: mặt bằng, mặt bằng trần, mặt cắt,
/// mặt đứng, chi tiết (callout), view phụ thuộc hoặc tờ bản vẽ.
/// </summary>
public sealed class PlanViewDef : INotifyPropertyChanged
{
    public string Key { get; init; } = "top";
    public string Name { get; init; } = "";

    /// <summary>View cha: "top" | "lv:&lt;key&gt;" | "dv:&lt;key&gt;" | "sec:&lt;key&gt;".</summary>
    public string Parent { get; init; } = "";

    /// <summary>Loại view: "ar" (kiến trúc) hoặc "rc" (trần).</summary>
    public string ViewType { get; init; } = "";

    /// <summary>Các view phụ thuộc của view này (nếu có).</summary>
    public ObservableCollection<PlanViewDef> Kids { get; } = [];

    /// <summary>
    /// Số tờ chứa bản vẽ (ví dụ A101). View chỉ được đặt trên MỘT tờ:
    /// cần trên nhiều tờ thì tạo view phụ thuộc.
    /// </summary>
    string _sheetRef = "";
    public string SheetRef
    {
        get => _sheetRef;
        set
        {
            // A null sheet is stored as "", so SheetRefText and ToolTip only need a length check.
            value ??= "";
            // An unchanged value raises no notices; otherwise the three dependent properties are
            // raised together, since SheetRefText and ToolTip both read _sheetRef.
            if (_sheetRef == value)
                return;
            _sheetRef = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SheetRef)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SheetRefText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolTip)));
        }
    }

    /// <summary>Nhãn hiển thị của số tờ trên thanh view (rỗng khi chưa đặt).</summary>
    public string SheetRefText => _sheetRef.Length > 0 ? $"📄 {_sheetRef}" : "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Cao độ của tầng (nếu có).</summary>
    public double? Elevation { get; init; }

    /// <summary>Tầng mặt đất: nhãn hiển thị kèm "- mặt đất".</summary>
    public bool IsGround { get; init; }

    public bool IsTop => Key == "top";
    /// <summary>
    /// Ordinal prefix checks; SheetId relies on "sheet:" being exactly six characters.
    /// </summary>
    public bool IsSheet => Key.StartsWith("sheet:", StringComparison.Ordinal);
    /// <summary>Mặt cắt (lệnh Section).</summary>
    public bool IsSection => Key.StartsWith("sec:", StringComparison.Ordinal);

    /// <summary>Mặt cắt gốc là "Mặt đứng" (Elevation).</summary>
    public bool Elev { get; init; }

    /// <summary>Mặt đứng gốc (Elevation).</summary>
    public bool IsElevation => IsSection && Elev;

    /// <summary>
    /// Mặt đứng gốc, hoặc view thuộc nhóm mặt cắt mà gốc là mặt đứng
    /// (kể cả callout của một mặt đứng).
    /// </summary>
    public bool IsElevationLike => IsElevation
                                   || (IsSectionLike && PlanViewService.IsElevKey(IsCallout
                                       ? PlanViewService.RootOf(Parent) : RootKey));

    /// <summary>
    /// Mặt bằng detail kiểu Callout: vùng phóng to của mặt bằng, mặt cắt hoặc
    /// mặt đứng gốc (lệnh Callout).
    /// </summary>
    public bool IsCallout => Key.StartsWith("co:", StringComparison.Ordinal);
    /// <summary>
    /// Read only through Display and ToolTip; ToolTip substitutes 50 when it is 0 or negative,
    /// Display omits it.
    /// </summary>
    public int Scale { get; init; }           // 1:Scale, mặc định 50
    /// <summary>
    /// Uses the root of the parent chain, so a callout drawn on a child view of a section still
    /// counts as on a section.
    /// </summary>
    public bool ParentIsSection => IsCallout && PlanViewService.RootOf(Parent).StartsWith("sec:", StringComparison.Ordinal);

    /// <summary>View con (phụ thuộc hoặc bản sao độc lập) của một view khác.</summary>
    public bool IsChild => Key.StartsWith("dv:", StringComparison.Ordinal);
    /// <summary>
    /// View độc lập: bản sao nhân bản, tự lưu riêng View Range, ghi chú,
    /// ẩn hiện và vùng cắt. View phụ thuộc (Independent=false) dùng chung
    /// View Range, thấy ghi chú chung của view gốc.
    /// </summary>
    public bool Independent { get; init; }
    /// <summary>
    /// Any ViewType other than "ar" or "rc", including "", makes neither of these true, and TypeTag
    /// then falls through to "SITE" or "STR".
    /// </summary>
    public bool IsArchPlan => ViewType == "ar";
    public bool IsCeilPlan => ViewType == "rc";
    /// <summary>
    /// Nhãn loại view trên thanh tab (ARC, CEIL, STR, SITE, SEC, ELEV, DET).
    /// "" = không đánh dấu (tờ bản vẽ, view phụ thuộc).
    /// </summary>
    public string TypeTag => IsSheet || IsDependent ? ""
        : IsCallout ? "DET"
        : IsElevationLike ? "ELEV"
        : IsSectionLike ? "SEC"
        : IsArchPlan ? "ARC"
        : IsCeilPlan ? "CEIL"
        : IsTopLike ? "SITE"
        : "STR";

    /// <summary>
    /// Tên loại view ứng với TypeTag. "" = không hiện nhãn.
    /// </summary>
    public string TypeTagText => TypeTag switch
    {
        "ARC" => "Mặt bằng kiến trúc",
        "CEIL" => "Mặt bằng trần",
        "STR" => "Mặt bằng kết cấu",
        "SITE" => "Mặt bằng tổng",
        "SEC" => "Mặt cắt",
        "ELEV" => "Mặt đứng",
        "DET" => "Chi tiết",
        _ => ""
    };

    /// <summary>View phụ thuộc (dùng chung View Range với view gốc).</summary>
    public bool IsDependent => IsChild && !Independent;

    /// <summary>Gốc của chuỗi cha (key).</summary>
    public string RootKey => IsChild ? PlanViewService.RootOf(Key) : Key;

    /// <summary>
    /// Mặt cắt, callout trên mặt cắt, hoặc view con có gốc là mặt cắt.
    /// </summary>
    public bool IsSectionLike => IsSection || ParentIsSection
        || (IsChild && RootKey.StartsWith("sec:", StringComparison.Ordinal));

    /// <summary>View tổng hoặc view con có gốc là view tổng (site).</summary>
    public bool IsTopLike => IsTop || (IsChild && RootKey == "top");

    /// <summary>Định danh tờ bản vẽ (phần key sau "sheet:").</summary>
    public string SheetId => IsSheet ? Key[6..] : "";
    /// <summary>Số tờ bản vẽ (ví dụ A101).</summary>
    public string Number { get; init; } = "";
    /// <summary>Loại tờ mặt bằng tổng (rỗng: không phải tờ site).</summary>
    public string SiteType { get; init; } = "";
    /// <summary>
    /// Falls back to the raw SiteType code when the catalog has no entry for it; "" when this is
    /// not a site sheet.
    /// </summary>
    public string SiteTypeName => SiteType.Length > 0
        ? SiteSheetCatalog.Find(SiteType)?.Name ?? SiteType : "";

    /// <summary>Nhãn hiển thị.</summary>
    public string Display
    {
        get
        {
            // Checked in this order because the key prefixes are exclusive; sheets with a blank
            // Number show only Name.
            if (IsSheet)
                return string.IsNullOrWhiteSpace(Number) ? Name : $"{Number} - {Name}";
            if (IsChild)
                return Name;
            if (IsSection)
                return Name;  // đã là số nhãn (1-1; B-B)
            // Callout labels show the scale only when it is positive; a Scale of 0 (the init
            // default) prints the bare name, e.g. Name "C1", Scale 20 gives "C1   (1:20)".
            if (IsCallout)
                return Scale > 0 ? $"{Name}   (1:{Scale})" : Name;
            if (IsTop)
                return Name;
            // Level plans append the formatted elevation when present, e.g. Name "Tầng 2" with an
            // elevation gives "Tầng 2   (…)", and ground levels add "   - mặt đất" after that.
            string text = Name + (Elevation is { } e
                ? "   (" + AnimLevelService.FormatElevation(e) + ")" : "");
            return IsGround ? $"{text}   - mặt đất" : text;
        }
    }

    /// <summary>Mô tả chức năng hiển thị khi rê chuột lên tab (ToolTip).</summary>
    public string ToolTip
    {
        get
        {
            string text;
            // Order matters: Independent plain arch or ceiling copies are caught before the
            // generic child branch, so they get the plan-type text instead of the "bản sao độc
            // lập" text.
            if (IsSheet)
                text = $"Tờ bản vẽ: khổ giấy, khung tên, các khung nhìn mặt bằng. Nhấp đúp để mở, xuất PDF.";
            else if (IsArchPlan && Independent)
                text = $"{Name}: mặt bằng kiến trúc của {PlanViewService.ViewName(Parent)}. " +
                       "Cắt ngang cao hơn sàn 1200 mm, không vẽ nét khuất dầm, sàn tầng trên. " +
                       "View Range, ghi chú, ẩn hiện riêng. Nhấp đúp để mở.";
            else if (IsCeilPlan && Independent)
                text = $"{Name}: mặt bằng trần của {PlanViewService.ViewName(Parent)}. " +
                       "Cắt ngang cao 2300 mm, thấy dầm, sàn, trần phía trên bằng nét liền " +
                       "(như Reflected Ceiling Plan), không thấy phía dưới. Nhấp đúp để mở.";
            else if (!IsChild)
                text = IsElevation
                    ? $"{Name}: mặt đứng nhìn vào công trình theo Bắc dự án. Nhấp đúp để mở, " +
                      "kéo thả vào tờ để đặt. Chuột phải: Đổi tên (F2), Nhân bản, Xóa, " +
                      "Tạo lại 4 mặt đứng."
                    : IsSection
                        ? $"Mặt cắt {Name}: cắt đứng theo đường cắt vẽ trên mặt bằng (lệnh Section). " +
                          "Nhấp đúp để mở. Sửa đường cắt, hướng nhìn, sâu nhìn trên mặt bằng."
                        : IsCallout
                            ? $"Chi tiết {Name}: vùng phóng to của {ParentName} (lệnh Callout), " +
                              $"tỉ lệ 1:{(Scale > 0 ? Scale : 50)}. Nhấp đúp để mở. " +
                              $"Sửa khung, tên, tỉ lệ trên {(ParentIsSection ? "mặt cắt gốc" : "mặt bằng gốc")}."
                            : IsTop
                                ? "Mặt bằng tổng: nhìn từ trên xuống, không cắt công trình (bố trí công trường, địa hình, hàng rào). Nhấp đúp để mở."
                                : $"Mặt bằng kết cấu {Name}: cắt ngang cao hơn sàn tầng 1200 mm, dầm, sàn tầng trên vẽ nét khuất (nét đứt). Nhấp đúp để mở.";
            else
                text = Independent
                    ? $"{Name}: bản sao độc lập của {PlanViewService.ViewName(Parent)}. " +
                      "View Range (Cut, Depth), ghi chú, ẩn hiện, vùng cắt riêng. Nhấp đúp để mở."
                    : $"{Name}: view phụ thuộc của {PlanViewService.ViewName(Parent)}. " +
                      "Chung View Range, thấy ghi chú chung của view gốc; ghi chú, ẩn hiện, vùng cắt riêng. Nhấp đúp để mở.";
            // Sheets never get the placement line; other views get it only once a sheet number is
            // set, reminding that a view goes on one sheet only.
            return text + (IsSheet || _sheetRef.Length == 0
                ? "" : $"\nĐặt ở tờ {_sheetRef} (mỗi view chỉ đặt lên 1 tờ: cần ở tờ khác thì chuột phải, Tạo view phụ thuộc).");
        }
    }

    /// <summary>
    /// Tiêu đề tab của view: biểu tượng loại view rồi đến tên.
    /// </summary>
    public string TabTitle =>
        IsSheet ? "📄 " + Display
        : !IsChild ? (IsSection ? (Elev ? "⌂ " : "✂ ") + Display : (IsCallout ? "🔎" : "🗺") + " " + Name)
        : (IsElevationLike ? "⌂" : IsSectionLike ? "✂" : IsArchPlan ? "🏛" : IsCeilPlan ? "💡" : "🗺") + " " + Name;

    /// <summary>Tên hiển thị của view cha (tooltip).</summary>
    public string ParentName => Parent switch
    {
        "top" => PlanViewService.CustomName("top") ?? "mặt bằng tổng",
        var p when p.StartsWith("lv:", StringComparison.Ordinal)
            => PlanViewService.CustomName(p) ?? $"mặt bằng {p[3..]}",
        var p when p.StartsWith("dv:", StringComparison.Ordinal) =>
            PlanViewService.ViewName(p),
        var p when p.StartsWith("sec:", StringComparison.Ordinal)
            => PlanViewService.IsElevKey(p)
                ? PlanViewService.SecOrElev(p)?.Name ?? "mặt đứng"
                : "mặt cắt " + PlanViewService.SecOrElev(p)?.Name,
        _ => "mặt bằng"
    };

    /// <summary>
    /// Lets the view bar show Display wherever the item is rendered as text.
    /// </summary>
    public override string ToString() => Display;
}
