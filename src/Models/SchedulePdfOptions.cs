namespace GalvoFen.Models;

/// <summary>
/// Phạm vi dòng đưa vào bản in.
/// </summary>
public enum SchedulePdfRowScope
{
    /// <summary>Tất cả dòng, không lọc.</summary>
    AllRows,

    /// <summary>Mọi dòng, nhưng các dòng có IfcGuid được xếp trước, các dòng không có IfcGuid xếp sau.</summary>
    GroupByGuid,

    /// <summary>Chỉ dòng găng (<c>IsCritical</c>) cùng các dòng tóm tắt cha của chúng.</summary>
    CriticalRows,

    /// <summary>Chỉ dòng có IfcGuid (liên kết 3D) cùng các dòng tóm tắt cha của chúng.</summary>
    GuidedRows
}

/// <summary>
/// Print settings for a schedule PDF; defaults give an A3 sheet with a frame and critical path and
/// links shown.
/// </summary>
public class SchedulePdfOptions
{
    // ── Khung tên / tiêu đề ──────────────────────────────────────────────────────

    public SchedulePaperSize PaperSize { get; set; } = SchedulePaperSize.A3;
    public string Title { get; set; } = "TIẾN ĐỘ THI CÔNG";

    /// <summary>Default "" (empty), filled in by CreateDefault with
    /// "Dự án: &lt;tên tiến độ&gt;".</summary>
    public string Subtitle { get; set; } = "";
    public bool ShowFrame { get; set; } = true;

    /// <summary>
    /// An empty path means no logo on that side.
    /// </summary>
    public string LeftLogoPath { get; set; } = "";
    public string RightLogoPath { get; set; } = "";

    // ── Cột ──────────────────────────────────────────────────────────────────────

    public bool ColNumber { get; set; } = true;
    /// <summary>
    /// The WBS, predecessor and percent columns are off by default; the rest are on.
    /// </summary>
    public bool ColWbs { get; set; }
    public bool ColDuration { get; set; } = true;
    public bool ColStart { get; set; } = true;
    public bool ColFinish { get; set; } = true;
    public bool ColPredecessor { get; set; }
    public bool ColPercent { get; set; }

    // ── Phạm vi dòng ─────────────────────────────────────────────────────────────

    public SchedulePdfRowScope RowScope { get; set; } = SchedulePdfRowScope.AllRows;

    // ── Đường găng / liên kết ────────────────────────────────────────────────────

    public bool ShowCritical { get; set; } = true;
    public bool ShowLinks { get; set; } = true;

    // ── Màu và nhãn thanh ────────────────────────────────────────────────────────

    /// <summary>Bar color encodes schedule status instead of the default color.</summary>
    public ScheduleBarColorMode BarColor { get; set; } = ScheduleBarColorMode.Default;
    /// <summary>
    /// Left at the enum's zero value by default.
    /// </summary>
    public ScheduleBarLabelMode BarLabels { get; set; }

    // ── Trục ngày ────────────────────────────────────────────────────────────────

    /// <summary>Vẽ thêm đường kế hoạch (baseline) bên cạnh thanh thực tế; mặc định tắt.</summary>
    public bool ShowBaseline { get; set; }
    public bool ShowStatusLine { get; set; } = true;

    /// <summary>Vẽ một đường đứng "hôm nay" xuyên suốt biểu đồ; mặc định tắt.</summary>
    public bool ShowToday { get; set; }

    /// <summary>Tô mờ các ô ngày không làm việc (T7/CN theo lịch, ngày lễ).</summary>
    public bool ShowNonWorkDays { get; set; } = true;

    // ── Chú giải ─────────────────────────────────────────────────────────────────

    public ScheduleLegendMode Legend { get; set; } = ScheduleLegendMode.PageFooter;

    /// <summary>Path to a logo shown beside the legend.</summary>
    public string LegendLogoPath { get; set; } = "";

    /// <summary>
    /// Free text; empty by default.
    /// </summary>
    public string Notes { get; set; } = "";

    // ── Default snapshot ─────────────────────────────────────────────────────────

    /// <summary>Factory default for the dialog. <paramref name="colorByStatus"/> selects
    /// <see cref="ScheduleBarColorMode.Status"/> instead of
    /// <see cref="ScheduleBarColorMode.Default"/>.</summary>
    public static SchedulePdfOptions CreateDefault(string scheduleName, bool colorByStatus = false) => new()
    {
        Subtitle = string.IsNullOrWhiteSpace(scheduleName) ? "" : "Dự án: " + scheduleName.Trim(),
        BarColor = colorByStatus ? ScheduleBarColorMode.Status : ScheduleBarColorMode.Default,
    };

    /// <summary>Shallow copy, so the dialog can edit it without touching the source options.</summary>
    public SchedulePdfOptions Clone() => (SchedulePdfOptions)MemberwiseClone();
}
