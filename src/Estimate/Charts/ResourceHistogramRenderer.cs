/*
 * Draws a resource-usage histogram onto a WPF Canvas as plain shapes and text blocks, then adds
 * hover tooltips and click highlighting on top. Callers supply data and options, then call Render.
 * Render wipes the canvas and rebuilds it in stacking order: axes, bars, optional schedule bars,
 * peak stars, today line, highlight column and legend. Every date-based horizontal position comes
 * from one mapping: a date's day offset from StartDate over the inclusive day count to EndDate,
 * scaled to the plot width between the margins, with each bin treated as a half-open [BinStart,
 * BinEnd) range. Mouse handlers reverse that mapping to find the bin under the cursor, and a click
 * toggles the highlighted index, re-renders and raises BinClicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Models;

namespace GalvoFen.Estimate.Charts;

/// <summary>
/// Vẽ biểu đồ histogram tài nguyên trên WPF Canvas. BASELINE — không yêu cầu panning/zoom.
///
/// Đặc điểm hiện tại:
///   - Static rendering, không có scroll/zoom (scope hiện tại).
///   - Histogram phụ với border đỏ cho peak bin (T-026).
///   - Hover tooltip + click highlight + drill-down event đã có (deferred interactivity).
///
/// Pipeline:
///   1. SetData(...) + SetOptions(...) → set mode (Histogram/Cumulative/Compare).
///   2. Render() → vẽ primary bars từ ResourceHistogramData.Bins.
///   3. Optional ScheduleBinsOverlay (Compare mode) → vẽ secondary teal bars dịch sang phải.
///   4. Optional peak markers, today marker, legend.
///   5. AttachInteractivity() → enable hover tooltip + click highlight.
/// </summary>
public class ResourceHistogramRenderer
{
    #region Constants

    /// <summary>
    /// Pixels trimmed from each bar's width so that neighbouring bars don't touch. The same value
    /// sets the thickness of the peak outline. A bar never shrinks below 1 px.
    /// </summary>
    private const double MIN_BAR_GAP = 1.5;
    /// <summary>
    /// The border is given this fixed width, and ShowTooltip tests this constant, not a measured
    /// width, when deciding whether to flip the tooltip to the left of the cursor.
    /// </summary>
    private const double TOOLTIP_WIDTH = 260;
    private const double TOOLTIP_PADDING = 10;

    #endregion

    #region Margins (lấy từ options)

    /// <summary>
    /// Margins are read from the current options on every access, so after SetOptions the plot
    /// rectangle changes on the next Render or mouse event with no other bookkeeping.
    /// </summary>
    private double PADDING_LEFT => _options.LeftMargin;
    private double PADDING_RIGHT => _options.RightMargin;
    private double PADDING_TOP => _options.TopMargin;
    private double PADDING_BOTTOM => _options.BottomMargin;

    #endregion

    #region Brushes (NC=orange, VL=brown, M=blue, Tiến độ=teal, peak=red)

    /// <summary>
    /// Static brushes shared by every renderer instance; bar, legend swatch and tooltip colours are
    /// chosen per ResourceType through GetFillBrush.
    /// </summary>
    private static readonly Brush LABOR_BRUSH = new SolidColorBrush(Color.FromRgb(255, 152, 0));      // Orange
    private static readonly Brush LABOR_BRUSH_LIGHT = new SolidColorBrush(Color.FromArgb(64, 255, 152, 0));

    private static readonly Brush MATERIAL_BRUSH = new SolidColorBrush(Color.FromRgb(121, 85, 72));   // Brown
    private static readonly Brush MATERIAL_BRUSH_LIGHT = new SolidColorBrush(Color.FromArgb(64, 121, 85, 72));

    private static readonly Brush MACHINE_BRUSH = new SolidColorBrush(Color.FromRgb(25, 118, 210));    // Blue
    private static readonly Brush MACHINE_BRUSH_LIGHT = new SolidColorBrush(Color.FromArgb(64, 25, 118, 210));

    /// <summary>
    /// Teal marks schedule data everywhere: schedule-sourced bars, compare overlay bars, their
    /// legend swatch and their tooltip lines.
    /// </summary>
    private static readonly Brush SCHEDULE_BRUSH = new SolidColorBrush(Color.FromRgb(0, 150, 136));    // Teal

    /// <summary>
    /// Outline colour for bars whose IsPeak is set; only primary bars get it, never overlay bars.
    /// </summary>
    private static readonly Brush PEAK_BORDER = new SolidColorBrush(Color.FromRgb(229, 57, 53));       // Red
    private static readonly Brush GRID_BRUSH = new SolidColorBrush(Color.FromRgb(224, 224, 224));
    private static readonly Brush AXIS_BRUSH = new SolidColorBrush(Color.FromRgb(158, 158, 158));
    private static readonly Brush TEXT_BRUSH = new SolidColorBrush(Color.FromRgb(66, 66, 66));
    private static readonly Brush TODAY_BRUSH = new SolidColorBrush(Color.FromRgb(229, 57, 53));
    /// <summary>
    /// Translucent amber, so the highlight column drawn over the bars still lets them show through.
    /// </summary>
    private static readonly Brush HIGHLIGHT_BRUSH = new SolidColorBrush(Color.FromArgb(85, 255, 193, 7));

    #endregion

    private readonly Canvas _canvas;
    private ResourceHistogramOptions _options;
    /// <summary>
    /// Index into _data.Bins (the primary bins, not ScheduleBins) of the clicked bin, or -1 for
    /// none. DrawHighlight ignores an index past the end of the current Bins.
    /// </summary>
    private int _highlightedBinIndex = -1;

    #region Constructor & Properties

    /// <summary>
    /// Khởi tạo renderer với Canvas và options. Tự gắn mouse handlers cho hover/click
    /// nếu Options.EnableHoverTooltip hoặc EnableClickHighlight = true.
    /// </summary>
    public ResourceHistogramRenderer(Canvas canvas, ResourceHistogramOptions options)
    {
        // A null options argument falls back to a default instance, the same as in SetOptions.
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        _options = options ?? new ResourceHistogramOptions();

        // Handlers are attached whatever the options say. EnableHoverTooltip and
        // EnableClickHighlight are checked inside each handler when the event fires, so changing
        // them through SetOptions takes effect without re-attaching.
        AttachInteractivity();
    }

    /// <summary>Set data và reset highlight (giữ tooltip border reference để không recreate).</summary>
    public void SetData(ResourceHistogramData data)
    {
        // Does not redraw, so the caller must call Render afterwards. The highlight is reset
        // because the old index could point at a different bin, or past the end, in the new data.
        _data = data;
        _highlightedBinIndex = -1;
    }

    /// <summary>Replace options (vd khi đổi tỉ lệ overlap hoặc peak threshold).</summary>
    public void SetOptions(ResourceHistogramOptions options)
    {
        // Keeps the current highlight and does not redraw; the new margins and flags apply from
        // the next Render or mouse event.
        _options = options ?? new ResourceHistogramOptions();
    }

    /// <summary>Bỏ highlight hiện tại (nếu có) và vẽ lại.</summary>
    public void ClearHighlight()
    {
        // Returning early avoids a full redraw when nothing is highlighted.
        if (_highlightedBinIndex < 0) return;
        _highlightedBinIndex = -1;
        Render();
    }

    public ResourceHistogramData? Data => _data;
    public ResourceHistogramOptions Options => _options;

    /// <summary>User click bin để bind vào UI khác.</summary>
    public event EventHandler<ResourceBin>? BinClicked;

    /// <summary>Index của bin đang highlight (-1 = none).</summary>
    public int HighlightedBinIndex => _highlightedBinIndex;

    #endregion

    #region State

    /// <summary>
    /// Kept until the next SetData; all drawing, hit testing and tooltip content read from this one
    /// reference.
    /// </summary>
    private ResourceHistogramData? _data;
    /// <summary>
    /// Created lazily on the first hover and then reused. Render's Children.Clear takes it off the
    /// canvas, but the instance stays here to be added again.
    /// </summary>
    private Border? _tooltipBorder;
    /// <summary>
    /// Guards AttachInteractivity so the three mouse handlers are subscribed at most once per
    /// renderer.
    /// </summary>
    private bool _tooltipAttached;

    #endregion

    /// <summary>
    /// Vẽ chart. Tự detect empty state khi data null hoặc Bins trống.
    /// Roll-back tất cả children của canvas rồi re-build dựa trên data + options hiện tại.
    /// Public Render() — gọi sau SetData() / SetOptions() / mỗi lần filter thay đổi.
    /// </summary>
    public void Render()
    {
        // Any exception thrown while drawing is swallowed. The children added before the failure
        // stay on the canvas, and nothing reaches the caller.
        try
        {
            // The drawing is rebuilt from scratch each call. Children added later sit on top, so
            // the order of the Draw calls below is the z-order.
            _canvas.Children.Clear();
            // After Clear the tooltip is already off the canvas, so this finds nothing to remove;
            // the next mouse move adds it back.
            HideTooltip();

            if (_data == null)
            {
                // Null data shows this message even before the size check below.
                DrawEmptyState("Chưa có dữ liệu - kiểm tra link Estimate ↔ Gantt");
                return;
            }

            var canvasWidth = _canvas.ActualWidth;
            var canvasHeight = _canvas.ActualHeight;

            // A canvas under 100 px in either dimension, including 0 before the first layout pass,
            // is left blank with no message until Render runs again.
            if (canvasWidth < 100 || canvasHeight < 100) return;

            // MaxBinValue divides every bar height and y-axis value, so a non-positive maximum is
            // treated like having no bins.
            if (_data.Bins.Count == 0 || _data.MaxBinValue <= 0)
            {
                DrawEmptyState($"Không có {_data.YAxisLabel} cho filter hiện tại");
                return;
            }

            // Grid and axes go first so the bars added afterwards cover the dashed grid lines.
            DrawGridAndAxes();
            DrawBars();

            // The overlay is drawn whenever ScheduleBins has entries, whatever DataSource is. Its
            // presence also switches DrawBarsCore to half-width primary bars.
            if (_data.ScheduleBins is { Count: > 0 })
            {
                DrawOverlayBars();
            }

            if (_options.ShowPeakMarkers)
            {
                DrawPeakMarkers();
            }

            if (_options.ShowCurrentDateMarker)
            {
                DrawTodayMarker();
            }

            // Added after the bars and stars so the tint lies over them; the column is not
            // hit-testable.
            DrawHighlight();

            if (_options.ShowLegend)
            {
                DrawLegend();
            }
        }
        catch (Exception)
        {
            // Best-effort error swallow — baseline khong co dependency Shared/Services/Logger
            // (cross-library violation: GalvoFen.Shared la UI lib, GalvoFen.Services la Services layer).
            // Production handler nen set qua event hoac callback injected boi caller.
        }
    }

    #region Drawing (private)

    /// <summary>
    /// The message is measured with unlimited space first, because DesiredSize is only filled in
    /// after Measure, and is then centred on the canvas.
    /// </summary>
    private void DrawEmptyState(string message)
    {
        // 📊 muted chart icon + hint text giữa canvas
        var hint = new TextBlock
        {
            Text = $"📊 {message}",
            FontSize = 12,
            Foreground = AXIS_BRUSH,
            FontStyle = FontStyles.Italic,
        };
        hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(hint, (_canvas.ActualWidth - hint.DesiredSize.Width) / 2);
        Canvas.SetTop(hint, (_canvas.ActualHeight - hint.DesiredSize.Height) / 2);
        _canvas.Children.Add(hint);
    }

    private void DrawGridAndAxes()
    {
        if (_data == null) return;

        double canvasWidth = _canvas.ActualWidth;
        double canvasHeight = _canvas.ActualHeight;
        double chartLeft = PADDING_LEFT;
        double chartTop = PADDING_TOP;
        double chartRight = canvasWidth - PADDING_RIGHT;
        double chartBottom = canvasHeight - PADDING_BOTTOM;
        // Plot height between the top and bottom margins; y values are scaled into it from
        // chartBottom upward.
        double chartHeight = chartBottom - chartTop;

        // Y axis line
        var yAxis = new System.Windows.Shapes.Line
        {
            X1 = chartLeft, Y1 = chartTop,
            X2 = chartLeft, Y2 = chartBottom,
            Stroke = AXIS_BRUSH, StrokeThickness = 1,
        };
        _canvas.Children.Add(yAxis);

        // X axis line (bottom)
        var xAxis = new System.Windows.Shapes.Line
        {
            X1 = chartLeft, Y1 = chartBottom,
            X2 = chartRight, Y2 = chartBottom,
            Stroke = AXIS_BRUSH, StrokeThickness = 1,
        };
        _canvas.Children.Add(xAxis);

        // Y axis ticks (5 horizontal grid + labels)
        const int numHorizontalGrid = 5;
        // Six labels at fractions 0, 0.2 … 1.0. For example, MaxBinValue 250 gives 0, 50, 100,
        // 150, 200 and 250, with the top one at chartTop.
        for (var i = 0; i <= numHorizontalGrid; i++)
        {
            double fraction = (double)i / numHorizontalGrid;
            double y = chartBottom - (chartHeight * fraction);
            double value = _data.MaxBinValue * fraction;

            // The i == 0 line is skipped because it would sit on the x axis line.
            if (_options.ShowGridLines && i > 0) // skip 0 line (overlap with axis)
            {
                var gridLine = new System.Windows.Shapes.Line
                {
                    X1 = chartLeft, Y1 = y, X2 = chartRight, Y2 = y,
                    Stroke = GRID_BRUSH, StrokeThickness = 0.5,
                    StrokeDashArray = new DoubleCollection { 2, 3 },
                };
                _canvas.Children.Add(gridLine);
            }

            // Label
            if (_options.ShowAxisLabels)
            {
                var label = new TextBlock
                {
                    Text = value.ToString(_data.ValueFormat, CultureInfo.InvariantCulture),
                    FontSize = 10,
                    Foreground = TEXT_BRUSH,
                };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The label is right-aligned 4 px left of the y axis and vertically centred on its
                // grid line.
                Canvas.SetLeft(label, chartLeft - label.DesiredSize.Width - 4);
                Canvas.SetTop(label, y - label.DesiredSize.Height / 2);
                _canvas.Children.Add(label);
            }
        }

        // Y axis title (rotated)
        var yTitle = new TextBlock
        {
            Text = _data.YAxisLabel,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = TEXT_BRUSH,
            RenderTransform = new System.Windows.Media.RotateTransform(-90),
        };
        yTitle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(yTitle, 12);
        // The rotation pivots on the top-left corner, so rotated text runs upward from its Top.
        // Placing Top at the plot's vertical centre plus half the unrotated width centres the
        // title along the plot height.
        Canvas.SetTop(yTitle, chartTop + chartHeight / 2 + yTitle.DesiredSize.Width / 2);
        _canvas.Children.Add(yTitle);

        // X axis ticks (date labels)
        DrawXAxisLabels(chartLeft, chartBottom, chartRight - chartLeft);
    }

    /// <summary>
    /// Day-sized bins get evenly spaced date ticks that don't follow bin boundaries. Other bin
    /// sizes label every nth bin at its clamped start, using the bin's own Label.
    /// </summary>
    private void DrawXAxisLabels(double chartLeft, double chartBottom, double chartWidth)
    {
        if (_data == null || _data.Bins.Count == 0) return;
        if (!_options.ShowAxisLabels) return;

        // Tính total days trên timeline
        int totalDays = (_data.EndDate.Date - _data.StartDate.Date).Days + 1;
        // An inclusive day count: a range from day 1 to day 10 gives 10. It is non-positive only
        // when EndDate is before StartDate.
        if (totalDays <= 0) return;

        if (_data.BinSize == HistogramBinSize.Day)
        {
            int totalDACountD = totalDays;
            int spanDaysD = totalDACountD - 1;

            var tickDatesD = new List<DateTime>();
            string labelFormatD;

            // Up to 14 days gets one tick per day plus a final tick at StartDate + totalDays,
            // which lands on the right edge; 10 days gives 11 ticks.
            if (totalDACountD <= 14)
            {
                tickDatesD = new List<DateTime>(totalDACountD + 1);
                for (int k = 0; k <= totalDACountD; k++)
                    tickDatesD.Add(_data.StartDate.AddDays(k));
                labelFormatD = "dd/MM";
            }
            else
            {
                int interiorCount;
                // spanDaysD is totalDays - 1, and the number of intervals grows with it. For
                // example, 61 days gives span 60 and 60/15 + 1 = 5 intervals, so 6 ticks about
                // 12.2 days apart; 400 days gives 399/90 + 1 = 5 intervals with quarter labels.
                if (spanDaysD <= 30) { interiorCount = spanDaysD / 7 + 1; labelFormatD = "dd/MM"; }
                else if (spanDaysD <= 90) { interiorCount = spanDaysD / 15 + 1; labelFormatD = "dd/MM"; }
                else if (spanDaysD <= 365) { interiorCount = 12; labelFormatD = "MM/yyyy"; }
                else if (spanDaysD <= 1095) { interiorCount = spanDaysD / 90 + 1; labelFormatD = "Q?/yyyy"; }
                else { interiorCount = spanDaysD / 365 + 1; labelFormatD = "yyyy"; }
                // Whatever the span, interval counts are clamped to 4 through 12. A 200-day span,
                // for example, gets the fixed 12 monthly intervals.
                interiorCount = Math.Min(Math.Max(interiorCount, 4), 12);

                tickDatesD = new List<DateTime>(interiorCount + 1);
                for (int k = 0; k <= interiorCount; k++)
                {
                    double t = (double)k / interiorCount;
                    // A fractional AddDays can put a tick mid-day. Position uses TotalDays, so the
                    // tick is placed proportionally, while the label shows the calendar date
                    // containing that instant.
                    tickDatesD.Add(_data.StartDate.AddDays(totalDACountD * t));
                }
            }

            foreach (var tickDate in tickDatesD)
            {
                double daysFromStart = (tickDate - _data.StartDate).TotalDays;
                // Clamped to [0, totalDays]; the last tick, at StartDate + totalDays, sits exactly
                // on the right edge.
                daysFromStart = Math.Max(0, Math.Min(totalDACountD, daysFromStart));

                double pixelX = chartLeft + (chartWidth * daysFromStart / totalDACountD);

                // Quarter label: month 8 gives (8 - 1)/3 + 1 = 3, so "Q3/" followed by the year.
                string labelD = labelFormatD == "Q?/yyyy"
                    ? $"Q{((tickDate.Month - 1) / 3) + 1}/{tickDate.Year}"
                    : tickDate.ToString(labelFormatD, CultureInfo.InvariantCulture);

                DrawTick(pixelX, labelD);
            }
            return;
        }

        int totalBins = _data.Bins.Count;
        // Caps labels at about ten. For example, 25 bins give interval 3, which labels bins 0, 3 …
        // 24, nine labels in all.
        int interval = Math.Max(1, (int)Math.Ceiling(totalBins / 10.0));

        for (int i = 0; i < totalBins; i += interval)
        {
            var bin = _data.Bins[i];
            // Clamp bin range to chart bounds before computing pixel position
            var clampedBinStart = bin.BinStart.Date < _data.StartDate.Date
                ? _data.StartDate.Date
                : bin.BinStart.Date;
            // The end is clamped to the day after EndDate because BinEnd is exclusive while the
            // timeline includes EndDate.
            var clampedBinEnd = bin.BinEnd.Date > _data.EndDate.Date.AddDays(1)
                ? _data.EndDate.Date.AddDays(1)
                : bin.BinEnd.Date;
            // A bin lying wholly outside the date range gets no label.
            if (clampedBinEnd <= clampedBinStart) continue;
            var daysFromStart = (clampedBinStart - _data.StartDate.Date).TotalDays;
            double pixelX = chartLeft + (chartWidth * daysFromStart / totalDays);

            DrawTick(pixelX, bin.Label);
        }

        // Local helper that captures chartBottom; it centres the text on x and adds a 3 px tick
        // mark below the axis.
        void DrawTick(double t, string text)
        {
            var tick = new TextBlock
            {
                Text = text,
                FontSize = 9,
                Foreground = TEXT_BRUSH,
            };
            tick.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tick, t - tick.DesiredSize.Width / 2);
            Canvas.SetTop(tick, chartBottom + 4);
            _canvas.Children.Add(tick);

            var tickLine = new System.Windows.Shapes.Line
            {
                X1 = t, Y1 = chartBottom,
                X2 = t, Y2 = chartBottom + 3,
                Stroke = AXIS_BRUSH, StrokeThickness = 1,
            };
            _canvas.Children.Add(tickLine);
        }
    }

    /// <summary>
    /// Schedule-sourced data is drawn teal; Estimate and Compare data take the colour of
    /// ResourceFilter.
    /// </summary>
    private void DrawBars()
    {
        // NC, VL, M use same color per resource type (each bar is one resource type)
        var fillBrush = _data?.DataSource == HistogramDataSource.Schedule
            ? (Brush)SCHEDULE_BRUSH
            : (_data != null ? GetFillBrush(_data.ResourceFilter) : LABOR_BRUSH);
        DrawBarsCore(_data?.Bins, fillBrush, isOverlay: false);
    }

    private void DrawOverlayBars()
    {
        DrawBarsCore(_data?.ScheduleBins, SCHEDULE_BRUSH, isOverlay: true);
    }

    /// <summary>
    /// Shared by primary and overlay bars. The overlay flag moves bars to the right half of each
    /// slot, drops the peak outline and lowers opacity.
    /// </summary>
    private void DrawBarsCore(List<ResourceBin>? bins, Brush fillBrush, bool isOverlay)
    {
        if (_data == null || bins == null || bins.Count == 0) return;

        var (chartLeft, chartTop, chartRight, chartBottom) = GetChartRect();
        double chartWidth = chartRight - chartLeft;
        double chartHeight = chartBottom - chartTop;
        if (chartWidth <= 0 || _data.MaxBinValue <= 0) return;

        // Tổng số ngày: Math.Max cho số own, kèm cả _data.StartDate để tính đúng mốc per-bin
        int totalDays = (_data.EndDate.Date - _data.StartDate.Date).Days + 1;
        // Keeps the divisor positive when the range is reversed.
        if (totalDays <= 0) totalDays = 1;

        // Compare layout follows whether ScheduleBins has entries, so primary bars are halved
        // whenever an overlay will be drawn.
        bool isCompareMode = _data.ScheduleBins is { Count: > 0 };

        for (var i = 0; i < bins.Count; i++)
        {
            var bin = bins[i];
            // Zero or negative bins draw nothing, but HitTestBinIndex still finds them, so they
            // still get a tooltip and can be clicked.
            if (bin.Value <= 0) continue;

            // Clamp bin range to chart bounds BEFORE computing pixel position, so bins
            // partially outside the renderable range still produce a proper clamped bar.
            var clampedBinStart = bin.BinStart.Date < _data.StartDate.Date
                ? _data.StartDate.Date
                : bin.BinStart.Date;
            var clampedBinEnd = bin.BinEnd.Date > _data.EndDate.Date.AddDays(1)
                ? _data.EndDate.Date.AddDays(1)
                : bin.BinEnd.Date;
            // Skips bins wholly outside [StartDate, EndDate] and bins whose end is not after their
            // start.
            if (clampedBinEnd <= clampedBinStart) continue;
            var daysFromStart = (clampedBinStart - _data.StartDate.Date).TotalDays;
            var daysToEnd = (clampedBinEnd - _data.StartDate.Date).TotalDays;

            // For example, chartWidth 600 over 30 days is 20 px per day, so a 7-day bin starting
            // on day 7 has barLeft chartLeft + 140 and a full width of 140.
            double barLeft = chartLeft + (chartWidth * daysFromStart / totalDays);
            double barWidthFull = chartWidth * (daysToEnd - daysFromStart) / totalDays;

            // Compare mode chia đôi width để own (left half) và compare (right half) chồng không chồng.
            // Single mode: full width.
            double barWidth;
            double actualBarLeft;
            if (isCompareMode)
            {
                double halfSlot = barWidthFull / 2.0;
                // With barWidthFull 40: halfSlot is 20 and barWidth 18.5. The primary bar starts
                // at barLeft + 0.75 and the overlay at barLeft + 20.75, leaving 1.5 px between
                // them.
                barWidth = Math.Max(1.0, halfSlot - MIN_BAR_GAP);            // Half minus gap
                double offset = isOverlay ? halfSlot : 0;                   // own: left, schedule: right
                actualBarLeft = barLeft + offset + ((halfSlot - barWidth) / 2);  // Center within half
            }
            else
            {
                // A 40 px slot gives a 38.5 px bar starting at barLeft + 0.75. Under the 1 px
                // minimum the bar stays centred on its slot even when wider than it.
                barWidth = Math.Max(1.0, barWidthFull - MIN_BAR_GAP);
                actualBarLeft = barLeft + ((barWidthFull - barWidth) / 2);
            }

            // For example, chartHeight 300 with Value 50 and MaxBinValue 200 gives 75 px; a value
            // equal to the maximum reaches chartTop.
            double barHeight = chartHeight * (bin.Value / _data.MaxBinValue);
            double barTop = chartBottom - barHeight;

            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = barWidth,
                Height = barHeight,
                Fill = fillBrush,
                Stroke = !isOverlay && bin.IsPeak ? PEAK_BORDER : null,
                StrokeThickness = !isOverlay && bin.IsPeak ? MIN_BAR_GAP : 0,
                RadiusX = 1,
                RadiusY = 1,
                Tag = i, // index cho hit test
                Opacity = isOverlay ? 0.85 : 1.0, // overlay slightly transparent
            };

            Canvas.SetLeft(bar, actualBarLeft);
            Canvas.SetTop(bar, barTop);
            _canvas.Children.Add(bar);
        }
    }

    /// <summary>
    /// Any ResourceType outside the three listed falls back to the labour orange.
    /// </summary>
    private static Brush GetFillBrush(ResourceType type) => type switch
    {
        ResourceType.Labor => LABOR_BRUSH,
        ResourceType.Material => MATERIAL_BRUSH,
        ResourceType.Machine => MACHINE_BRUSH,
        _ => LABOR_BRUSH,
    };

    /// <summary>
    /// PeakBinIndices refer to the primary Bins. Indices out of range and bins with non-positive
    /// values are skipped, matching the bars actually drawn.
    /// </summary>
    private void DrawPeakMarkers()
    {
        if (_data == null || _data.PeakResult == null) return;
        if (_data.PeakResult.PeakBinIndices.Count == 0) return;

        var (chartLeft, chartTop, chartRight, chartBottom) = GetChartRect();
        double chartWidth = chartRight - chartLeft;
        double chartHeight = chartBottom - chartTop;

        foreach (var peakIdx in _data.PeakResult.PeakBinIndices)
        {
            if (peakIdx < 0 || peakIdx >= _data.Bins.Count) continue;

            var bin = _data.Bins[peakIdx];
            if (bin.Value <= 0) continue;

            // The star is centred on the full bin slot, so in compare layout it sits over the gap
            // between the two half bars.
            var (barLeft, barRight) = GetBinPixelRange(bin, chartLeft, chartWidth);
            if (barRight <= barLeft) continue;

            double barCenterX = (barLeft + barRight) / 2;
            double barHeight = chartHeight * (bin.Value / _data.MaxBinValue);
            // The star's Top is 14 px above the bar's top edge.
            double barTop = chartBottom - barHeight - 14; // 14px above bar

            // Star marker
            var star = new TextBlock
            {
                Text = "⭐",
                FontSize = 11,
                IsHitTestVisible = false,
            };
            star.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(star, barCenterX - star.DesiredSize.Width / 2);
            Canvas.SetTop(star, barTop);
            _canvas.Children.Add(star);
        }
    }

    private void DrawTodayMarker()
    {
        if (_data == null) return;

        var today = DateTime.Today;
        // The range test compares against StartDate and EndDate including their time parts. The
        // line is then placed at the left edge of today's day slot.
        if (today < _data.StartDate || today > _data.EndDate) return;

        var (chartLeft, chartTop, chartRight, chartBottom) = GetChartRect();
        double chartWidth = chartRight - chartLeft;
        // The plot rectangle is recomputed here rather than passed in, like every other Draw
        // method.
        double todayX = DateToPixelLocal(today, chartLeft, chartWidth);

        // Vertical dashed line
        var line = new System.Windows.Shapes.Line
        {
            X1 = todayX, Y1 = chartTop,
            X2 = todayX, Y2 = chartBottom,
            Stroke = TODAY_BRUSH,
            StrokeThickness = 1.2,
            StrokeDashArray = new DoubleCollection { 4, 2 },
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(line);

        var label = new TextBlock
        {
            Text = "Hôm nay",
            FontSize = 9,
            FontWeight = FontWeights.SemiBold,
            Foreground = TODAY_BRUSH,
            IsHitTestVisible = false,
        };
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The label sits 3 px right of the line, just inside the plot top.
        Canvas.SetLeft(label, todayX + 3);
        Canvas.SetTop(label, chartTop + 2);
        _canvas.Children.Add(label);
    }

    /// <summary>
    /// The column spans the bin's whole slot at full plot height, covering both halves in compare
    /// layout.
    /// </summary>
    private void DrawHighlight()
    {
        if (_data == null || _highlightedBinIndex < 0) return;
        if (_highlightedBinIndex >= _data.Bins.Count) return;

        var (chartLeft, chartTop, chartRight, chartBottom) = GetChartRect();
        double chartWidth = chartRight - chartLeft;
        double chartHeight = chartBottom - chartTop;

        var bin = _data.Bins[_highlightedBinIndex];
        var (barLeft, barRight) = GetBinPixelRange(bin, chartLeft, chartWidth);
        if (barRight <= barLeft) return;

        // Yellow tinted column (full chart height) — semi-transparent overlay on top of bars
        var highlight = new System.Windows.Shapes.Rectangle
        {
            Width = barRight - barLeft,
            Height = chartHeight,
            Fill = HIGHLIGHT_BRUSH,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(highlight, barLeft);
        Canvas.SetTop(highlight, chartTop);
        _canvas.Children.Add(highlight);
    }

    private void DrawLegend()
    {
        if (_data == null) return;

        // Only the top and right edges matter, because the legend is right-aligned above the plot.
        var (_, chartTop, chartRight, _) = GetChartRect();

        // A filter outside the three known types leaves the label empty, so the text starts with "
        // - ".
        string resourceLabel = _data.ResourceFilter switch
        {
            ResourceType.Labor => "Nhân công (NC)",
            ResourceType.Material => "Vật liệu (VL)",
            ResourceType.Machine => "Máy thi công (M)",
            _ => "",
        };

        // Compare mode = upgrade legend từ 1 item sang 2 items (dự toán + tiến độ)
        if (_data.DataSource == HistogramDataSource.Compare
            && _data.ScheduleBins is { Count: > 0 })
        {
            // The two-item legend needs both a Compare source and schedule bins. Compare without
            // schedule bins falls through to the single legend with no suffix.
            DrawTwoItemLegend(
                chartTop, chartRight,
                item1Brush: (Brush)GetFillBrush(_data.ResourceFilter), item1Text: "Dự toán - " + _data.YAxisLabel,
                item2Brush: SCHEDULE_BRUSH, item2Text: "Tiến độ - " + _data.YAxisLabel);
            return;
        }

        // Single mode (original)
        string legendText = _data.DataSource switch
        {
            HistogramDataSource.Estimate => $" (Dự toán)",
            HistogramDataSource.Schedule => $" (Tiến độ)",
            _ => "",
        };

        // Color swatch
        var swatchBrush = _data.DataSource == HistogramDataSource.Schedule
            ? (Brush)SCHEDULE_BRUSH
            : (Brush)GetFillBrush(_data.ResourceFilter);

        // 10×10 colour swatch shown to the left of the legend text.
        var swatch = new System.Windows.Shapes.Rectangle
        {
            Width = 10,
            Height = 10,
            Fill = swatchBrush,
            IsHitTestVisible = false,
        };

        // Text
        var text = new TextBlock
        {
            Text = $"{resourceLabel} - {_data.YAxisLabel}{legendText}",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = TEXT_BRUSH,
            IsHitTestVisible = false,
        };
        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // Right-aligned, top of chart area
        double textWidth = text.DesiredSize.Width;
        // Measured right to left: 10 px of swatch, a 4 px gap, then the text. The text is placed
        // at swatchX + 14, so its right edge lands exactly on chartRight.
        double swatchX = chartRight - 10 - textWidth - 4;
        // 18 px above the plot, inside the top margin. A TopMargin under 18 px gives the legend a
        // negative Top.
        double baselineY = chartTop - 18;

        Canvas.SetLeft(swatch, swatchX);
        // Shifted down 1 px to line up the swatch with the text.
        Canvas.SetTop(swatch, baselineY + 1);
        _canvas.Children.Add(swatch);

        Canvas.SetLeft(text, swatchX + 14);
        Canvas.SetTop(text, baselineY);
        _canvas.Children.Add(text);
    }

    /// <summary>
    /// Two-item legend (Compare mode). Vẽ:
    ///   ■ Dự toán - {unit}   ■ Tiến độ - {unit}
    /// Right-aligned, top của chart area.
    /// </summary>
    private void DrawTwoItemLegend(double chartTop, double chartRight,
        Brush item1Brush, string item1Text,
        Brush item2Brush, string item2Text)
    {
        // Same vertical position as the single-item legend.
        double baselineY = chartTop - 18;

        // Measure both text items
        var item1 = new TextBlock
        {
            Text = item1Text, FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = TEXT_BRUSH, IsHitTestVisible = false,
        };
        var item2 = new TextBlock
        {
            Text = item2Text, FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = TEXT_BRUSH, IsHitTestVisible = false,
        };
        item1.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        item2.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // Total width = (swatch + gap) + text1 + gap_between + (swatch + gap) + text2
        double totalWidth = 14 + item1.DesiredSize.Width + 14 + 10 + 4 + item2.DesiredSize.Width;
        // totalWidth is swatch and gap (14), item 1 text, a 14 px spacer, then swatch and gap
        // again (10 + 4), then item 2 text. For example, text widths 80 and 90 give 212, so item
        // 2's text ends exactly at chartRight.
        double baseX = chartRight - totalWidth;

        // Item 1 swatch + text
        var swatch1 = new System.Windows.Shapes.Rectangle
        {
            Width = 10, Height = 10, Fill = item1Brush, IsHitTestVisible = false,
        };
        Canvas.SetLeft(swatch1, baseX);
        Canvas.SetTop(swatch1, baselineY + 1);
        _canvas.Children.Add(swatch1);

        Canvas.SetLeft(item1, baseX + 10 + 4);
        Canvas.SetTop(item1, baselineY);
        _canvas.Children.Add(item1);

        // Item 2 swatch + text (right of item 1)
        double item2X = baseX + 10 + 4 + item1.DesiredSize.Width + 14;
        // item2X starts the second swatch 14 px after the end of item 1's text.
        var swatch2 = new System.Windows.Shapes.Rectangle
        {
            Width = 10, Height = 10, Fill = item2Brush, IsHitTestVisible = false,
        };
        Canvas.SetLeft(swatch2, item2X);
        Canvas.SetTop(swatch2, baselineY + 1);
        _canvas.Children.Add(swatch2);

        Canvas.SetLeft(item2, item2X + 10 + 4);
        Canvas.SetTop(item2, baselineY);
        _canvas.Children.Add(item2);
    }

    #endregion

    #region Interactivity (baseline — tooltip + click, không panning/zoom)

    /// <summary>
    /// Only the constructor calls this; the flag keeps repeat calls from stacking handlers.
    /// </summary>
    private void AttachInteractivity()
    {
        if (_tooltipAttached) return;
        _tooltipAttached = true;

        _canvas.MouseMove += OnCanvasMouseMove;
        _canvas.MouseLeave += OnCanvasMouseLeave;
        _canvas.MouseLeftButtonUp += OnCanvasMouseLeftButtonUp;
    }

    /// <summary>
    /// Every move rebuilds the tooltip content from scratch, even over the same bin.
    /// </summary>
    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (_data == null || !_options.EnableHoverTooltip) return;

        var pos = e.GetPosition(_canvas);
        var (chartLeft, chartTop, chartRight, chartBottom) = GetChartRect();
        double chartWidth = chartRight - chartLeft;

        if (pos.X < chartLeft || pos.X > chartRight
            || pos.Y < chartTop || pos.Y > chartBottom)
        {
            // Leaving the plot rectangle, even onto the axis labels, hides the tooltip.
            HideTooltip();
            return;
        }

        // Only X is tested, so any height inside the plot over a bin's slot counts, not just the
        // bar itself.
        int hitIdx = HitTestBinIndex(pos.X, chartLeft, chartWidth);
        if (hitIdx < 0)
        {
            HideTooltip();
            return;
        }

        // Always passes the primary bin; the matching schedule value is looked up inside
        // BuildTooltipContent.
        ShowTooltip(_data.Bins[hitIdx], pos);
    }

    private void OnCanvasMouseLeave(object sender, MouseEventArgs e) => HideTooltip();

    private void OnCanvasMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_data == null || !_options.EnableClickHighlight) return;

        var pos = e.GetPosition(_canvas);
        var (chartLeft, chartTop, chartRight, chartBottom) = GetChartRect();
        double chartWidth = chartRight - chartLeft;

        if (pos.X < chartLeft || pos.X > chartRight
            || pos.Y < chartTop || pos.Y > chartBottom) return;

        int hitIdx = HitTestBinIndex(pos.X, chartLeft, chartWidth);
        if (hitIdx < 0) return;

        // Toggle: click same bin → unhighlight
        _highlightedBinIndex = _highlightedBinIndex == hitIdx ? -1 : hitIdx;
        // Render clears the canvas, so the tooltip disappears until the next mouse move.
        Render(); // re-draw highlight

        // The event fires only when a bin becomes highlighted; clicking the highlighted bin again
        // clears it without raising BinClicked.
        if (_highlightedBinIndex >= 0)
        {
            BinClicked?.Invoke(this, _data.Bins[hitIdx]);
        }
    }

    /// <summary>
    /// The inverse of the date-to-pixel mapping used for drawing; it returns the bin index or -1.
    /// </summary>
    private int HitTestBinIndex(double pixelX, double chartLeft, double chartWidth)
    {
        if (_data == null || _data.Bins.Count == 0 || chartWidth <= 0) return -1;

        // Tổng số ngày trên timeline biểu đồ
        int totalDays = (_data.EndDate.Date - _data.StartDate.Date).Days + 1;
        if (totalDays <= 0) return -1;

        // Chuyển pixelX về mốc ngày tương ứng
        double daysFromStart = Math.Clamp((pixelX - chartLeft) / chartWidth, 0, 0.999999) * totalDays;
        // For example, chartWidth 600 over 30 days with the pointer 310 px right of chartLeft
        // gives 0.5167 × 30 = 15.5, noon of the day at offset 15. Clamping just below 1 keeps the
        // right edge on EndDate rather than the day after.
        var date = _data.StartDate.Date.AddDays(daysFromStart);

        // Bin chứa mốc ngày này
        for (int i = 0; i < _data.Bins.Count; i++)
        {
            var bin = _data.Bins[i];
            // The first bin whose half-open date range holds the instant wins, so overlapping bins
            // resolve to the lowest index and dates in gaps between bins return -1.
            if (date >= bin.BinStart.Date && date < bin.BinEnd.Date) return i;
        }
        return -1;
    }

    private void ShowTooltip(ResourceBin bin, Point mousePos)
    {
        if (_data == null) return;

        // The border is built once and reused; only its Child changes per bin.
        if (_tooltipBorder == null) _tooltipBorder = CreateTooltipBorder();

        var content = BuildTooltipContent(bin);
        _tooltipBorder.Child = content;

        // The default placement is 14 px below and to the right of the pointer.
        double left = mousePos.X + 14;
        double top = mousePos.Y + 14;

        _tooltipBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double tw = TOOLTIP_WIDTH;
        double th = _tooltipBorder.DesiredSize.Height;

        // Flips left using the fixed width and up using the measured height when the tooltip would
        // overflow the canvas.
        if (left + tw > _canvas.ActualWidth) left = mousePos.X - tw - 8;
        if (top + th > _canvas.ActualHeight) top = mousePos.Y - th - 8;
        // After flipping, both coordinates are clamped to at least 2 px so the tooltip never
        // starts off the top or left edge.
        left = Math.Max(2, left);
        top = Math.Max(2, top);

        Canvas.SetLeft(_tooltipBorder, left);
        Canvas.SetTop(_tooltipBorder, top);
        // Z-index 100 keeps the tooltip above the shapes added by Render, which keep the default
        // of 0.
        Panel.SetZIndex(_tooltipBorder, 100);

        // Mouse moves call this repeatedly, so the border is added only when it is not already a
        // child.
        if (!_canvas.Children.Contains(_tooltipBorder))
            _canvas.Children.Add(_tooltipBorder);
    }

    private void HideTooltip()
    {
        // Safe to call when the tooltip was never created or was already removed by Render.
        if (_tooltipBorder != null && _canvas.Children.Contains(_tooltipBorder))
            _canvas.Children.Remove(_tooltipBorder);
    }

    /// <summary>
    /// Not hit-testable, so the tooltip under the pointer doesn't take mouse input from the canvas
    /// beneath.
    /// </summary>
    private static Border CreateTooltipBorder()
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(245, 33, 33, 33)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(66, 66, 66)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(TOOLTIP_PADDING),
            Width = TOOLTIP_WIDTH,
            IsHitTestVisible = false,
        };
        return border;
    }

    private FrameworkElement BuildTooltipContent(ResourceBin bin)
    {
        if (_data == null) return new TextBlock();

        // Vertical StackPanel: date range + value + mode line + contributions (5 max)
        var stack = new StackPanel();
        var whiteBrush = Brushes.White;
        // Grey is used for the date subline, which shows BinEnd minus one day as the last day
        // because BinEnd is exclusive: a bin from day 1 to exclusive day 8 reads day 1 → day 7.
        var greyBrush = new SolidColorBrush(Color.FromRgb(189, 189, 189));

        // Date range + Value, both shown per mode:
        //   Single:  "📅 {range}   — Dự toán/Tiến độ: X {unit}"
        //   Compare: date + "Dự toán: X {unit}", "Tiến độ: Y {unit}", "Chênh: ± Z"
        stack.Children.Add(new TextBlock
        {
            Text = $"📅 {bin.Label}",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = whiteBrush,
            Margin = new Thickness(0, 0, 0, 4),
        });

        // Date subline: khoảng ngày đầy đủ dd/MM/yyyy của bin
        stack.Children.Add(new TextBlock
        {
            Text = $"{bin.BinStart:dd/MM/yyyy} → {bin.BinEnd.AddDays(-1):dd/MM/yyyy}",
            FontSize = 9,
            Foreground = greyBrush,
            Margin = new Thickness(0, 0, 0, 6),
        });

        // Mode-specific value
        string modeLabel;
        // Only Schedule is labelled as schedule. Estimate and every other source read as estimate;
        // Compare writes its own label in the primary line below.
        switch (_data.DataSource)
        {
            case HistogramDataSource.Schedule:
                modeLabel = "Tiến độ";
                break;
            default:
                modeLabel = "Dự toán";
                break;
        }

        // Primary value line
        var primaryLine = _data.DataSource == HistogramDataSource.Compare
            ? $"Dự toán: {bin.Value.ToString(_data.ValueFormat, CultureInfo.InvariantCulture)} {_data.YAxisLabel}"
            : $"{modeLabel}: {bin.Value.ToString(_data.ValueFormat, CultureInfo.InvariantCulture)} {_data.YAxisLabel}";

        // The value colour is teal for schedule data and otherwise a lighter resource tint that
        // stays readable on the dark background.
        var primaryText = new TextBlock
        {
            Text = primaryLine,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = _data.DataSource == HistogramDataSource.Schedule
                ? (Brush)SCHEDULE_BRUSH
                : GetFillBrushForeground(_data.ResourceFilter),
            Margin = new Thickness(0, 0, 0, 4),
        };
        stack.Children.Add(primaryText);

        // COMPARE mode: extra "Tiến độ" line + "Chênh"
        if (_data.DataSource == HistogramDataSource.Compare && _data.ScheduleBins != null)
        {
            // Schedule bins are matched by exact BinStart equality, time included. With no match
            // the schedule value shows as 0.
            var scheduleBin = _data.ScheduleBins.FirstOrDefault(b => b.BinStart == bin.BinStart);
            double scheduleValue = scheduleBin?.Value ?? 0;

            // Tiến độ line
            stack.Children.Add(new TextBlock
            {
                Text = $"Tiến độ: {scheduleValue.ToString(_data.ValueFormat, CultureInfo.InvariantCulture)} {_data.YAxisLabel}",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = SCHEDULE_BRUSH,
                Margin = new Thickness(0, 0, 0, 4),
            });

            // Delta line
            var delta = scheduleValue - bin.Value;
            // The percentage is relative to the estimate, and a zero estimate shows 0%. Estimate
            // 100 with schedule 108 gives "+8 (+8%)" in green; schedule 85 gives "-15 (-15%)" in
            // yellow, the minus coming from number formatting itself.
            var deltaPct = bin.Value > 0 ? (delta / bin.Value) * 100 : 0;
            string deltaSign = delta >= 0 ? "+" : "";
            // Green khi chênh dưới ±10%; yellow otherwise
            var deltaBrush = Math.Abs(deltaPct) < 10
                ? new SolidColorBrush(Color.FromRgb(76, 175, 80))   // green
                : new SolidColorBrush(Color.FromRgb(255, 193, 7));  // yellow

            stack.Children.Add(new TextBlock
            {
                Text = $"Chênh: {deltaSign}{delta.ToString(_data.ValueFormat, CultureInfo.InvariantCulture)} " +
                       $"({deltaSign}{deltaPct:F0}%)",
                FontSize = 10,
                Foreground = deltaBrush,
                Margin = new Thickness(0, 0, 0, 4),
            });
        }

        // Peak banner (T-026) — only if peak
        if (bin.IsPeak && !string.IsNullOrEmpty(bin.PeakReason))
        {
            // Shown only when the bin is a peak and has a non-empty reason.
            stack.Children.Add(new TextBlock
            {
                Text = $"⭐ Peak: {bin.PeakReason}",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)), // yellow
                Margin = new Thickness(0, 0, 0, 6),
            });
        }

        // Contribution list — top 5 entries
        if (bin.Contributions.Count > 0)
        {
            // The separator, header and list appear only when the bin has contributions.
            var sep = new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(66, 66, 66)),
                Margin = new Thickness(0, 2, 0, 6),
            };
            stack.Children.Add(sep);

            var headerText = new TextBlock
            {
                Text = "Đóng góp:",
                FontSize = 10,
                Foreground = greyBrush,
                Margin = new Thickness(0, 0, 0, 3),
            };
            stack.Children.Add(headerText);

            int shown = 0;
            // The first five contributions are taken in the list's own order; nothing is sorted
            // here.
            foreach (var contrib in bin.Contributions.Take(5))
            {
                var line = new TextBlock
                {
                    FontSize = 10,
                    Foreground = whiteBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                    Margin = new Thickness(0, 0, 0, 2),
                };
                // Bold the value, normal rest
                var valStr = contrib.Value.ToString(_data.ValueFormat, CultureInfo.InvariantCulture);
                line.Inlines.Add(new System.Windows.Documents.Run($"  {valStr}") { FontWeight = FontWeights.SemiBold });
                line.Inlines.Add(new System.Windows.Documents.Run($" - {contrib.ItemNormCode} {contrib.ItemName}"));
                stack.Children.Add(line);
                shown++;
            }

            // For example, 8 contributions show 5 lines plus "... +3 mục khác".
            if (bin.Contributions.Count > shown)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = $"  ... +{bin.Contributions.Count - shown} mục khác",
                    FontSize = 9,
                    FontStyle = FontStyles.Italic,
                    Foreground = greyBrush,
                });
            }
        }

        return stack;
    }

    /// <summary>
    /// Lighter tints of the bar colours for text on the dark tooltip; unknown types get white.
    /// </summary>
    private static Brush GetFillBrushForeground(ResourceType type) => type switch
    {
        ResourceType.Labor => new SolidColorBrush(Color.FromRgb(255, 183, 77)),
        ResourceType.Material => new SolidColorBrush(Color.FromRgb(188, 170, 164)),
        ResourceType.Machine => new SolidColorBrush(Color.FromRgb(100, 181, 246)),
        _ => Brushes.White,
    };

    #endregion

    #region Helpers (pixel/date conversion)

    /// <summary>
    /// Reads the live ActualWidth and ActualHeight. Before layout, right and bottom can fall below
    /// left and top; DrawBarsCore and HitTestBinIndex return early when the width is not positive.
    /// </summary>
    private (double left, double top, double right, double bottom) GetChartRect()
    {
        return (
            left: PADDING_LEFT,
            top: PADDING_TOP,
            right: _canvas.ActualWidth - PADDING_RIGHT,
            bottom: _canvas.ActualHeight - PADDING_BOTTOM
        );
    }

    /// <summary>
    /// For example, a date 3 days after StartDate on a 30-day, 600 px plot maps to chartLeft + 60.
    /// Dates outside the range clamp to the plot edges.
    /// </summary>
    private double DateToPixelLocal(DateTime date, double chartLeft, double chartWidth)
    {
        if (_data == null) return chartLeft;

        // totalDays từ startDate → endDate, chuyển date thành pixel
        int totalDays = (_data.EndDate.Date - _data.StartDate.Date).Days + 1;
        // A reversed range is forced to one day so the division stays finite.
        if (totalDays <= 0) totalDays = 1;

        double daysFromStart = (date.Date - _data.StartDate.Date).TotalDays;
        // Clamp
        daysFromStart = Math.Max(0, Math.Min(totalDays, daysFromStart));
        return chartLeft + (chartWidth * daysFromStart / totalDays);
    }

    /// <summary>
    /// Pixel range [left, right) của bin dựa trên BinStart/BinEnd + chart geometry.
    /// Clamp binEnd khi vượt EndDate để tránh invalid range.
    /// </summary>
    private (double left, double right) GetBinPixelRange(ResourceBin bin, double chartLeft, double chartWidth)
    {
        // Applies the same clamping as DrawBarsCore but without the bar gap, giving the full slot.
        // Callers treat a returned right that is not greater than left, including (0, 0), as
        // nothing to draw.
        if (_data == null) return (0, 0);

        // Clamp binStart/End to chart data bounds so pixel range stays within chart
        var clampedStart = bin.BinStart.Date < _data.StartDate.Date
            ? _data.StartDate.Date
            : bin.BinStart.Date;
        var clampedEnd = bin.BinEnd.Date > _data.EndDate.Date.AddDays(1)
            ? _data.EndDate.Date.AddDays(1)
            : bin.BinEnd.Date;

        if (clampedEnd <= clampedStart) return (0, 0);

        // Tổng số ngày trên timeline để convert ngày → pixel
        int totalDays = (_data.EndDate.Date - _data.StartDate.Date).Days + 1;
        if (totalDays <= 0) totalDays = 1;

        double daysFromStart = (clampedStart - _data.StartDate.Date).TotalDays;
        double daysToEnd = (clampedEnd - _data.StartDate.Date).TotalDays;

        double leftPx = chartLeft + (chartWidth * daysFromStart / totalDays);
        double rightPx = chartLeft + (chartWidth * daysToEnd / totalDays);

        return (leftPx, rightPx);
    }

    #endregion
}
