/*
 * Turns a list of schedule rows into a landscape PDF using QuestPDF: a task table on the left and
 * a Gantt chart column on the right. Export checks the input, then calls Ctx.Build once. Build
 * fixes every measurement from the paper width: font sizes, column widths, the padded time window,
 * header tier segments, grid lines, non-working spans, row heights, bar x-positions and dependency
 * routes. The legend, the table and each row's SVG are then drawn from that shared Ctx, so Build
 * must run before BuildLegendItems and the renderers. Text width is estimated from a per-character
 * em table rather than measured. A faded watermark logo is cached in a static dictionary that is
 * guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GalvoFen.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace GalvoFen.Services
{
    /// <summary>
    /// Xuất PDF tiến độ thi công — bám Synchro / Microsoft Project:
    ///  - Bảng bên trái (STT · WBS · Tên · Thời lượng · Bắt đầu · Kết thúc · CT trước · %…), cột tên lấy độ rộng còn lại,
    ///  - Biểu đồ Gantt bên phải theo cấp Năm/Quý/Tháng/Tuần/Ngày trên trục thực (ngày không làm việc tô xám),
    ///    thanh vẽ bằng SVG: đã-thực-hiện đổ đặc, phần còn lại nhạt; viền đỏ tròn góc cho công tác găng;
    ///    mốc cột mốc kèm ngày; đa cấp độ — Công tác / Tổng hợp / Dự án;
    ///    có thể kèm hàng-thanh kế hoạch/thực tế và chú giải.
    /// </summary>
    public class SchedulePdfExportService
    {
        // ---------------- bảng màu (cố định cho đồng bộ) ----------------
        private const string COLOR_TITLE   = "#1E3A5F";
        private const string COLOR_MUTED   = "#64748B";
        private const string COLOR_TEXT    = "#1F2937";
        private const string COLOR_BORDER  = "#C9D1DB";
        private const string COLOR_HEAD_BG = "#E8EEF7";
        private const string COLOR_TIER_BG = "#F3F6FA";
        private const string COLOR_FRAME   = "#475569";
        private const string C_BELTARIX     = "#0F487E"; // nhóm/tổng hợp — lam đậm
        private const string C_RED      = "#DC2626"; // quá hạn / găng
        private const string C_GREEN    = "#16A34A"; // hoàn thành
        private const string C_BLUE     = "#2563EB"; // đang làm
        private const string C_AMBER    = "#F59E0B"; // chậm ≥ 10%
        private const string C_SLATE    = "#94A3B8"; // chưa bắt đầu / baseline
        private const string C_MILESTONE= "#FF9800"; // cột mốc (chung Synchro/MSP)
        private const string C_ACTUAL   = "#334155"; // thực tế
        private const string C_TODAY    = "#64748B";
        private const string C_NONWORK  = "#F3F5F8";
        private const string C_LINE_MONTH = "#CBD2DB";
        private const string C_LINE_WEEK  = "#E3E7EC";
        private const string C_LINE_DAY   = "#F1F3F6";
        private const string C_ROW_SUMMARY = "#F1F4F7";
        private const string C_ROW_PROJECT = "#E9EEF2";

        // "Một màu xanh" — màu thanh mặc định
        public const string MonoColor = "#4A7FD0";
        private const string MONO_MILESTONE = "#334155";
        private const string FONT_FAMILY = "Arial";

        /// <summary>
        /// Shared by all instances and never pruned. The key is the logo's byte length plus the
        /// opacity rounded to two decimals, and the value is the re-encoded faded PNG.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _fadedLogoCache = new();

        /// <summary>
        /// Maps a bar state to its fill colour for status colouring and the legend. NotStarted and
        /// any unlisted value fall through to the slate colour.
        /// </summary>
        public static string StatusColor(PdfBarState s) => s switch
        {
            PdfBarState.Completed => C_GREEN,
            PdfBarState.InProgress => C_BLUE,
            PdfBarState.Behind => C_AMBER,
            PdfBarState.Overdue => C_RED,
            _ => C_SLATE
        };

        /// <summary>
        /// Legend captions that pair one-to-one with StatusColor. The same fallthrough sends
        /// NotStarted and unknown states to the "not started" caption.
        /// </summary>
        public static string StatusLabel(PdfBarState s) => s switch
        {
            PdfBarState.Completed => "Hoàn thành",
            PdfBarState.InProgress => "Đang làm",
            PdfBarState.Behind => "Chậm ≥ 10%",
            PdfBarState.Overdue => "Quá hạn",
            _ => "Chưa bắt đầu"
        };

        // ---------------- ngữ cảnh bố cục ----------------
        private sealed class Ctx
        {
            /// <summary>
            /// Only an initial value: Build always replaces it with the landscape size chosen in
            /// the options.
            /// </summary>
            public PageSize Page = PageSizeExtensions.Landscape(PageSizes.A3);
            public float Margin;
            public float InnerW;
            public float Fs;            // cỡ chữ lõi bảng
            public float FsSmall;       // cỡ chữ bậc ngày/tuần
            public float FsHf;          // cỡ chữ Header/Footer
            public List<ColDef> Cols = new();
            public float TitleSize;
            public float PadH;
            public float TierH;         // chiều cao mỗi hàng bậc

            /// <summary>
            /// The two header rows above the chart. Each Segment's From/To is clipped to
            /// Origin..End, so the weighted tier cells add up to the whole chart width.
            /// </summary>
            public List<Segment> TopTier = new();
            public List<Segment> BottomTier = new();
            /// <summary>
            /// X positions of vertical grid lines. Each day lands in at most one list, with month
            /// start first, then Monday, then plain day, so lines never double up.
            /// </summary>
            public List<float> MonthX = new();
            public List<float> WeekX = new();
            public List<float> DayX = new();
            /// <summary>
            /// Runs of consecutive non-working days, stored as a start x and a width, so each run
            /// becomes a single grey rectangle per row.
            /// </summary>
            public List<(float X, float W)> NonWork = new();

            public float GanttW;        // chiều ngang vùng Gantt
            /// <summary>
            /// Origin and End are the padded chart limits. Origin sits before the earliest start
            /// and End after the day following the last finish; every x is measured from Origin.
            /// </summary>
            public DateTime Origin;
            public DateTime End;
            public double Ppd;          // pixel mỗi ngày
            public DateTime StatusTime; // ngày kiểm tra = AsOf(StatusDate)

            /// <summary>
            /// RowH and Bars are indexed in step with input.Rows. BuildRowSvg, RenderGanttCell and
            /// RouteLink all look rows up by that shared index.
            /// </summary>
            public float[] RowH = Array.Empty<float>();
            public BarGeom[] Bars = Array.Empty<BarGeom>();
            public List<LinkRoute> Links = new();
            /// <summary>
            /// Entry j lists every route whose vertical run passes through row j. Rows with no link
            /// keep a null entry.
            /// </summary>
            public List<LinkRoute>[] LinksByRow = Array.Empty<List<LinkRoute>>();
            public bool Tracking;       // có Baseline/Thực tế → hàng-thanh phụ

            /// <summary>
            /// -1 means the line is outside the chart or turned off. The drawing code and the
            /// legend only draw it when the value is above zero.
            /// </summary>
            public float StatusX = -1f;
            public float TodayX = -1f;

            public WorkCalendar Cal = WorkCalendar.Default;
            public QuestPDF.Infrastructure.Image? LeftLogo;
            public QuestPDF.Infrastructure.Image? RightLogo;
            public QuestPDF.Infrastructure.Image? LegendLogo;

            /// <summary>
            /// Date to x: whole days from Origin, plus the calendar's fraction for that day, times
            /// Ppd. For example, with a fraction of 0.5 and Ppd 5, a date two days after Origin
            /// maps to 12.5.
            /// </summary>
            public float X(DateTime t) => (float)(((t.Date - Origin).TotalDays + Cal.DayCellFraction(t)) * Ppd);

            /// <summary>
            /// Computes all layout in one pass, and later steps depend on earlier ones. Column
            /// widths give GanttW, GanttW and the row dates give the padded window and Ppd, Ppd
            /// picks tiers and grid density, and the bars must exist before links are routed
            /// between them.
            /// </summary>
            public static Ctx Build(SchedulePdfInput input, SchedulePdfOptions o)
            {
                var c = new Ctx
                {
                    Cal = input.Calendar ?? WorkCalendar.Default
                };
                // The status date is passed through the calendar's AsOf. Status-line placement and
                // the "has actual data" checks all compare against this value, not the raw date.
                c.StatusTime = c.Cal.AsOf(input.StatusDate.Date);
                // Any paper size not listed, including A3 itself, falls back to A3 landscape.
                c.Page = o.PaperSize switch
                {
                    SchedulePaperSize.A4 => PageSizes.A4.Landscape(),
                    SchedulePaperSize.A2 => PageSizes.A2.Landscape(),
                    SchedulePaperSize.A1 => PageSizes.A1.Landscape(),
                    _ => PageSizes.A3.Landscape()
                };
                // Every size scales with s = page width / 842. The exponents below 1 make fonts
                // grow more slowly than the paper. On A4, s is 1, giving Fs 6.5, FsHf 8.5, title
                // 15 and margin 22.
                float s = c.Page.Width / 842f; // 842 pt = A4 ngang, mốc thiết kế gốc
                c.Fs = (float)Math.Round(6.5 * Math.Pow(s, 0.6), 2);
                c.FsSmall = c.Fs * 0.8f;      // bậc đo ngày/tuần trong biểu đồ
                c.FsHf = (float)Math.Round(8.5 * Math.Pow(s, 0.6), 2);    // Header/Footer
                c.TitleSize = (float)Math.Round(15 * Math.Pow(s, 0.7), 2);
                // lề mép nhỏ giúp tăng nguyên bề dọc cho trang giấy
                c.Margin = (float)Math.Round(22 * Math.Pow(s, 0.8), 1);
                // Usable width between the side margins. The table columns and the Gantt column
                // together must fit inside it.
                c.InnerW = c.Page.Width - 2 * c.Margin;
                c.PadH = c.Fs * 0.4f;
                // Each tier row holds one line of small text plus half a core font size of
                // padding.
                c.TierH = c.FsSmall * 1.25f + c.Fs * 0.5f;

                // ----- cột bảng -----
                float ck = c.Fs;
                // Optional columns are added in a fixed order, and their widths are multiples of
                // Fs, so they scale with the paper. The name column is always present and gets its
                // width later.
                if (o.ColNumber) c.Cols.Add(new ColDef { Header = "STT", Width = ck * 3.4f, Align = Align.Center, Value = r => r.Number });
                if (o.ColWbs) c.Cols.Add(new ColDef { Header = "WBS", Width = ck * 5.2f, Align = Align.Left, Value = r => r.Task.WbsCode ?? "" });
                // This is the only column with IsName set. Its width is computed after the fixed
                // columns are known, and it alone receives the level indent.
                var nameCol = new ColDef { Header = "Tên công việc", Align = Align.Left, IsName = true, Value = r => CleanName(r.Task.Name) };
                c.Cols.Add(nameCol);
                if (o.ColDuration) c.Cols.Add(new ColDef { Header = "Thời lượng", Width = ck * 5.8f, Align = Align.Right, Value = r => $"{r.Task.Duration} ngày" });
                if (o.ColStart) c.Cols.Add(new ColDef { Header = "Bắt đầu", Width = ck * 5.4f, Align = Align.Center, Value = r => r.Task.StartDate.ToString("dd/MM/yy", CultureInfo.InvariantCulture) });
                if (o.ColFinish) c.Cols.Add(new ColDef { Header = "Kết thúc", Width = ck * 5.4f, Align = Align.Center, Value = r => r.Task.FinishDate.ToString("dd/MM/yy", CultureInfo.InvariantCulture) });
                if (o.ColPredecessor) c.Cols.Add(new ColDef { Header = "CT trước", Width = ck * 6.5f, Align = Align.Left, Value = r => r.Task.PredecessorStr ?? "" });
                // The percent is rounded to a whole number, for example 37.6 becomes "38%".
                if (o.ColPercent) c.Cols.Add(new ColDef { Header = "%", Width = ck * 3.8f, Align = Align.Right, Value = r => $"{Math.Round(r.Task.PercentComplete):0}%" });

                // The sum of every column except the name column.
                float fixedW = c.Cols.Where(x => !x.IsName).Sum(x => x.Width);
                // The name column asks for 25% of the inner width, held between 22 and 48 Fs. On
                // A4, InnerW is 798 and Fs is 6.5, so it asks for 199.5, which lies inside
                // 143..312.
                float nameWanted = Math.Clamp(c.InnerW * 0.25f, ck * 22f, ck * 48f);
                float nameW = nameWanted;
                // If the table would take more than 60% of the page, the name column shrinks to
                // what is left, but never below 16 Fs. On A4 with every column on, the fixed
                // columns take 230.75; 230.75 + 199.5 is under 478.8, so no shrink happens.
                if (fixedW + nameW > c.InnerW * 0.6f) nameW = Math.Max(ck * 16f, c.InnerW * 0.6f - fixedW);
                nameCol.Width = nameW;
                // The Gantt column gets whatever width remains, minus half a point of slack. In
                // the A4 example that is 798 − 230.75 − 199.5 − 0.5 = 367.25.
                c.GanttW = c.InnerW - fixedW - nameW - 0.5f;

                var rows = input.Rows;

                // ----- có hiển thị Baseline/Thực tế chung dự liệu -----
                if (o.ShowBaseline)
                {
                    // Tracking turns on only when ShowBaseline is set and at least one non-summary
                    // row has a baseline or an actual start on or before the status date. Turning
                    // it on makes every row taller.
                    foreach (var row in rows)
                    {
                        var t = row.Task;
                        if (!t.IsSummary && (HasBaselineData(t) || HasActualData(t, c.StatusTime)))
                        {
                            c.Tracking = true;
                            break;
                        }
                    }
                }

                // ----- khung thời gian (chung tiêu đề, dùng baseline + kiểm tra) -----
                DateTime minD = DateTime.MaxValue, maxD = DateTime.MinValue;
                // Scans every row, summaries included, for the earliest start and latest finish.
                // Baseline dates widen the window only when tracking is on. Export rejects an
                // empty row list, so the extremes are always set.
                foreach (var row in rows)
                {
                    var t = row.Task;
                    if (t.Start < minD) minD = t.Start;
                    if (t.Finish > maxD) maxD = t.Finish;
                    if (c.Tracking && HasBaselineData(t))
                    {
                        if (t.BaselineStart < minD) minD = t.BaselineStart;
                        if (t.BaselineFinish > maxD) maxD = t.BaselineFinish;
                    }
                }
                var startD = minD.Date;
                // One day is added so that the whole of the last finish day lies inside the chart.
                var finishD = maxD.Date.AddDays(1);

                // ----- khoảng trống 2 đầu theo chiều rộng phần biểu đồ:
                //  - đếm-theo-pixel (phải chừa chỗ vẽ nhãn);
                //  - trần bổ sung theo tỷ lệ, tránh khoảng trống quá lớn trên dự án rất ngắn. -----
                double span = Math.Max(1, (finishD - startD).TotalDays);
                // Points per day before padding. The pad sizes use it to turn a pixel room into a
                // number of days.
                double px = c.GanttW / span;
                // Room reserved after the last bar for its label. NamePercent needs about 14
                // small-font widths; every other mode uses 4.2.
                double labelPx = o.BarLabels switch
                {
                    ScheduleBarLabelMode.None => c.FsSmall * 4.2,
                    ScheduleBarLabelMode.NamePercent => c.FsSmall * 14,
                    _ => c.FsSmall * 4.2
                };
                // hai đầu: chừa chỗ vẽ nhãn (pixel) + một ngày
                double padStart = Math.Ceiling(Math.Max(span * 0.01, c.FsSmall * 3.6 / px));
                double padEnd = Math.Ceiling(Math.Max(span * 0.02, labelPx / px));
                padStart = Math.Min(padStart, span * 0.08 + 1);
                padEnd = Math.Min(padEnd, span * (o.BarLabels == ScheduleBarLabelMode.NamePercent ? 0.18 : 0.10) + 1);
                c.Origin = startD.AddDays(-padStart);
                c.End = finishD.AddDays(padEnd);

                // ----- tỷ lệ ngang & gợi ý cấp trục -----
                double totalDays = Math.Max(1, (c.End - c.Origin).TotalDays);
                c.Ppd = c.GanttW / totalDays;
                TimeUnit topU, botU;
                // Tier pairs by density: at least 10 points per day gives Month/Day; at least 1.7
                // gives Month/Week; at least 0.42 gives Year/Month; anything lower gives
                // Year/Quarter. At 3.28 the chart uses Month over Week.
                if (c.Ppd >= 10) { topU = TimeUnit.Month; botU = TimeUnit.Day; }
                else if (c.Ppd >= 1.7) { topU = TimeUnit.Month; botU = TimeUnit.Week; }
                else if (c.Ppd >= 0.42) { topU = TimeUnit.Year; botU = TimeUnit.Month; }
                else { topU = TimeUnit.Year; botU = TimeUnit.Quarter; }

                c.TopTier = BuildSegments(c, topU, isTop: true);
                c.BottomTier = BuildSegments(c, botU, isTop: false);

                // Grid density is chosen separately from the tiers. Week lines and non-working
                // shading need at least 3 points per day, and day lines need at least 14.
                bool wantWeeks = c.Ppd >= 3;
                bool wantDays = c.Ppd >= 14;
                bool nonWork = o.ShowNonWorkDays && c.Ppd >= 3;
                float nwStart = -1f, nwW = 0f;
                // Walks each day of the window. Here x uses whole days only, so grid lines and
                // shading sit on day boundaries, unlike bar positions, which add the calendar
                // fraction.
                for (var d = c.Origin.Date; d < c.End; d = d.AddDays(1))
                {
                    float x = (float)((d - c.Origin).TotalDays * c.Ppd);
                    // Lines closer than 0.3 to either chart edge are dropped so they don't double
                    // the cell border.
                    if (x > 0.3f && x < c.GanttW - 0.3f)
                    {
                        if (d.Day == 1) c.MonthX.Add(x);
                        else if (wantWeeks && d.DayOfWeek == DayOfWeek.Monday) c.WeekX.Add(x);
                        else if (wantDays) c.DayX.Add(x);
                    }
                    if (nonWork)
                    {
                        // Consecutive non-working days extend one open run. The first working day
                        // closes the run, and a run still open when the loop ends is closed after
                        // it.
                        if (!c.Cal.IsWorkDay(d))
                        {
                            if (nwStart < 0) { nwStart = x; nwW = 0; }
                            nwW += (float)c.Ppd;
                        }
                        else if (nwStart >= 0) { c.NonWork.Add((nwStart, nwW)); nwStart = -1; }
                    }
                }
                if (nwStart >= 0) c.NonWork.Add((nwStart, nwW));

                // ----- hình học hàng -----
                c.RowH = new float[rows.Count];
                c.Bars = new BarGeom[rows.Count];
                float innerPad = 2 * c.PadH;
                // Rows are taller when tracking so the baseline and actual strips fit under the
                // main bar.
                float minRow = c.Fs * (c.Tracking ? 2.35f : 2.15f);
                for (int i = 0; i < rows.Count; i++)
                {
                    var t = rows[i].Task;
                    bool isSum = t.IsSummary;
                    // Row height follows the wrapped name inside the indented name cell, with
                    // summaries measured as bold. Example at Fs 6.5: two lines give 2 × 7.8 +
                    // 6.175 = 21.775, which beats the 13.975 minimum.
                    float indent = IndentOf(t, c);
                    float availW = Math.Max(c.Fs * 4, nameW - innerPad - indent);
                    int lines = EstimateLines(CleanName(t.Name), c.Fs, isSum, availW);
                    c.RowH[i] = Math.Max(minRow, lines * c.Fs * 1.2f + c.Fs * 0.95f);

                    // Rows with a negative level are project rows. They get the thicker summary
                    // bar and the darker row background.
                    var g = new BarGeom { Milestone = t.IsMilestone, Summary = t.IsSummary, Project = t.Level < 0 };
                    if (t.IsMilestone)
                    {
                        // A milestone has no width: both ends sit at its start date.
                        g.X0 = g.X1 = c.X(t.Start);
                    }
                    else
                    {
                        g.X0 = c.X(t.Start);
                        g.X1 = c.X(t.Finish);
                        // Task bars are at least 1.2 points wide, so zero-length or inverted dates
                        // still show.
                        if (g.X1 < g.X0 + 1.2f) g.X1 = g.X0 + 1.2f;
                    }
                    c.Bars[i] = g;
                }

                if (o.ShowStatusLine)
                {
                    // The status line is kept only when it falls strictly inside the chart. Unlike
                    // the today line below, it goes through X and so includes the calendar
                    // fraction.
                    float sx = c.X(c.StatusTime);
                    if (sx > 0 && sx < c.GanttW) c.StatusX = sx;
                }
                if (o.ShowToday)
                {
                    var today = input.Today.Date;
                    // Today is drawn at the middle of its day cell: half a day past the day
                    // boundary.
                    float tx = (float)(((today - c.Origin).TotalDays + 0.5) * c.Ppd);
                    if (tx > 0 && tx < c.GanttW) c.TodayX = tx;
                }

                // Always allocated, even when links are off, so BuildRowSvg can index it for every
                // row.
                c.LinksByRow = new List<LinkRoute>[rows.Count];
                if (o.ShowLinks && input.Dependencies.Count > 0)
                {
                    // Maps task id to row index using ordinal comparison. Project rows and empty
                    // ids are left out, and for duplicate ids the first row wins.
                    var rowOf = new Dictionary<string, int>(StringComparer.Ordinal);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var t = rows[i].Task;
                        if (t.Level >= 0 && !string.IsNullOrEmpty(t.Id) && !rowOf.ContainsKey(t.Id)) rowOf[t.Id] = i;
                    }
                    foreach (var d in input.Dependencies)
                    {
                        // Dependencies are skipped when they are null, when either id has no row,
                        // or when a task links to itself.
                        if (d == null || !rowOf.TryGetValue(d.PredecessorId ?? "", out int pi) || !rowOf.TryGetValue(d.SuccessorId ?? "", out int si) || pi == si)
                            continue;
                        var route = RouteLink(c, rows, pi, si, d.Type, o.ShowCritical);
                        c.Links.Add(route);
                        // The route is registered on every row from the upper end to the lower end
                        // inclusive. The source row, each row in between and the target row each
                        // draw their own piece.
                        for (int j = Math.Min(pi, si), top = Math.Max(pi, si); j <= top; j++)
                            (c.LinksByRow[j] ??= new List<LinkRoute>()).Add(route);
                    }
                }
                return c;
            }
        }

        /// <summary>
        /// One table column: header text, width in points, alignment and a selector that formats a
        /// row's cell text.
        /// </summary>
        private sealed class ColDef
        {
            public string Header = "";
            public float Width;
            public Align Align;
            public Func<SchedulePdfRow, string> Value = _ => "";
            public bool IsName;
        }

        private sealed class Segment
        {
            public DateTime From;
            public DateTime To;
            public string Label = "";
        }

        /// <summary>
        /// Horizontal extent of a row's bar in chart points. For milestones X0 equals X1, and the
        /// diamond is drawn around it.
        /// </summary>
        private sealed class BarGeom
        {
            public float X0;
            public float X1;
            public bool Milestone;
            public bool Summary;
            public bool Project;
        }

        /// <summary>
        /// A dependency route given as row indices. Its lines are horizontal from Sx to Xr in the
        /// source row, vertical along Xr, and end at Xe in the target row.
        /// </summary>
        private sealed class LinkRoute
        {
            public int From;
            public int To;
            public float Sx; // xuất phát từ cạnh
            public float Xr; // trục dọc
            public float Xe; // điểm đến
            public bool Critical;
        }

        /// <summary>
        /// One legend entry: a ready-made SVG swatch and a caption. An empty caption leaves the
        /// text cell blank.
        /// </summary>
        private sealed class LegendItem
        {
            public string Svg = "";
            public string Label = "";
        }

        private enum Align
        {
            Left,
            Center,
            Right
        }

        private enum TimeUnit
        {
            Day,
            Week,
            Month,
            Quarter,
            Year
        }

        // ----------- tiện ích -----------
        private static bool HasBaselineData(GanttTask t)
            => t.HasBaseline && t.BaselineFinish != DateTime.MinValue;

        /// <summary>
        /// Actual data counts only when an actual start exists and is on or before the status time.
        /// Later starts are ignored for display.
        /// </summary>
        private static bool HasActualData(GanttTask t, DateTime statusTime)
            => t.HasActualStart && t.ActualStart <= statusTime;

        /// <summary>
        /// Indent of 0.9 Fs per level. Negative (project) levels get none. For example, level 3 at
        /// Fs 6.5 is 17.55 points.
        /// </summary>
        private static float IndentOf(GanttTask t, Ctx c) => Math.Max(0, t.Level) * c.Fs * 0.9f;

        /// <summary>
        /// Line breaks become spaces so a name is measured and printed as one paragraph. Blank or
        /// null names give "".
        /// </summary>
        private static string CleanName(string? s) =>
            string.IsNullOrWhiteSpace(s) ? "" : s.Replace("\r", " ").Replace("\n", " ").Trim();

        // tối đa 6 dòng ghi chú, mỗi dòng tối đa 160 ký tự
        private static List<string> CleanNotes(string? notes)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(notes)) return list;
            // Carriage returns are removed and the text is split on line feeds. Blank lines are
            // skipped and don't count toward the six. Longer lines are cut to 157 characters plus
            // "...", which totals 160.
            foreach (var raw in notes.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.Length > 160) line = line.Substring(0, 157) + "...";
                list.Add(line);
                if (list.Count == 6) break;
            }
            return list;
        }

        /// <summary>
        /// Places the three x-coordinates of a link. Start-to-start and start-to-finish leave from
        /// the predecessor's start, the others from its finish. A milestone's start or finish point
        /// is pushed out by the diamond radius so the line begins at its tip.
        /// </summary>
        private static LinkRoute RouteLink(Ctx c, IReadOnlyList<SchedulePdfRow> rows, int pi, int si, DependencyType type, bool showCritical)
        {
            var from = c.Bars[pi];
            var to = c.Bars[si];
            float r = MilestoneR(c);
            bool fromStart = type == DependencyType.StartToStart || type == DependencyType.StartToFinish;
            bool toFinish = type == DependencyType.FinishToFinish || type == DependencyType.StartToFinish;
            float sx = fromStart ? (from.Milestone ? from.X0 - r : from.X0) : (from.Milestone ? from.X1 + r : from.X1);
            float xe;
            // The arrow lands 2.5 points inside the bar from the linked end, but never past the
            // bar's midpoint. On a milestone it lands on the centre.
            if (to.Milestone) xe = to.X0;
            else if (!toFinish) xe = Math.Min(to.X0 + 2.5f, (to.X0 + to.X1) / 2f);
            else xe = Math.Max(to.X1 - 2.5f, (to.X0 + to.X1) / 2f);
            float xr;
            // For a link leaving from the finish, the vertical runs at Xe if Xe is at least 2
            // points to the right of Sx; otherwise it runs 3 points to the right of Sx. Example:
            // X1 100, successor 150..200 gives Xe 152.5 = Xr. A successor starting at 90 gives Xe
            // 92.5 and Xr 103.
            if (!fromStart) xr = xe >= sx + 2f ? xe : sx + 3f;
            else xr = xe <= sx - 2f ? xe : sx - 3f;
            // A link is critical only when ShowCritical is on and both of its tasks are critical.
            return new LinkRoute
            {
                From = pi,
                To = si,
                Sx = sx,
                Xr = xr,
                Xe = xe,
                Critical = showCritical && rows[pi].Task.IsCritical && rows[si].Task.IsCritical
            };
        }

        // ----------- kích thước thanh -----------
        private static float TaskH(Ctx c) => c.Fs * 0.95f;
        private static float SummaryH(Ctx c) => c.Fs * 0.42f;
        private static float ProjectH(Ctx c) => c.Fs * 0.54f;
        private static float MilestoneR(Ctx c) => c.Fs * 0.5f;

        /// <summary>
        /// The task bar is centred vertically. When tracking, it is lifted 0.32 Fs to leave room
        /// for the strips beneath it.
        /// </summary>
        private static float TaskTop(Ctx c, float h)
            => h / 2f - TaskH(c) / 2f - (c.Tracking ? c.Fs * 0.32f : 0f);

        /// <summary>
        /// Summary bars sit 0.15 Fs above centre, leaving space for the end caps that hang below
        /// them.
        /// </summary>
        private static float SummaryTop(Ctx c, float h, bool project)
            => h / 2f - (project ? ProjectH(c) : SummaryH(c)) / 2f - c.Fs * 0.15f;

        /// <summary>
        /// The top and bottom of whatever the row draws. AppendLinkSegment uses it so arrow tips
        /// stop exactly at the bar edge.
        /// </summary>
        private static (float Top, float Bottom) BarEdges(Ctx c, BarGeom g, float h)
        {
            if (g.Milestone)
            {
                float r = MilestoneR(c);
                return (h / 2f - r, h / 2f + r);
            }
            if (g.Summary)
            {
                float sh = g.Project ? ProjectH(c) : SummaryH(c);
                float top = SummaryTop(c, h, g.Project);
                return (top, top + sh);
            }
            float taskTop = TaskTop(c, h);
            return (taskTop, taskTop + TaskH(c));
        }

        // ============================ NHÃN / ĐO CHỮ ============================
        // EstimateLines/FitText — ước lượng độ rộng theo đặc trưng ký tự (Arial), **bảo thủ** để không bị cắt chữ.

        private static string StripMarks(string s)
            => new string(s.Normalize(NormalizationForm.FormD).Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).Select(ch => ch == 'đ' ? 'd' : ch == 'Đ' ? 'D' : ch).ToArray());

        /// <summary>
        /// Approximate advance widths in em for a sans font. Text first goes through StripMarks,
        /// which decomposes it, drops combining marks and maps đ/Đ to d/D, so accented letters are
        /// measured as their base letters. Characters not in the table count as 0.62 em.
        /// </summary>
        private static float CharEm(char ch)
        {
            if (ch == ' ') return 0.278f;
            if (char.IsDigit(ch)) return 0.556f;
            if ("il.,:;|!'".IndexOf(ch) >= 0) return 0.25f;
            if ("jft/()[]-".IndexOf(ch) >= 0) return 0.31f;
            if (ch == 'r') return 0.34f;
            if (ch == 'm' || ch == 'w') return 0.82f;
            if (ch == 'M' || ch == 'W') return 0.92f;
            if (ch == 'I') return 0.29f;
            if (char.IsUpper(ch)) return 0.73f;
            if (char.IsLower(ch)) return 0.56f;
            return 0.62f;
        }

        /// <summary>
        /// Sum of em widths times the font size, plus 10% for bold. For example, "Tháng 5" is 3.804
        /// em, so at 5.2 points it measures 19.78.
        /// </summary>
        private static float TextWidth(string text, float size, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float w = 0f;
            string s = StripMarks(text);
            for (int k = 0; k < s.Length; k++)
            {
                char ch = s[k];
                w += CharEm(ch);
            }
            return w * size * (bold ? 1.1f : 1f);
        }

        /// <summary>
        /// Greedy word wrap at 94% of the width. If the usable width is no more than one font size,
        /// it only divides the total width. A word longer than a line starts a fresh line, takes
        /// ceil(word/max) lines, and its remainder carries on. Example: max 100, space 3, words 60,
        /// 30, 20 give 60, then 93, then a wrap, so 2 lines.
        /// </summary>
        private static int EstimateLines(string text, float size, bool bold, float width)
        {
            if (string.IsNullOrEmpty(text)) return 1;
            float max = width * 0.94f; // chừa biên để tránh tràn hàng
            if (max <= size) return Math.Max(1, (int)Math.Ceiling(TextWidth(text, size, bold) / Math.Max(1f, max)));
            float space = TextWidth(" ", size, bold);
            int lines = 1;
            float cur = 0f;
            foreach (var w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                float ww = TextWidth(w, size, bold);
                if (ww > max)
                {
                    if (cur > 0f) { lines++; cur = 0f; }
                    int extra = (int)Math.Ceiling(ww / max) - 1;
                    lines += extra;
                    cur = ww - extra * max;
                    continue;
                }
                if (cur <= 0f) cur = ww;
                else if (cur + space + ww <= max) cur += space + ww;
                else { lines++; cur = ww; }
            }
            return lines;
        }

        /// <summary>
        /// Keeps the text if it fits with the same 12% + 2 point margin the label code uses.
        /// Otherwise it drops one trailing character at a time, trims spaces and adds "…" until the
        /// text fits, and gives "" if even one character plus the ellipsis doesn't fit.
        /// </summary>
        private static string FitText(string text, float size, bool bold, float maxW)
        {
            if (TextWidth(text, size, bold) * 1.12f + 2f <= maxW) return text;
            string s = text;
            while (s.Length > 1)
            {
                s = s.Substring(0, s.Length - 1).TrimEnd();
                string cand = s + "…";
                if (TextWidth(cand, size, bold) * 1.12f + 2f <= maxW) return cand;
            }
            return "";
        }

        // chia trục thời gian thành các đoạn theo đơn vị
        private static List<Segment> BuildSegments(Ctx c, TimeUnit unit, bool isTop)
        {
            var list = new List<Segment>();
            DateTime cur = FloorTo(c.Origin, unit);
            int guard = 0;
            while (cur < c.End && guard++ < 20000)
            {
                DateTime next = NextOf(cur, unit);
                DateTime a = cur < c.Origin ? c.Origin : cur;
                DateTime b = next > c.End ? c.End : next;
                if ((b - a).TotalDays > 1e-6)
                {
                    float w = (float)((b - a).TotalDays * c.Ppd);
                    list.Add(new Segment { From = a, To = b, Label = PickLabel(LabelCandidates(cur, unit, isTop), c.FsSmall, w, isTop) });
                }
                cur = next;
            }
            return list;
        }

        /// <summary>
        /// Weeks floor to Monday: (dow + 6) % 7 days back, so Sunday goes back 6. Quarters floor to
        /// months 1, 4, 7 or 10; May gives ((4 / 3) × 3) + 1 = 4.
        /// </summary>
        private static DateTime FloorTo(DateTime d, TimeUnit u)
        {
            d = d.Date;
            switch (u)
            {
                case TimeUnit.Week: { int dow = (int)d.DayOfWeek; int back = (dow + 6) % 7; return d.AddDays(-back); }
                case TimeUnit.Month: return new DateTime(d.Year, d.Month, 1);
                case TimeUnit.Quarter: return new DateTime(d.Year, (((d.Month - 1) / 3) * 3) + 1, 1);
                case TimeUnit.Year: return new DateTime(d.Year, 1, 1);
                default: return d;
            }
        }

        private static DateTime NextOf(DateTime d, TimeUnit u) => u switch
        {
            TimeUnit.Week => d.AddDays(7),
            TimeUnit.Month => d.AddMonths(1),
            TimeUnit.Quarter => d.AddMonths(3),
            TimeUnit.Year => d.AddYears(1),
            _ => d.AddDays(1)
        };

        // Nhãn ưu tiên dạng dài ở bậc trên, dạng ngắn ở bậc dưới.
        private static string[] LabelCandidates(DateTime d, TimeUnit u, bool isTop)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (u)
            {
                case TimeUnit.Day:
                    return new[] { d.Day.ToString(inv) };
                case TimeUnit.Week:
                    return new[] { d.ToString("dd/MM", inv), d.ToString("dd", inv) };
                case TimeUnit.Month:
                    if (!isTop) return new[] { $"Tháng {d.Month}", $"T{d.Month}", $"{d.Month}" };
                    return new[] { $"Tháng {d.Month}/{d.Year}", $"T{d.Month}/{d.Year}", $"T{d.Month}/{d.Year % 100:00}", $"T{d.Month}" };
                case TimeUnit.Quarter:
                    int q = (d.Month - 1) / 3 + 1;
                    return new[] { $"Quý {q}/{d.Year}", $"Q{q}/{d.Year % 100:00}", $"Q{q}" };
                default:
                    return new[] { $"{d.Year}", d.ToString("yy", inv) };
            }
        }

        // Chọn dạng nhãn dài nhất vừa độ rộng đoạn; không vừa dạng nào thì để trống.
        private static string PickLabel(string[] candidates, float size, float segW, bool bold)
        {
            foreach (var s in candidates)
                if (TextWidth(s, size, bold) * 1.05f + 4f <= segW) return s;
            return "";
        }

        // ============================ LEGEND ============================

        private List<LegendItem> BuildLegendItems(SchedulePdfInput input, SchedulePdfOptions o, Ctx c)
        {
            var items = new List<LegendItem>();
            float fs = c.Fs;
            float sw = fs * 3.4f;
            float sh = fs * 1.5f;
            float mid = sh / 2f;
            float bh = TaskH(c);
            float top = mid - bh / 2f;

            string WrapSvg(string body)
                => $"<svg xmlns='http://www.w3.org/2000/svg' width='{F(sw)}' height='{F(sh)}' viewBox='0 0 {F(sw)} {F(sh)}'>{body}</svg>";

            void Add(string body, string label) => items.Add(new LegendItem { Svg = WrapSvg(body), Label = label });

            string Bar(string color, double pct, bool crit)
            {
                var sb = new StringBuilder();
                AppendTaskBar(sb, 1f, sw - 1f, top, bh, color, pct, crit);
                return sb.ToString();
            }

            string Arrow(string color, string width)
            {
                float ah = Math.Max(1.2f, fs * 0.22f);
                float xa = sw - 1f - ah * 1.6f;
                return $"<path d='M1 {F(mid)} L{F(xa)} {F(mid)}' stroke='{color}' stroke-width='{width}' fill='none'/>" +
                       $"<polygon points='{F(xa)},{F(mid - ah)} {F(xa)},{F(mid + ah)} {F(sw - 1f)},{F(mid)}' fill='{color}'/>";
            }

            var rows = input.Rows;
            // Plain tasks exclude summaries and milestones. The bar, progress and critical entries
            // depend only on them.
            var tasks = rows.Where(r => !r.Task.IsSummary && !r.Task.IsMilestone).ToList();
            var milestones = rows.Where(r => r.Task.IsMilestone).ToList();

            if (tasks.Count > 0)
            {
                // In status mode there is one entry per state present, in a fixed order. Completed
                // is drawn full and the rest empty. A separate progress entry appears only if some
                // task is partly done (above 0 and below 99.95).
                if (o.BarColor == ScheduleBarColorMode.Status)
                {
                    var states = new HashSet<PdfBarState>(tasks.Select(r => r.State));
                    foreach (var st in new[] { PdfBarState.Completed, PdfBarState.InProgress, PdfBarState.Behind, PdfBarState.Overdue, PdfBarState.NotStarted })
                    {
                        if (states.Contains(st))
                            Add(Bar(StatusColor(st), st == PdfBarState.Completed ? 100 : 0, false), StatusLabel(st));
                    }
                    if (tasks.Any(r => r.Task.PercentComplete > 0 && r.Task.PercentComplete < 99.95))
                        Add(Bar(StatusColor(PdfBarState.InProgress), 60, false), "Phần đã thực hiện (đậm)");
                }
                else
                {
                    // In other modes, up to five distinct row colours are compared
                    // case-insensitively. One colour, or Mono mode, gives a single "Công tác"
                    // entry; several give an unlabelled striped swatch with one stripe per colour.
                    var colors = tasks.Select(BaseColor).Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList();
                    if (colors.Count <= 1 || o.BarColor == ScheduleBarColorMode.Mono)
                    {
                        Add(Bar(colors.FirstOrDefault() ?? MonoColor, 0, false), "Công tác");
                    }
                    else
                    {
                        var sb = new StringBuilder();
                        float step = (sw - 2f) / colors.Count;
                        for (int n = 0; n < colors.Count; n++)
                            AppendTaskBar(sb, 1f + n * step + 0.4f, 1f + (n + 1) * step - 0.4f, top, bh, colors[n], 0, false);
                        Add(sb.ToString(), "");
                    }
                    if (tasks.Any(r => r.Task.PercentComplete > 0))
                        Add(Bar(colors.FirstOrDefault() ?? MonoColor, 60, false), "Phần đã thực hiện (đậm)");
                }

                // The critical swatch uses the first critical task's own colour, with the red
                // outline on top.
                if (o.ShowCritical && tasks.Any(r => r.Task.IsCritical))
                {
                    var critRow = tasks.First(r => r.Task.IsCritical);
                    Add(Bar(BaseColor(critRow), 0, true), "Công tác găng (viền đỏ)");
                }
            }

            // Summary and project swatches are shown half filled, and only when such rows exist.
            // Project rows are those with a negative level.
            if (rows.Any(r => r.Task.IsSummary && r.Task.Level >= 0))
            {
                var sb = new StringBuilder();
                AppendSummary(sb, 1f, sw - 1f, mid - SummaryH(c) / 2f - fs * 0.15f, SummaryH(c), fs, false, 50, false);
                Add(sb.ToString(), "");
            }

            if (rows.Any(r => r.Task.Level < 0))
            {
                var sb = new StringBuilder();
                AppendSummary(sb, 1f, sw - 1f, mid - ProjectH(c) / 2f - fs * 0.15f, ProjectH(c), fs, true, 50, false);
                Add(sb.ToString(), "");
            }

            if (milestones.Count > 0)
            {
                // In default mode, milestones may add two diamonds: orange when any milestone is
                // not completed and green when any is completed. Other modes add one diamond with
                // a caption.
                if (o.BarColor == ScheduleBarColorMode.Default)
                {
                    if (milestones.Any(r => r.State != PdfBarState.Completed))
                    {
                        var sb = new StringBuilder();
                        AppendMilestone(sb, sw / 2f, mid, MilestoneR(c), C_MILESTONE, false);
                        Add(sb.ToString(), "");
                    }
                    if (milestones.Any(r => r.State == PdfBarState.Completed))
                    {
                        var sb = new StringBuilder();
                        AppendMilestone(sb, sw / 2f, mid, MilestoneR(c), C_GREEN, false);
                        Add(sb.ToString(), "");
                    }
                }
                else
                {
                    var sb = new StringBuilder();
                    AppendMilestone(sb, sw / 2f, mid, MilestoneR(c), o.BarColor == ScheduleBarColorMode.Mono ? MONO_MILESTONE : C_MILESTONE, false);
                    Add(sb.ToString(), o.BarColor == ScheduleBarColorMode.Status ? "Mốc (màu theo trạng thái)" : "Mốc");
                }
            }

            // Normal and critical link arrows are listed separately, each only if at least one
            // such route exists.
            if (c.Links.Count > 0)
            {
                if (c.Links.Any(l => !l.Critical)) Add(Arrow(C_SLATE, "0.45"), "Liên kết");
                if (c.Links.Any(l => l.Critical)) Add(Arrow(C_RED, "0.6"), "Liên kết găng");
            }

            if (c.Tracking)
            {
                // Baseline and actual strips each appear only when tracking is on and at least one
                // plain task has that data.
                if (tasks.Any(r => HasBaselineData(r.Task)))
                    Add($"<rect x='1' y='{F(mid - fs * 0.1f)}' width='{F(sw - 2f)}' height='{F(fs * 0.2f)}' fill='{C_SLATE}'/>", "Kế hoạch gốc (Baseline)");
                if (tasks.Any(r => HasActualData(r.Task, c.StatusTime)))
                    Add($"<rect x='1' y='{F(mid - fs * 0.08f)}' width='{F(sw - 2f)}' height='{F(fs * 0.16f)}' fill='{C_ACTUAL}'/>", "Thực tế");
            }

            // Status and today entries follow the same visibility as the chart lines, so they
            // appear only when the line was placed inside the chart.
            if (c.StatusX > 0f)
                Add($"<line x1='{F(sw / 2f)}' y1='0' x2='{F(sw / 2f)}' y2='{F(sh)}' stroke='{C_RED}' stroke-width='0.9'/>", $"Ngày báo cáo {input.StatusDate:dd/MM/yyyy}");
            if (c.TodayX > 0f)
                Add($"<line x1='{F(sw / 2f)}' y1='0' x2='{F(sw / 2f)}' y2='{F(sh)}' stroke='{C_TODAY}' stroke-width='0.7' stroke-dasharray='2,1.5'/>", $"Hôm nay {input.Today:dd/MM/yyyy}");
            if (c.NonWork.Count > 0)
                Add($"<rect x='1' y='0.5' width='{F(sw - 2f)}' height='{F(sh - 1f)}' fill='{C_NONWORK}' stroke='{C_LINE_MONTH}' stroke-width='0.3'/>", "Ngày nghỉ");

            return items;
        }

        /// <summary>
        /// Lays items out column by column, at most three per column. Example: 7 items give 3 per
        /// column and 3 columns, and idx = column × 3 + row, so the last column holds item 6 and
        /// two pairs of empty cells. Each legend column is a fixed swatch column plus a relative
        /// caption column.
        /// </summary>
        private void RenderLegendGrid(IContainer container, List<LegendItem> items, Ctx c, float fsL)
        {
            if (items.Count == 0) return;
            int perCol = items.Count <= 3 ? items.Count : 3;
            int cols = (int)Math.Ceiling(items.Count / (double)perCol);
            float sw = c.Fs * 3.4f;
            float sh = c.Fs * 1.5f;
            container.Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    for (int k = 0; k < cols; k++) { cd.ConstantColumn(sw + c.Fs * 0.6f); cd.RelativeColumn(); }
                });
                for (int r = 0; r < perCol; r++)
                    for (int cidx = 0; cidx < cols; cidx++)
                    {
                        int idx = cidx * perCol + r;
                        if (idx < items.Count)
                        {
                            var item = items[idx];
                            t.Cell().PaddingVertical(c.Fs * 0.15f).PaddingRight(c.Fs * 0.6f).AlignMiddle()
                                .Height(sh)
                                .Svg(item.Svg).FitArea();
                            t.Cell().PaddingRight(c.Fs * 0.8f).AlignMiddle().Text(item.Label).FontSize(fsL).FontColor(COLOR_TEXT).LineHeight(1.1f);
                        }
                        else
                        {
                            // Empty cells keep the table's automatic cell placement aligned with
                            // the intended row and column.
                            t.Cell();
                            t.Cell();
                        }
                    }
            });
        }

        /// <summary>
        /// Footer version: an optional logo on the left at 15% width, the legend grid in the middle
        /// and notes on the right at 24%. Its height equals three swatch rows. Because Export
        /// places it in the page footer, it appears on every page.
        /// </summary>
        private void RenderLegendBand(IContainer container, List<LegendItem> items, List<string> notes, Ctx c)
        {
            float fsL = c.FsSmall * 1.02f;
            float pad = c.Fs * 0.6f;
            float bandH = 3 * (c.Fs * 1.5f + c.Fs * 0.3f);
            float logoW = c.InnerW * 0.15f;
            float notesW = c.InnerW * 0.24f;
            container.Border(0.7f).BorderColor(COLOR_FRAME).Row(row =>
            {
                if (c.LegendLogo != null)
                    row.ConstantItem(logoW).BorderRight(0.7f).BorderColor(COLOR_FRAME)
                        .Padding(pad).Height(bandH).AlignMiddle().AlignCenter().Image(c.LegendLogo!).FitArea();

                row.RelativeItem().Padding(pad).MinHeight(bandH).Column(col =>
                {
                    if (items.Count > 0) col.Item().Element(e => RenderLegendGrid(e, items, c, fsL));
                });

                if (notes.Count > 0)
                {
                    row.ConstantItem(notesW).BorderLeft(0.7f).BorderColor(COLOR_FRAME).Padding(pad).Column(col =>
                    {
                        col.Item().PaddingBottom(c.Fs * 0.2f).Text("Ghi chú").Bold().FontSize(fsL).FontColor(COLOR_TITLE);
                        foreach (var n in notes)
                            col.Item().Text(n).FontSize(fsL).FontColor(COLOR_TEXT).LineHeight(1.15f);
                    });
                }
            });
        }

        /// <summary>
        /// End-of-content version: a framed "Chú giải" block with the notes below the grid. Export
        /// calls it only when there are legend items.
        /// </summary>
        private void RenderLegendBlock(IContainer container, List<LegendItem> items, List<string> notes, Ctx c)
        {
            float fsL = c.FsSmall * 1.02f;
            container.Column(col =>
            {
                col.Item().Border(0.5f).BorderColor(COLOR_BORDER).Padding(c.Fs * 0.6f).Column(inner =>
                {
                    inner.Item().PaddingBottom(c.Fs * 0.3f).Text("Chú giải").Bold().FontColor(COLOR_TITLE);
                    inner.Item().Element(e => RenderLegendGrid(e, items, c, fsL));
                    if (notes.Count > 0)
                    {
                        inner.Item().PaddingTop(c.Fs * 0.5f).Text("Ghi chú").Bold().FontSize(fsL).FontColor(COLOR_TITLE);
                        foreach (var n in notes) inner.Item().Text(n).FontSize(fsL).LineHeight(1.15f);
                    }
                });
            });
        }

        // ============================ QUẢN LÝ XUẤT FILE ============================

        public void Export(string filePath, SchedulePdfInput input, PdfExportSettings? settings, SchedulePdfOptions options)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (input.Rows.Count == 0) throw new InvalidOperationException("Tiến độ chưa có công tác nào để in.");

            // Sets the QuestPDF community licence globally on every call, before any document is
            // built.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            var c = Ctx.Build(input, options);

            // Custom header and footer are used only when settings exist and at least one of their
            // text fields is not blank.
            bool hasCustomHeader = settings != null && HasCustomHeader(settings);
            bool hasCustomFooter = settings != null && HasCustomFooter(settings);
            // Watermark bytes are read only when the settings ask for a logo. A missing or
            // unreadable file gives null, and no watermark is drawn.
            byte[]? watermark = TryReadFile(settings?.UseLogo == true ? settings.LogoFilePath : null);
            c.LeftLogo = TryLoadImage(options.LeftLogoPath);
            c.RightLogo = TryLoadImage(options.RightLogoPath);
            c.LegendLogo = TryLoadImage(options.LegendLogoPath);

            var legend = BuildLegendItems(input, options, c);
            var notes = CleanNotes(options.Notes);
            // The footer band is used in PageFooter mode when there is anything to show: legend
            // items, notes or a legend logo.
            bool footerBand = options.Legend == ScheduleLegendMode.PageFooter && (legend.Count > 0 || notes.Count > 0 || c.LegendLogo != null);

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(c.Page);
                    page.Margin(c.Margin);
                    page.DefaultTextStyle(x => x.FontFamily(FONT_FAMILY).FontSize(c.Fs).LineHeight(1.2f).FontColor(COLOR_TEXT));

                    // The frame lies in the background layer, inset to 45% of the margin, so it
                    // surrounds the header, content and footer.
                    if (options.ShowFrame)
                        page.Background().Padding(c.Margin * 0.45f).Border(0.9f).BorderColor(COLOR_FRAME);

                    // The watermark is drawn in the foreground, over the table. Its faintness
                    // comes from the alpha baked into the image.
                    if (watermark != null && settings != null)
                        page.Foreground().Element(fg => RenderWatermark(fg, watermark, settings, c));

                    if (hasCustomHeader)
                        page.Header().Element(h => RenderCustomHeader(h, settings!, c));
                    else
                        page.Header().Element(h => RenderDefaultHeader(h, input, c));

                    // The legend band stacks above the page-number footer in the same footer area.
                    page.Footer().Column(col =>
                    {
                        if (footerBand)
                            col.Item().PaddingBottom(c.Fs * 0.4f).Element(e => RenderLegendBand(e, legend, notes, c));
                        col.Item().Element(f => RenderFooter(f, settings, hasCustomFooter, c));
                    });

                    page.Content().PaddingTop(c.Fs * 0.6f).Column(col =>
                    {
                        col.Item().Element(e => RenderTitleBlock(e, input, options, c));
                        col.Item().PaddingTop(c.Fs * 0.8f).Element(e => RenderTable(e, input, options, c));
                        // ShowEntire keeps the end legend in one piece; if it doesn't fit on the
                        // current page it moves to the next.
                        if (options.Legend == ScheduleLegendMode.End && legend.Count > 0)
                            col.Item().PaddingTop(c.Fs * 0.9f).ShowEntire().Element(e => RenderLegendBlock(e, legend, notes, c));
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// The start, finish and working-day count come from non-summary rows, or from all rows if
        /// every row is a summary. The day count is from the calendar's WorkDays. When either logo
        /// exists, both logo slots are reserved so the title stays centred.
        /// </summary>
        private void RenderTitleBlock(IContainer container, SchedulePdfInput input, SchedulePdfOptions o, Ctx c)
        {
            string title = string.IsNullOrWhiteSpace(o.Title) ? "TIẾN ĐỘ THI CÔNG" : o.Title.Trim();
            string subtitle = o.Subtitle?.Trim() ?? "";

            var acts = input.Rows.Select(r => r.Task).Where(t => !t.IsSummary).ToList();
            if (acts.Count == 0) acts = input.Rows.Select(r => r.Task).ToList();
            var minStart = acts.Min(t => t.Start);
            var maxFinish = acts.Max(t => t.Finish);
            int duration = c.Cal.WorkDays(minStart, maxFinish);

            string info = $"Khởi công: {minStart:dd/MM/yyyy}   •   Hoàn thành: {maxFinish:dd/MM/yyyy}   •   Thời gian thực hiện: {duration} ngày";
            if (o.ShowStatusLine)
                info += $"   •   Ngày báo cáo: {input.StatusDate:dd/MM/yyyy}";

            bool hasLogo = c.LeftLogo != null || c.RightLogo != null;
            float logoH = c.TitleSize * 3.4f;
            float logoW = c.InnerW * 0.14f;
            container.Row(row =>
            {
                if (hasLogo)
                {
                    row.ConstantItem(logoW).Height(logoH).Element(e =>
                    {
                        if (c.LeftLogo != null)
                            e.AlignLeft().AlignMiddle().Image(c.LeftLogo!).FitArea();
                    });
                }

                row.RelativeItem().AlignMiddle().Column(col =>
                {
                    col.Item().AlignCenter().Text(title).Bold().FontSize(c.TitleSize).FontColor(COLOR_TITLE).LineHeight(1.15f);
                    if (subtitle.Length > 0)
                        col.Item().PaddingTop(c.Fs * 0.2f).AlignCenter().Text(subtitle).SemiBold().FontSize(c.TitleSize * 0.6f).FontColor(COLOR_TITLE);
                    col.Item().PaddingTop(c.Fs * 0.3f).AlignCenter().Text(info).FontSize(c.FsSmall * 1.1f).FontColor(COLOR_MUTED);
                });

                if (hasLogo)
                {
                    row.ConstantItem(logoW).Height(logoH).Element(e =>
                    {
                        if (c.RightLogo != null)
                            e.AlignRight().AlignMiddle().Image(c.RightLogo!).FitArea();
                    });
                }
            });
        }

        /// <summary>
        /// One constant column per table column plus the Gantt column of width GanttW. Header cells
        /// span two rows, so the top and bottom tiers stack in the Gantt column.
        /// </summary>
        private void RenderTable(IContainer container, SchedulePdfInput input, SchedulePdfOptions o, Ctx c)
        {
            var rows = input.Rows;
            container.Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    foreach (var cd2 in c.Cols) cd.ConstantColumn(cd2.Width);
                    cd.ConstantColumn(c.GanttW);
                });

                t.Header(h =>
                {
                    foreach (var cd in c.Cols)
                        h.Cell().RowSpan(2).Background(COLOR_HEAD_BG).Border(0.4f).BorderColor(COLOR_BORDER)
                            .PaddingHorizontal(c.PadH).PaddingVertical(c.Fs * 0.2f)
                            .AlignCenter().AlignMiddle()
                            .Text(cd.Header).Bold().FontColor(COLOR_TITLE);
                    h.Cell().Element(e => RenderTier(e, c.TopTier, c, bold: true));
                    h.Cell().Element(e => RenderTier(e, c.BottomTier, c, bold: false));
                });

                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    var task = row.Task;
                    // Project rows get the darker background and summaries the lighter one. Both
                    // print bold in the summary colour.
                    string? rowBg = task.Level < 0 ? C_ROW_PROJECT : task.IsSummary ? C_ROW_SUMMARY : null;
                    bool strong = task.IsSummary;
                    int rowIndex = i;

                    foreach (var cd in c.Cols)
                    {
                        IContainer cell = t.Cell();
                        if (rowBg != null) cell = cell.Background(rowBg);
                        cell = cell.BorderBottom(0.3f).BorderRight(0.3f);
                        // Only the first column draws a left border. Each other cell's left edge
                        // is the previous cell's right border.
                        if (cd == c.Cols[0]) cell = cell.BorderLeft(0.3f);
                        cell = cell.BorderColor(COLOR_BORDER);
                        // The name column adds the level indent to its left padding, so its text
                        // starts at the same offset EstimateLines assumed.
                        if (cd.IsName) cell = cell.PaddingLeft(c.PadH + IndentOf(task, c)).PaddingRight(c.PadH);
                        else cell = cell.PaddingHorizontal(c.PadH);

                        IContainer aligned = cd.Align switch
                        {
                            Align.Center => cell.AlignCenter().AlignMiddle(),
                            Align.Right => cell.AlignRight().AlignMiddle(),
                            _ => cell.AlignLeft().AlignMiddle()
                        };
                        var tb = aligned.Text(cd.Value(row) ?? "");
                        if (strong) tb.Bold();
                        if (task.IsSummary) tb.FontColor(C_BELTARIX);
                    }

                    // rowIndex is a per-iteration copy of i, so the lambda keeps this row's index
                    // instead of the shared loop variable.
                    IContainer glop = t.Cell();
                    if (rowBg != null) glop = glop.Background(rowBg);
                    glop = glop.BorderBottom(0.3f).BorderRight(0.3f).BorderColor(COLOR_BORDER);
                    glop.Element(e => RenderGanttCell(e, rowIndex, input, o, c));
                }
            });
        }

        /// <summary>
        /// Each segment becomes a relative item weighted by its length in days. Since the segments
        /// cover Origin..End, the tier cells line up with the chart's day scale.
        /// </summary>
        private void RenderTier(IContainer container, List<Segment> segs, Ctx c, bool bold)
        {
            container.Background(COLOR_TIER_BG).Border(0.4f).BorderColor(COLOR_BORDER).MinHeight(c.TierH).Row(row =>
            {
                foreach (var seg in segs)
                {
                    var w = (float)(seg.To - seg.From).TotalDays;
                    if (w <= 0) continue;
                    var cell = row.RelativeItem(w).BorderLeft(0.3f).BorderColor(COLOR_BORDER).AlignCenter().AlignMiddle();
                    if (seg.Label.Length > 0)
                    {
                        var tb = cell.Text(seg.Label).FontSize(c.FsSmall).FontColor(COLOR_TITLE).LineHeight(1.1f);
                        if (bold) tb.SemiBold();
                    }
                }
            });
        }

        /// <summary>
        /// Puts the row's SVG in the main layer at the row height. Text labels are extra layers
        /// shifted right by chart-coordinate padding. With no-label mode only the SVG is drawn.
        /// </summary>
        private void RenderGanttCell(IContainer container, int i, SchedulePdfInput input, SchedulePdfOptions o, Ctx c)
        {
            float h = c.RowH[i];
            var svg = BuildRowSvg(i, h, input, o, c);
            var row = input.Rows[i];
            var t = row.Task;
            var g = c.Bars[i];

            container.Layers(layers =>
            {
                layers.PrimaryLayer().Height(h).Svg(svg).FitArea();
                if (o.BarLabels == ScheduleBarLabelMode.None) return;

                float fsL = c.FsSmall * 0.92f;
                float r = MilestoneR(c);

                // Dates mode puts the start date just left of the bar if it fits past the chart's
                // left edge. The finish date goes just right of the bar if it ends before the
                // right edge; a milestone shows only its date on the right, past the diamond tip.
                if (o.BarLabels == ScheduleBarLabelMode.DatePercent)
                {
                    float gap = 1.5f;
                    float leftX = g.Milestone ? g.X1 + r : g.X1;
                    if (!g.Milestone)
                    {
                        string sText = t.StartDate.ToString("dd/MM", CultureInfo.InvariantCulture);
                        float sw = TextWidth(sText, fsL, false) * 1.25f + 2f;
                        float cell = g.X0 - gap - sw;
                        if (cell >= 0 && g.X0 <= c.GanttW)
                            layers.Layer().PaddingLeft(cell).AlignMiddle().AlignLeft().Width(sw).AlignRight()
                                .Text(sText).FontSize(fsL).FontColor(COLOR_MUTED).LineHeight(1.1f);
                    }
                    string fText = (g.Milestone ? t.StartDate : t.FinishDate).ToString("dd/MM", CultureInfo.InvariantCulture);
                    float fw = TextWidth(fText, fsL, false) * 1.25f + 2f;
                    float fCell = leftX + gap;
                    if (fCell >= 0 && fCell + fw <= c.GanttW - 1f)
                        layers.Layer().PaddingLeft(fCell).AlignMiddle().AlignLeft().Width(fw)
                            .Text(fText).FontSize(fsL).FontColor(COLOR_MUTED).LineHeight(1.1f);
                }
                else // NamePercent
                {
                    float gap = 1.5f;
                    float leftX = g.Milestone ? g.X1 + r : g.X1;
                    float nameX = leftX + gap * 1.5f;
                    float room = c.GanttW - 1f - nameX;
                    // The name label needs at least 4 Fs of room to the right of the bar, or it is
                    // skipped.
                    if (nameX < 0 || room < c.Fs * 4f) return;
                    double pct = Math.Clamp(t.PercentComplete, 0, 100);
                    var nameC = CleanName(t.Name);
                    string extra;
                    // Milestones show their date, summaries always show their percent, and tasks
                    // show the percent only when it is above zero. The overdue note applies only
                    // to non-summary rows.
                    if (g.Milestone) extra = "  " + t.StartDate.ToString("dd/MM", CultureInfo.InvariantCulture);
                    else if (g.Summary) extra = $"  {pct:0}%";
                    else extra = pct > 0 ? $"  {pct:0}%" : "";
                    string late = row.OverdueDays > 0 && !g.Summary ? $"  · quá hạn {row.OverdueDays} ngày" : "";
                    bool nameBold = g.Summary || g.Milestone;

                    float LabelWidth(string n, string e, string l) => TextWidth(n, fsL, nameBold) + TextWidth(e + l, fsL, false);
                    // The overdue note is dropped first. If the label still doesn't fit, the name
                    // is truncated into whatever room the extra text leaves, or dropped if that
                    // room is under 2 Fs.
                    if (LabelWidth(nameC, extra, late) * 1.12f + 2f > room) late = "";
                    if (LabelWidth(nameC, extra, late) * 1.12f + 2f > room)
                    {
                        float w = room - (TextWidth(extra, fsL, false) * 1.12f + 2f);
                        nameC = w > c.Fs * 2f ? FitText(nameC, fsL, nameBold, w) : "";
                    }
                    if (nameC.Length == 0 && extra.Length == 0) return;
                    float blockW = Math.Min(room, LabelWidth(nameC, extra, late) * 1.12f + 2f);
                    string nameColor = g.Summary ? C_BELTARIX : COLOR_TEXT;
                    // The extra text turns green only for fully complete plain tasks.
                    string extraColor = !g.Summary && !g.Milestone && pct >= 99.95 ? C_GREEN : COLOR_MUTED;

                    layers.Layer().PaddingLeft(nameX).AlignMiddle().AlignLeft().Width(blockW).Text(text =>
                    {
                        text.DefaultTextStyle(x => x.FontSize(fsL).LineHeight(1.1f));
                        var n = text.Span(nameC).FontColor(nameColor);
                        if (nameBold) n.SemiBold();
                        if (extra.Length > 0) text.Span(extra).FontColor(extraColor);
                        if (late.Length > 0) text.Span(late).FontColor(C_RED);
                    });
                }
            });
        }

        // ============================ SVG THEO HÀNG ============================

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds one row's SVG in chart points, with viewBox equal to its size. Later elements
        /// cover earlier ones: non-working shading, day/week/month lines, today and status lines,
        /// then the bar, then any link pieces on top. Numbers are written with invariant culture
        /// and at most two decimals.
        /// </summary>
        private string BuildRowSvg(int i, float h, SchedulePdfInput input, SchedulePdfOptions o, Ctx c)
        {
            float w = c.GanttW;
            var row = input.Rows[i];
            var t = row.Task;
            var g = c.Bars[i];
            // Critical styling needs both the option and the task flag.
            bool crit = o.ShowCritical && t.IsCritical;

            var sb = new StringBuilder(1024);
            sb.Append("<svg xmlns='http://www.w3.org/2000/svg' width='").Append(F(w)).Append("' height='").Append(F(h)).Append("' viewBox='0 0 ").Append(F(w)).Append(' ').Append(F(h)).Append("'>");

            // ------ nền ------
            foreach ((float X, float W) nw in c.NonWork) // ngày không làm việc tô xám
                Rect(sb, nw.X, 0, nw.W, h, C_NONWORK, null, 0, 0);

            AppendLines(sb, c.DayX, h, C_LINE_DAY, "0.25");
            AppendLines(sb, c.WeekX, h, C_LINE_WEEK, "0.3");
            AppendLines(sb, c.MonthX, h, C_LINE_MONTH, "0.4");

            if (c.TodayX > 0f)
                sb.Append("<line x1='").Append(F(c.TodayX)).Append("' y1='0' x2='").Append(F(c.TodayX)).Append("' y2='").Append(F(h)).Append("' stroke='").Append(C_TODAY).Append("' stroke-width='0.5' stroke-dasharray='2,1.5'/>");
            if (c.StatusX > 0f)
                sb.Append("<line x1='").Append(F(c.StatusX)).Append("' y1='0' x2='").Append(F(c.StatusX)).Append("' y2='").Append(F(h)).Append("' stroke='").Append(C_RED).Append("' stroke-width='0.7'/>");

            // ------ thanh ------
            if (g.Milestone)
            {
                string mc = MilestoneColor(row, o);
                AppendMilestone(sb, g.X0, h / 2f, MilestoneR(c), mc, crit);
            }
            else if (g.Summary)
            {
                float th = g.Project ? ProjectH(c) : SummaryH(c);
                AppendSummary(sb, g.X0, g.X1, SummaryTop(c, h, g.Project), th, c.Fs, g.Project, t.PercentComplete, crit);
            }
            else
            {
                float top = TaskTop(c, h);
                float bh = TaskH(c);

                // hàng-thanh Baseline (thanh mảnh xám dưới thanh chính) và Thực tế (thanh đậm ngay dưới Baseline)
                if (c.Tracking)
                {
                    // The tracking strips start 0.12 Fs below the main bar: a thin baseline strip
                    // and a thicker actual strip 0.27 Fs lower. Both are at least 1 point wide.
                    float trkTop = top + bh + c.Fs * 0.12f;
                    if (HasBaselineData(t))
                    {
                        float bx0 = c.X(t.BaselineStart);
                        float bx1 = Math.Max(bx0 + 1f, c.X(t.BaselineFinish));
                        Rect(sb, bx0, trkTop, bx1 - bx0, c.Fs * 0.2f, C_SLATE, null, 0, 0);
                    }
                    if (HasActualData(t, c.StatusTime))
                    {
                        float ax0 = c.X(t.ActualStart);
                        // Actual work without a finish runs to the status time. The closing tick
                        // then marks that the work is still open.
                        DateTime af = t.HasActualFinish ? t.ActualFinish : (c.StatusTime > t.ActualStart ? c.StatusTime : t.ActualStart);
                        float ax1 = Math.Max(ax0 + 1f, c.X(af));
                        float yTicky = trkTop + c.Fs * 0.27f;
                        Rect(sb, ax0, yTicky, ax1 - ax0, c.Fs * 0.16f, C_ACTUAL, null, 0, 0);
                        if (!t.HasActualFinish) // vạch cuối — công tác chưa kết thúc thực tế
                            Rect(sb, ax1 - 0.6f, yTicky - c.Fs * 0.07f, 0.9f, c.Fs * 0.3f, C_ACTUAL, null, 0, 0);
                    }
                }

                // thanh chính — vẽ sau cùng
                AppendTaskBar(sb, g.X0, g.X1, top, bh, BaseColor(row), t.PercentComplete, crit);
            }

            // ------ đường phụ thuộc (vẽ phía trên thanh chính) ------
            var segs = c.LinksByRow.Length > i ? c.LinksByRow[i] : null;
            if (segs != null)
                foreach (var lk in segs)
                    AppendLinkSegment(sb, lk, i, h, c);

            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// A row colour must be exact #RRGGBB; anything else falls back to MonoColor.
        /// </summary>
        private static string BaseColor(SchedulePdfRow row)
            => IsHex(row.Color) ? row.Color! : MonoColor;

        /// <summary>
        /// Milestone colour depends on the mode: the state colour in status mode, a dark slate in
        /// mono mode, and otherwise green when complete or orange when not.
        /// </summary>
        private static string MilestoneColor(SchedulePdfRow row, SchedulePdfOptions o)
            => o.BarColor switch
            {
                ScheduleBarColorMode.Status => StatusColor(row.State),
                ScheduleBarColorMode.Mono => MONO_MILESTONE,
                _ => row.State == PdfBarState.Completed ? C_GREEN : C_MILESTONE
            };

        /// <summary>
        /// Lines share one group so the stroke is written once. Nothing is emitted for an empty
        /// list.
        /// </summary>
        private static void AppendLines(StringBuilder sb, List<float> xs, float h, string color, string width)
        {
            if (xs.Count == 0) return;
            sb.Append("<g stroke='").Append(color).Append("' stroke-width='").Append(width).Append("'>");
            foreach (float x in xs) sb.Append("<line x1='").Append(F(x)).Append("' y1='0' x2='").Append(F(x)).Append("' y2='").Append(F(h)).Append("'/>");
            sb.Append("</g>");
        }

        /// <summary>
        /// Width and height are held at 0.1 or more so empty shapes still draw. Corner radius
        /// appears only when positive, and a "none" fill without a stroke is given stroke none
        /// explicitly.
        /// </summary>
        private static void Rect(StringBuilder sb, float x, float y, float w, float h, string fill, string? stroke, float sw, float rx, string? fillOpacity = null)
        {
            sb.Append("<rect x='").Append(F(x)).Append("' y='").Append(F(y)).Append("' width='").Append(F(Math.Max(0.1f, w))).Append("' height='").Append(F(Math.Max(0.1f, h))).Append('\'');
            if (rx > 0) sb.Append(" rx='").Append(F(rx)).Append('\'');
            sb.Append(" fill='").Append(fill).Append('\'');
            if (fillOpacity != null) sb.Append(" fill-opacity='").Append(fillOpacity).Append('\'');
            if (stroke != null) sb.Append(" stroke='").Append(stroke).Append("' stroke-width='").Append(F(sw)).Append('\'');
            else if (fill == "none") sb.Append(" stroke='none'");
            sb.Append("/>");
        }

        /// <summary>
        /// The track is the base colour blended 70% toward white. Its outline is 18% darker, except
        /// on critical bars, which get a red outline on top instead. Progress fills its share of
        /// the width, with the corner radius capped at half the fill. Example: w 40 at 25% gives a
        /// 10-point fill.
        /// </summary>
        private static void AppendTaskBar(StringBuilder sb, float x0, float x1, float top, float bh, string baseHex, double percent, bool crit)
        {
            float w = Math.Max(1.2f, x1 - x0);
            float r = Math.Min(1.4f, bh * 0.22f);
            string trackFill = Blend(baseHex, "#FFFFFF", 0.7); // thân thanh nhạt hơn
            string outline = Blend(baseHex, "#000000", 0.18);
            Rect(sb, x0, top, w, bh, trackFill, crit ? null : outline, 0.35f, r);

            double p = Math.Clamp(percent, 0, 100);
            if (p >= 99.95) Rect(sb, x0, top, w, bh, baseHex, null, 0, r);
            else if (p > 0) Rect(sb, x0, top, (float)(w * p / 100), bh, baseHex, null, 0, Math.Min(r, (float)(w * p / 200)));

            if (crit) Rect(sb, x0, top, w, bh, "none", C_RED, 0.9f, r);
        }

        /// <summary>
        /// The full bar is drawn in the summary colour at 40% opacity, with the done share solid.
        /// Each end gets a cap polygon that drops tailH below the bar. Cap width is w/2 held
        /// between 0.22 and 0.45 Fs; at Fs 6.5, w 2 gives 1.43 and w 100 gives 2.925.
        /// </summary>
        private static void AppendSummary(StringBuilder sb, float x0, float x1, float top, float sh, float fs, bool project, double percent, bool crit)
        {
            float w = Math.Max(1.2f, x1 - x0);
            // nền mờ
            Rect(sb, x0, top, w, sh, C_BELTARIX, null, 0, 0, "0.4");
            double p = Math.Clamp(percent, 0, 100);
            if (p > 0) Rect(sb, x0, top, (float)(w * p / 100), sh, C_BELTARIX, null, 0, 0);
            // mũi nhọn hai đầu mút
            float cap = Math.Min(fs * 0.45f, Math.Max(fs * 0.22f, w / 2));
            float tailH = fs * (project ? 0.45f : 0.38f);
            sb.Append("<polygon points='").Append(F(x0)).Append(',').Append(F(top)).Append(' ').Append(F(x0 + cap)).Append(',').Append(F(top)).Append(' ').Append(F(x0 + cap)).Append(',').Append(F(top + sh)).Append(' ').Append(F(x0)).Append(',').Append(F(top + sh + tailH)).Append("' fill='").Append(C_BELTARIX).Append("'/>");
            sb.Append("<polygon points='").Append(F(x1)).Append(',').Append(F(top)).Append(' ').Append(F(x1 - cap)).Append(',').Append(F(top)).Append(' ').Append(F(x1 - cap)).Append(',').Append(F(top + sh)).Append(' ').Append(F(x1)).Append(',').Append(F(top + sh + tailH)).Append("' fill='").Append(C_BELTARIX).Append("'/>");
            if (crit) Rect(sb, x0, top, w, sh, "none", C_RED, 0.8f, 0);
        }

        /// <summary>
        /// A diamond of radius r around the centre, outlined in red when critical, otherwise in its
        /// own colour darkened by 20%.
        /// </summary>
        private static void AppendMilestone(StringBuilder sb, float cx, float cy, float r, string color, bool crit)
        {
            sb.Append("<polygon points='")
              .Append(F(cx)).Append(',').Append(F(cy - r)).Append(' ')
              .Append(F(cx + r)).Append(',').Append(F(cy)).Append(' ')
              .Append(F(cx)).Append(',').Append(F(cy + r)).Append(' ')
              .Append(F(cx - r)).Append(',').Append(F(cy))
              .Append("' fill='").Append(color)
              .Append("' stroke='").Append(crit ? C_RED : Blend(color, "#000000", 0.2))
              .Append("' stroke-width='").Append(crit ? "0.9" : "0.35").Append("'/>");
        }

        /// <summary>
        /// Draws this row's share of a route; down means the successor lies below. The source row
        /// goes from Sx across to Xr, then to its top or bottom edge. Middle rows draw a full
        /// vertical at Xr. The target row draws the rest.
        /// </summary>
        private void AppendLinkSegment(StringBuilder sb, LinkRoute lk, int i, float h, Ctx c)
        {
            bool down = lk.To > lk.From;
            string color = lk.Critical ? C_RED : C_SLATE;
            string width = lk.Critical ? "0.6" : "0.45";
            float mid = h / 2f;
            var path = new StringBuilder(96);

            if (i == lk.From)
            {
                // hàng nguồn: ngang ra trục rẽ rồi dọc tới mép hàng
                float yEdge = down ? h : 0f;
                path.Append("M").Append(F(lk.Sx)).Append(' ').Append(F(mid))
                    .Append(" L").Append(F(lk.Xr)).Append(' ').Append(F(mid))
                    .Append(" L").Append(F(lk.Xr)).Append(' ').Append(F(yEdge));
            }
            else if (i != lk.To)
            {
                // hàng trung gian: chỉ đoạn dọc
                path.Append("M").Append(F(lk.Xr)).Append(" 0 L").Append(F(lk.Xr)).Append(' ').Append(F(h));
            }
            else
            {
                // hàng đích: tới thanh kèm mũi tên
                var (barTop, barBottom) = BarEdges(c, c.Bars[i], h);
                float ah = Math.Max(1.2f, c.Fs * 0.22f);
                float arrowLen = ah * 1.6f;
                float yIn = down ? 0f : h;
                float yTip = down ? barTop : barBottom;
                float yBase = down ? yTip - arrowLen : yTip + arrowLen;
                // When Xr equals Xe the line drops straight to the arrow base. Otherwise it jogs
                // across near the row edge, at 40% of the gap to the bar held within 0.6..2.5,
                // then drops at Xe.
                if (Math.Abs(lk.Xr - lk.Xe) < 0.01f)
                {
                    path.Append("M").Append(F(lk.Xe)).Append(' ').Append(F(yIn))
                        .Append(" L").Append(F(lk.Xe)).Append(' ').Append(F(yBase));
                }
                else
                {
                    float room = down ? barTop : h - barBottom;
                    float jog = Math.Min(2.5f, Math.Max(0.6f, room * 0.4f));
                    float yJog = down ? jog : h - jog;
                    path.Append("M").Append(F(lk.Xr)).Append(' ').Append(F(yIn))
                        .Append(" L").Append(F(lk.Xr)).Append(' ').Append(F(yJog))
                        .Append(" L").Append(F(lk.Xe)).Append(' ').Append(F(yJog))
                        .Append(" L").Append(F(lk.Xe)).Append(' ').Append(F(yBase));
                }
                sb.Append("<path d='").Append(path).Append("' fill='none' stroke='").Append(color).Append("' stroke-width='").Append(width).Append("'/>");
                // The arrowhead is a triangle whose tip touches the bar edge and whose base sits
                // arrowLen before it.
                sb.Append("<polygon points='").Append(F(lk.Xe - ah)).Append(',').Append(F(yBase)).Append(' ')
                  .Append(F(lk.Xe + ah)).Append(',').Append(F(yBase)).Append(' ')
                  .Append(F(lk.Xe)).Append(',').Append(F(yTip)).Append("' fill='").Append(color).Append("'/>");
                return;
            }
            sb.Append("<path d='").Append(path).Append("' fill='none' stroke='").Append(color).Append("' stroke-width='").Append(width).Append("'/>");
        }

        /// <summary>
        /// Accepts only '#' followed by six hex digits.
        /// </summary>
        private static bool IsHex(string? s)
            => !string.IsNullOrEmpty(s) && s.Length == 7 && s[0] == '#' && int.TryParse(s.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);

        /// <summary>
        /// Interpolates each channel from a toward b by k. Example: #4A7FD0 toward white at 0.7
        /// gives R 74 + 181 × 0.7 ≈ 201, G ≈ 217, B ≈ 241, which is #C9D9F1. Only a is checked;
        /// every caller here passes a fixed valid b.
        /// </summary>
        private static string Blend(string a, string b, double k)
        {
            if (!IsHex(a)) a = MonoColor;
            int ca = int.Parse(a.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int cb = int.Parse(b.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int Mix(int sh) => (int)Math.Round((ca >> sh & 255) + ((cb >> sh & 255) - (ca >> sh & 255)) * k);
            return $"#{Mix(16):X2}{Mix(8):X2}{Mix(0):X2}";
        }

        // ============================ HEADER / FOOTER ============================

        private void RenderDefaultHeader(IContainer container, SchedulePdfInput input, Ctx c)
        {
            // Schedule name on the left and the local export time on the right, over a thin rule.
            container.Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem().Text(input.ScheduleName ?? "").FontSize(c.FsHf).SemiBold().FontColor(COLOR_TITLE);
                    row.RelativeItem().AlignRight().Text($"Xuất lúc: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(c.FsHf * 0.9f).FontColor(COLOR_MUTED);
                });
                col.Item().PaddingTop(c.Fs * 0.5f).LineHorizontal(0.5f).LineColor(COLOR_BORDER);
            });
        }

        private void RenderCustomHeader(IContainer container, PdfExportSettings s, Ctx c)
        {
            // Column weights are floored at 0.05, so a zero or negative setting can't remove a
            // column.
            float wL = (float)Math.Max(0.05, s.HeaderColLeftWeight);
            float wC = (float)Math.Max(0.05, s.HeaderColCenterWeight);
            float wR = (float)Math.Max(0.05, s.HeaderColRightWeight);
            float f = c.FsHf;
            container.Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem(wL).Column(cc =>
                    {
                        if (!string.IsNullOrWhiteSpace(s.HeaderLeftLine1))
                            cc.Item().Text(s.HeaderLeftLine1).FontSize(f).SemiBold().FontColor(COLOR_TITLE);
                        if (!string.IsNullOrWhiteSpace(s.HeaderLeftLine2))
                            cc.Item().Text(s.HeaderLeftLine2).FontSize(f - 1f).FontColor("#444444");
                    });
                    row.RelativeItem(wC).Column(cc =>
                    {
                        if (!string.IsNullOrWhiteSpace(s.HeaderCenterLine1))
                            cc.Item().AlignCenter().Text(s.HeaderCenterLine1).FontSize(f).SemiBold().FontColor(COLOR_TITLE);
                        if (!string.IsNullOrWhiteSpace(s.HeaderCenterLine2))
                            cc.Item().AlignCenter().Text(s.HeaderCenterLine2).FontSize(f - 1f).FontColor("#444444");
                    });
                    row.RelativeItem(wR).Column(cc =>
                    {
                        if (!string.IsNullOrWhiteSpace(s.HeaderRightLine1))
                            cc.Item().AlignRight().Text(s.HeaderRightLine1).FontSize(f).SemiBold().FontColor(COLOR_TITLE);
                        if (!string.IsNullOrWhiteSpace(s.HeaderRightLine2))
                            cc.Item().AlignRight().Text(s.HeaderRightLine2).FontSize(f - 1f).FontColor("#444444");
                    });
                });
                col.Item().PaddingTop(c.Fs * 0.5f).LineHorizontal(0.5f).LineColor(COLOR_BORDER);
            });
        }

        /// <summary>
        /// Without custom text, the three columns have equal weight and only the page number
        /// prints. Custom right-hand text is followed by a separator before it.
        /// </summary>
        private void RenderFooter(IContainer container, PdfExportSettings? s, bool hasCustomFooter, Ctx c)
        {
            float wL = hasCustomFooter ? (float)Math.Max(0.05, s!.FooterColLeftWeight) : 1f;
            float wC = hasCustomFooter ? (float)Math.Max(0.05, s!.FooterColCenterWeight) : 1f;
            float wR = hasCustomFooter ? (float)Math.Max(0.05, s!.FooterColRightWeight) : 1f;
            float f = c.FsHf * 0.9f;
            container.Column(col =>
            {
                col.Item().PaddingBottom(c.Fs * 0.4f).LineHorizontal(0.5f).LineColor(COLOR_BORDER);
                col.Item().Row(row =>
                {
                    row.RelativeItem(wL).Text(text =>
                    {
                        if (hasCustomFooter && !string.IsNullOrWhiteSpace(s!.FooterLeft))
                            text.Span(s.FooterLeft).FontSize(f).FontColor("#444444");
                    });
                    row.RelativeItem(wC).AlignCenter().Text(text =>
                    {
                        if (hasCustomFooter && !string.IsNullOrWhiteSpace(s!.FooterCenter))
                            text.Span(s.FooterCenter).FontSize(f).FontColor("#444444");
                    });
                    row.RelativeItem(wR).AlignRight().Text(text =>
                    {
                        if (hasCustomFooter && !string.IsNullOrWhiteSpace(s!.FooterRight))
                        {
                            text.Span(s.FooterRight).FontSize(f).FontColor("#444444");
                            text.Span("   •   ").FontSize(f).FontColor(COLOR_MUTED);
                        }
                        text.Span("Trang ").FontSize(f).FontColor(COLOR_MUTED);
                        text.CurrentPageNumber().FontSize(f).FontColor(COLOR_MUTED);
                        text.Span(" / ").FontSize(f).FontColor(COLOR_MUTED);
                        text.TotalPages().FontSize(f).FontColor(COLOR_MUTED);
                    });
                });
            });
        }

        private static bool HasCustomHeader(PdfExportSettings s)
            => !string.IsNullOrWhiteSpace(s.HeaderLeftLine1) || !string.IsNullOrWhiteSpace(s.HeaderLeftLine2)
            || !string.IsNullOrWhiteSpace(s.HeaderCenterLine1) || !string.IsNullOrWhiteSpace(s.HeaderCenterLine2)
            || !string.IsNullOrWhiteSpace(s.HeaderRightLine1) || !string.IsNullOrWhiteSpace(s.HeaderRightLine2);

        private static bool HasCustomFooter(PdfExportSettings s)
            => !string.IsNullOrWhiteSpace(s.FooterLeft) || !string.IsNullOrWhiteSpace(s.FooterCenter) || !string.IsNullOrWhiteSpace(s.FooterRight);

        // ============================ ẢNH / LOGO ============================

        private static byte[]? TryReadFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                return File.ReadAllBytes(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Bytes QuestPDF cannot decode give null, and that slot is skipped.
        /// </summary>
        private static QuestPDF.Infrastructure.Image? TryLoadImage(string? path)
        {
            var bytes = TryReadFile(path);
            if (bytes == null) return null;
            try
            {
                return QuestPDF.Infrastructure.Image.FromBinaryData(bytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Position and size scale with page width relative to 842. Opacity is clamped to 0.05..1.
        /// A centred logo is 15–85% of 600 scaled points wide; on A4 at 0.5 that is 300 points.
        /// </summary>
        private void RenderWatermark(IContainer container, byte[] logoBytes, PdfExportSettings s, Ctx c)
        {
            float scale = c.Page.Width / 842f;
            float opacity = (float)Math.Clamp(s.LogoOpacity, 0.05, 1d);
            var image = QuestPDF.Infrastructure.Image.FromBinaryData(GetFadedLogoBytes(logoBytes, opacity));
            switch (s.LogoPosition)
            {
                case LogoPosition.TopRight:
                    container.AlignTop().AlignRight().PaddingTop(42f * scale).PaddingRight(42f * scale).Width(128f * scale).Image(image);
                    return;
                case LogoPosition.BottomRight:
                    container.AlignBottom().AlignRight().PaddingBottom(70f * scale).PaddingRight(42f * scale).Width(128f * scale).Image(image);
                    return;
                default:
                    float widthPct = (float)Math.Clamp(s.LogoWidthPercent, 0.15, 0.85);
                    container.AlignCenter().AlignMiddle().Width(widthPct * 600f * scale).Image(image);
                    return;
            }
        }

        // logo làm mờ theo độ trong suốt, lưu đệm theo kích thước + độ mờ
        private static byte[] GetFadedLogoBytes(byte[] original, float opacity)
        {
            string key = $"{original.Length}:{Math.Round((double)opacity, 2)}";
            // Lookup and store each take the lock, but the pixel work runs outside it, so two
            // concurrent callers may both compute. The last store wins.
            lock (_fadedLogoCache)
            {
                if (_fadedLogoCache.TryGetValue(key, out var cached)) return cached;
            }

            byte[] result;
            try
            {
                using var bitmap = SKBitmap.Decode(original);
                // An image SkiaSharp can't decode is returned unchanged and is not cached.
                if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0) return original;

                using var surface = SKSurface.Create(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.Transparent);
                // The colour matrix keeps RGB as is and multiplies alpha by the opacity, on a
                // premultiplied RGBA surface. The faded result is re-encoded as PNG.
                using var filter = SKColorFilter.CreateColorMatrix(new float[]
                {
                    1f, 0f, 0f, 0f, 0f,
                    0f, 1f, 0f, 0f, 0f,
                    0f, 0f, 1f, 0f, 0f,
                    0f, 0f, 0f, opacity, 0f
                });
                using var paint = new SKPaint { ColorFilter = filter, IsAntialias = true };
                canvas.DrawBitmap(bitmap, 0f, 0f, paint);
                canvas.Flush();
                using var snapshot = surface.Snapshot();
                using var data = snapshot.Encode(SKEncodedImageFormat.Png, 100);
                result = data.ToArray();
                if (result == null || result.Length == 0) result = original;
            }
            catch
            {
                // On any failure the original bytes are used and cached under this key.
                result = original;
            }

            lock (_fadedLogoCache)
            {
                _fadedLogoCache[key] = result;
            }
            return result;
        }
    }
}
