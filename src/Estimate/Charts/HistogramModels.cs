/*
 * Holds the settings and data shapes for a resource histogram chart: which resource to show,
 * display unit, data source, bin size, hours per workday, visual and interaction flags, pixel
 * margins, and how peaks are picked. ResourceHistogramOptions owns a PeakDetectionOptions
 * instance. Its Clone copies that nested object through PeakDetectionOptions.Clone, so an edited
 * copy never shares peak settings with its source. ResourceContribution describes one item's part
 * of a bin.
 */
using GalvoFen.Models;

namespace GalvoFen.Estimate.Charts;

// =========================================================================
// CẤU HÌNH ĐỈNH (PEAK)
//   Đỉnh = cột cao bất thường. 3 chế độ phát hiện:
//   - Top N: highlight N cột cao nhất
//   - Threshold: cột > ngưỡng tuyệt đối
//   - Statistical outlier: cột > μ + kσ (k mặc định = 2)
// =========================================================================
public class PeakDetectionOptions
{
    /// <summary>
    /// Top N is the only peak mode switched on by default; the threshold and outlier modes start
    /// off, so a fresh instance uses just the 3 highest bins.
    /// </summary>
    public bool UseTopN { get; set; } = true;
    public int TopN { get; set; } = 3;

    public bool UseThreshold { get; set; } = false;
    /// <summary>
    /// The default of 50 is paired with UseThreshold, which starts false.
    /// </summary>
    public double Threshold { get; set; } = 50;

    public bool UseStatOutlier { get; set; } = false;
    /// <summary>
    /// With the default k of 2, a bin counts as an outlier above mean plus two standard deviations;
    /// for example, mean 10 and deviation 4 give a limit of 18.
    /// </summary>
    public double KSigma { get; set; } = 2.0;

    /// <summary>
    /// All six properties are value types, so copying them one by one gives a fully independent
    /// instance.
    /// </summary>
    public PeakDetectionOptions Clone()
    {
        return new PeakDetectionOptions
        {
            UseTopN = UseTopN,
            TopN = TopN,
            UseThreshold = UseThreshold,
            Threshold = Threshold,
            UseStatOutlier = UseStatOutlier,
            KSigma = KSigma
        };
    }
}

// =========================================================================
// TÙY CHỌN HISTOGRAM TÀI NGUYÊN
// =========================================================================
public class ResourceHistogramOptions
{
    // ---- Resource filter ----
    public ResourceType ResourceFilter { get; set; } = ResourceType.Labor;

    // ---- Display ----
    public HistogramDisplayUnit DisplayUnit { get; set; }
    /// <summary>
    /// DisplayUnit and DataSource have no initializer and start at their enum's zero value, unlike
    /// BinSize, which starts at Week.
    /// </summary>
    public HistogramDataSource DataSource { get; set; }
    public HistogramBinSize BinSize { get; set; } = HistogramBinSize.Week;

    // ---- Work hours - mặc định 8h/ngày ----
    public double WorkHoursPerDay { get; set; } = 8.0;

    // ---- Visual flags ----
    public bool ShowGridLines { get; set; } = true;
    public bool ShowAxisLabels { get; set; } = true;
    public bool ShowLegend { get; set; } = true;
    public bool ShowCurrentDateMarker { get; set; } = true;

    // ---- Peak detection ----
    public bool ShowPeakMarkers { get; set; } = true;
    /// <summary>
    /// Each options object gets its own PeakDetectionOptions here; Clone below copies it instead of
    /// sharing the reference, so two option sets never edit the same peak settings.
    /// </summary>
    public PeakDetectionOptions PeakOptions { get; set; } = new();

    // ---- Hover / interaction ----
    public bool EnableHoverTooltip { get; set; } = true;
    public bool EnableClickHighlight { get; set; } = true;
    public bool AnimateOnDataChange { get; set; } = true;

    // ---- Layout margins (px) ----
    public double LeftMargin { get; set; } = 50;
    /// <summary>
    /// With the defaults, the horizontal margins total 80 px (50 + 30) and the vertical ones 60 px
    /// (25 + 35).
    /// </summary>
    public double RightMargin { get; set; } = 30;
    public double TopMargin { get; set; } = 25;
    public double BottomMargin { get; set; } = 35;

    /// <summary>
    /// Copies field by field; PeakOptions is the only reference member and is cloned, not shared. A
    /// property added to this class must also be added here, or copies fall back to its default.
    /// </summary>
    public ResourceHistogramOptions Clone()
    {
        return new ResourceHistogramOptions
        {
            ResourceFilter = ResourceFilter,
            DisplayUnit = DisplayUnit,
            BinSize = BinSize,
            DataSource = DataSource,
            WorkHoursPerDay = WorkHoursPerDay,
            ShowGridLines = ShowGridLines,
            ShowAxisLabels = ShowAxisLabels,
            ShowLegend = ShowLegend,
            ShowCurrentDateMarker = ShowCurrentDateMarker,
            ShowPeakMarkers = ShowPeakMarkers,
            EnableHoverTooltip = EnableHoverTooltip,
            EnableClickHighlight = EnableClickHighlight,
            AnimateOnDataChange = AnimateOnDataChange,
            LeftMargin = LeftMargin,
            RightMargin = RightMargin,
            TopMargin = TopMargin,
            BottomMargin = BottomMargin,
            PeakOptions = PeakOptions.Clone()
        };
    }
}

/// <summary>
/// String fields default to empty rather than null, so readers can use them without null checks.
/// </summary>
public class ResourceContribution
{
    public string ItemId { get; set; } = "";
    public string ItemNormCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string TaskName { get; set; } = "";
    public double Value { get; set; }
    public double PercentOfBin { get; set; }
}
