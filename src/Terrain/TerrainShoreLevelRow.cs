using System.Globalization;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Một hàng bảng tầng thanh chống của hố đất (trái mô hình): cao độ, loại thanh chống/sườn/giá đỡ, góc,
/// công tác lắp/tháo đã gắn và thời gian thuê.</summary>
public sealed class TerrainShoreLevelRow : TerrainRowBase
{
    private string _z;
    private string _strutType, _walerType, _brkType;
    private IReadOnlyList<TerrainOption> _strutTypes = Array.Empty<TerrainOption>(), _walerTypes = Array.Empty<TerrainOption>(), _brkTypes = Array.Empty<TerrainOption>();
    private readonly string _sec, _wsec, _brkKind, _brkSeat, _brkBrace; // thông số gốc của hố
    private readonly bool _dbl, _wdbl;
    public TerrainShoreLevelRow(TerrainShoreLevel l)
    {
        _z = CoordText.F(l.Z, 2);
        // When the level has no waler double flag, the waler takes the strut's flag, so walers
        // follow strut doubling by default.
        _sec = l.Sec; _wsec = l.Wsec; _dbl = l.Dbl; _wdbl = l.Wdbl ?? l.Dbl;
        _strutType = l.StrutTypeId; _walerType = l.WalerTypeId; _brkType = l.BrkTypeId;
        _brkKind = l.BrkKind; _brkSeat = l.BrkSeat; _brkBrace = l.BrkBrace;
        _corner = l.Corner?.ToString(CoordText.Vn) ?? ""; _knee = l.Knee;
        InstallRef = l.InstallTaskRef; InstallName = l.InstallTaskName; InstallStart = l.InstallStart; InstallFinish = l.InstallFinish;
        RemoveRef = l.RemoveTaskRef; RemoveName = l.RemoveTaskName; RemoveStart = l.RemoveStart; RemoveFinish = l.RemoveFinish;
        // Set here so the column is not blank before ShowTime runs; a linked task with no name
        // shows as empty text, not as "Chưa gắn".
        _instText = InstallRef == null ? "Chưa gắn" : InstallName ?? "";
        _remText = RemoveRef == null ? "Chưa gắn" : RemoveName ?? "";
    }
    public string ZText { get => _z; set => Set(ref _z, value ?? "", nameof(ZText)); }
    // Mỗi họ một ô chọn loại; giá trị null (ô mất mục chọn) bị bỏ qua.
    public string StrutTypeId { get => _strutType; set { if (value == null) { return; } Set(ref _strutType, value, nameof(StrutTypeId)); Raise(nameof(StrutTip)); } }
    public string WalerTypeId { get => _walerType; set { if (value == null) { return; } Set(ref _walerType, value, nameof(WalerTypeId)); Raise(nameof(WalerTip)); } }
    public string BrkTypeId { get => _brkType; set { if (value == null) { return; } Set(ref _brkType, value, nameof(BrkTypeId)); Raise(nameof(BrkTip)); } }
    /// <summary>Danh mục loại cho ComboBox, gán qua <c>SetTypeLists</c>.</summary>
    public IReadOnlyList<TerrainOption> StrutTypes { get => _strutTypes; private set => Set(ref _strutTypes, value, nameof(StrutTypes)); }
    public IReadOnlyList<TerrainOption> WalerTypes { get => _walerTypes; private set => Set(ref _walerTypes, value, nameof(WalerTypes)); }
    public IReadOnlyList<TerrainOption> BrkTypes { get => _brkTypes; private set => Set(ref _brkTypes, value, nameof(BrkTypes)); }
    /// <summary>Nạp danh mục loại (thanh chống, sườn, giá đỡ) rồi báo đổi các ô chọn và tooltip.</summary>
    public void SetTypeLists(IReadOnlyList<TerrainOption> struts, IReadOnlyList<TerrainOption> walers, IReadOnlyList<TerrainOption> brks)
    {
        StrutTypes = struts; WalerTypes = walers; BrkTypes = brks;
        // Ids are raised only after all three lists are replaced, so each ComboBox re-selects
        // against the new items. Any null pushed during the swap is dropped by the setters above.
        Raise(nameof(StrutTypeId)); Raise(nameof(WalerTypeId)); Raise(nameof(BrkTypeId));
        Raise(nameof(StrutTip)); Raise(nameof(WalerTip)); Raise(nameof(BrkTip));
    }
    /// <summary>Loại không còn trong mô hình (bị xoá/đổi): tìm khớp theo thông số của hố, rồi mặc định của họ.</summary>
    public void EnsureTypes(IReadOnlyList<Types.TypeDef> all)
    {
        // The current id is kept only if it exists and belongs to this family. Otherwise the
        // level's original section and double flag are matched, and the family default is used
        // last.
        string norm(Types.FamilyDef f, string cur, string sec, bool dbl, string secKey, string dblKey)
        {
            if (cur != null && all.Any(t => t.Id == cur && t.Family == f.Id)) { return cur; }
            var want = new Dictionary<string, object>(StringComparer.Ordinal) { [secKey] = sec, [dblKey] = dbl };
            return Types.TypeCore.FindMatch(f, all, want)?.Id ?? f.DefaultTypeId;
        }
        var sFix = norm(Types.ShoringFamilies.StrutFamily, _strutType, _sec, _dbl, "sec", "dbl");
        var wFix = norm(Types.ShoringFamilies.WalerFamily, _walerType, _wsec, _wdbl, "wsec", "wdbl");
        // Fields are written directly and then raised, because a replacement id comes from the
        // model, not from the user.
        if (sFix != _strutType) { _strutType = sFix; Raise(nameof(StrutTypeId)); Raise(nameof(StrutTip)); }
        if (wFix != _walerType) { _walerType = wFix; Raise(nameof(WalerTypeId)); Raise(nameof(WalerTip)); }
        var bf = Types.ShoringFamilies.BrkFamily;
        // Brackets follow the same rule, but match on kind, seat and brace instead of section and
        // double flag.
        var bFix = _brkType != null && all.Any(t => t.Id == _brkType && t.Family == bf.Id) ? _brkType : null;
        if (bFix == null)
        {
            var want = new Dictionary<string, object>(StringComparer.Ordinal) { ["brkKind"] = _brkKind, ["brkSeat"] = _brkSeat, ["brkBrace"] = _brkBrace };
            bFix = Types.TypeCore.FindMatch(bf, all, want)?.Id ?? bf.DefaultTypeId;
        }
        if (bFix != _brkType) { _brkType = bFix; Raise(nameof(BrkTypeId)); Raise(nameof(BrkTip)); }
    }
    /// <summary>Thông số hiệu lực = loại đang chọn nếu còn trong mô hình, không thì thông số gốc của hố.</summary>
    private (string sec, bool dbl) Steel(string fam) // fam "strut"|"waler"
    {
        // The family check stops an id of another family from supplying section values.
        var t = Types.TypeService.Instance.Get(fam == "strut" ? _strutType : _walerType);
        if (t != null && t.Family == fam) { return Types.ShoringFamilies.SecOf(fam, t.Values); }
        return fam == "strut" ? (_sec, _dbl) : (_wsec, _wdbl);
    }
    public string Sec => Steel("strut").sec;
    public bool Dbl => Steel("strut").dbl;
    public string Wsec => Steel("waler").sec;
    public bool Wdbl => Steel("waler").dbl;
    private static string TipOf(string fam, string id)
    {
        var f = Types.ShoringFamilies.Get(fam);
        var t = Types.TypeService.Instance.Get(id);
        return t == null ? f.TypeLabel + " của tầng"
            : f.Name + ": " + t.Name + "\n" + f.Summary(f.Canon(t.Values)) + "\nĐổi loại rồi bấm Áp dụng. Sửa thông số loại ở nút Sửa loại bên dưới.";
    }
    public string StrutTip =>  TipOf("strut", _strutType);
    public string WalerTip => TipOf("waler", _walerType);
    public string BrkTip =>  TipOf("brk", _brkType);
    /// <summary>Ghi các loại của hàng vào tầng của mô hình (loại đã xoá mất thì giữ thông số hố).</summary>
    public void WriteTypes(TerrainShoreLevel l)
    {
        // Effective values are written, so a deleted type leaves the pit's original section in the
        // model rather than nothing.
        var (sec, dbl) = Steel("strut"); var (wsec, wdbl) = Steel("waler");
        l.Sec = sec; l.Dbl = dbl; l.Wsec = wsec; l.Wdbl = wdbl;
        l.StrutTypeId = _strutType; l.WalerTypeId = _walerType;
        var bt = Types.TypeService.Instance.Get(_brkType);
        // Bracket fields come from the type only when it still exists and is a bracket; otherwise
        // the level's original fields are written back unchanged.
        if (bt != null && bt.Family == "brk") { (l.BrkKind, l.BrkSeat, l.BrkBrace) = Types.ShoringFamilies.BrkFields(bt.Values); }
        else { l.BrkKind = _brkKind; l.BrkSeat = _brkSeat; l.BrkBrace = _brkBrace; }
        l.BrkTypeId = _brkType;
    }
    private string _corner;
    private bool _knee;
    /// <summary>Ô góc: rỗng khi tầng không có giá trị góc; <c>Knee</c>: cờ nút góc.</summary>
    public string CornerText { get => _corner; set => Set(ref _corner, value ?? "", nameof(CornerText)); }
    public bool Knee { get => _knee; set => Set(ref _knee, value, nameof(Knee)); }
    private string _install = "";
    public string InstallText { get => _install; set => Set(ref _install, value ?? "", nameof(InstallText)); }
    /// <summary>Công tác lắp/tháo đã gắn (Ref rỗng = chưa gắn): mã, tên và ngày bắt đầu/kết thúc đã lưu (số ngày OA).</summary>
    public string? InstallRef { get; private set; } public string? InstallName { get; private set; } public double? InstallStart { get; private set; } public double? InstallFinish { get; private set; }
    public string? RemoveRef { get; private set; } public string? RemoveName { get; private set; } public double? RemoveStart { get; private set; } public double? RemoveFinish { get; private set; }
    public void SetInstall(string? r = null, string? n = null, double? s = null, double? f = null) => (InstallRef, InstallName, InstallStart, InstallFinish) = (r, n, s, f);
    public void SetRemove(string? r = null, string? n = null, double? s = null, double? f = null) => (RemoveRef, RemoveName, RemoveStart, RemoveFinish) = (r, n, s, f);
    public void WriteLinks(TerrainShoreLevel l)
    {
        l.InstallTaskRef = InstallRef; l.InstallTaskName = InstallName; l.InstallStart = InstallStart; l.InstallFinish = InstallFinish;
        l.RemoveTaskRef = RemoveRef; l.RemoveTaskName = RemoveName; l.RemoveStart = RemoveStart; l.RemoveFinish = RemoveFinish;
    }
    private string _instText, _remText;
    /// <summary>Cột công tác lắp/tháo: tên công tác đã gắn, hoặc ngày theo đào/lấp khi chưa gắn.</summary>
    public string InstallTaskText { get => _instText; private set => Set(ref _instText, value, nameof(InstallTaskText)); }
    public string RemoveTaskText { get => _remText; private set => Set(ref _remText, value, nameof(RemoveTaskText)); }
    private string _instTip = "", _remTip = "", _rentTip = "";
    public string InstallTip { get => _instTip; private set => Set(ref _instTip, value, nameof(InstallTip)); }
    public string RemoveTip { get => _remTip; private set => Set(ref _remTip, value, nameof(RemoveTip)); }
    private string _rent = "";
    /// <summary>Cột thời gian thuê (ngày) và tooltip cách tính.</summary>
    public string RentText { get => _rent; private set => Set(ref _rent, value, nameof(RentText)); }
    public string RentTip { get => _rentTip; private set => Set(ref _rentTip, value, nameof(RentTip)); }
    private System.Windows.Media.Brush _instBrush = System.Windows.Media.Brushes.Gray, _remBrush = System.Windows.Media.Brushes.Gray;
    /// <summary>Màu chữ: cam = công tác đã gắn không còn trong tiến độ, đen = đã gắn, xám = chưa gắn.</summary>
    public System.Windows.Media.Brush InstallBrush { get => _instBrush; private set => Set(ref _instBrush, value, nameof(InstallBrush)); }
    public System.Windows.Media.Brush RemoveBrush { get => _remBrush; private set => Set(ref _remBrush, value, nameof(RemoveBrush)); }
    /// <summary>
    /// Null, NaN and infinite dates give an empty string instead of a formatted date.
    /// </summary>
    private static string D(double? d) => d is { } x && double.IsFinite(x) ? DateTime.FromOADate(x).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "";
    /// <summary>Cập nhật cột công tác lắp/tháo và thời gian thuê theo khoảng ngày của tầng.</summary>
    public void ShowTime(TerrainShoreSpan sp, bool instLost, bool remLost, TerrainShoreLevelInfo li)
    {
        var red = System.Windows.Media.Brushes.DarkOrange;
        // --- cột công tác: có gắn → tên + tooltip ngày; không gắn → ngày theo đào/lấp + tooltip giải thích
        if (InstallRef != null)
        {
            InstallTaskText = InstallName + (instLost ? " (không còn trong tiến độ)" : "");
            InstallTip = InstallName + ": " + TerrainTasks.Span(InstallStart, InstallFinish) + (instLost ? " (không còn trong tiến độ, giữ ngày đã lưu)" : "");
            InstallBrush = instLost ? red : System.Windows.Media.Brushes.Black;
        }
        else
        {
            // With no linked install task, the date comes from the pit's excavation span; without
            // that span there is no date at all.
            InstallTaskText = sp.InstallStart is { } ia ? "Theo đào: " + D(sp.InstallStart) : "Chưa gắn";
            InstallTip = sp.InstallStart is { } ia2 ? "Chưa gắn công tác lắp: theo công tác đào của hố, lắp khi đào tới cao độ lắp (" + D(sp.InstallStart) + ")." : "Chưa gắn công tác lắp, hố chưa gắn công tác đào: tầng hiện khi đào tới cao độ lắp.";
            InstallBrush = System.Windows.Media.Brushes.Gray;
        }
        if (RemoveRef != null)
        {
            RemoveTaskText = RemoveName + (remLost ? " (không còn trong tiến độ)" : "");
            RemoveTip = RemoveName + ": " + TerrainTasks.Span(RemoveStart, RemoveFinish) + (remLost ? " (không còn trong tiến độ, giữ ngày đã lưu)" : "");
            RemoveBrush = remLost ? red : System.Windows.Media.Brushes.Black;
        }
        else
        {
            // An unlinked removal uses the backfill finish date, the same date the rent end uses.
            RemoveTaskText = sp.RemoveFinish is { } ? "Theo lấp: " + D(sp.RemoveFinish) : "Chưa gắn";
            RemoveTip = sp.RemoveFinish is { } ? "Chưa gắn công tác tháo: theo công tác lấp đất của hố, tháo khi đất lấp tới đáy thanh chống (" + D(sp.RemoveFinish) + ")." : "Chưa gắn công tác tháo: tầng tháo khi đất lấp tới đáy thanh chống (chưa có ngày để tính thời gian thuê).";
            RemoveBrush = System.Windows.Media.Brushes.Gray;
        }
        // --- cột thời gian thuê
        if (sp.Days is { } d)
        {
            RentText = d.ToString("0", CoordText.Vn) + " ngày";
            RentTip = "Thuê từ " + D(sp.InstallStart) + " tới " + D(sp.RemoveFinish) + ": " + d.ToString("0", CoordText.Vn) + " ngày (" + CoordText.F(d / 30.0, 2) + " tháng)" + (li != null ? ", thép tầng " + CoordText.F(li.SteelT, 2) + " tấn, " + li.Jacks.ToString() + " kích: " + CoordText.F(li.SteelT * d / 30.0, 2) + " tấn x tháng." : ".");
            return;
        }
        // Reversed dates are flagged only when the span gives no day count; otherwise the day
        // count above wins.
        if (sp.InstallStart is { } s && sp.RemoveFinish is { } f && f < s)
        {
            RentText = "Sai ngày";
            RentTip = "Ngày tháo xong trước ngày bắt đầu lắp: kiểm tra công tác lắp, tháo.";
            return;
        }
        RentText = ""; RentTip = "Chưa đủ ngày lắp, tháo để tính thời gian thuê.";
    }
}
