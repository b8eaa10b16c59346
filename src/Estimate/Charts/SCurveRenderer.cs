/*
 * Draws an S-curve cashflow chart from SCurveData onto a WPF Canvas, rebuilding every visual
 * element from scratch on each Render call. A ChartLayout derived from the canvas's current size
 * and the margin options drives the date-to-X and cost-to-Y mappings that every drawing method
 * shares, and the order of those calls sets the stacking order on the canvas. SetData and
 * SetOptions only store state, so the caller must call Render afterwards, while HighlightSegment
 * and ClearHighlight redraw immediately. Mouse handlers attached in the constructor reuse the same
 * layout math to drive a hover crosshair and tooltip, and turn clicks into segment highlights and
 * events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate.Charts;

/// <summary>
/// Custom WPF renderer cho S-Curve cashflow chart.
/// 
/// **Giao diện:**
///   - Solid blue line (anti-aliased, round joins)
///   - Grid mỏng dashed horizontal + ticks ngang (không vertical)
///   - Title top-left "S-Curve Cashflow - Tổng: X VND"
///   - Histogram background tông xanh pha trắng (daily cost)
///   - Marker "hôm nay" dashed vertical red
///   - Legend bên phải title (thanh màu)
///   - X tick format adaptive: dd/MM (≤ 90 ngày), MM/yyyy (≤ 1 năm), Q/yyyy (≤ 3 năm), yyyy (> 3 năm)
///   - Hover tooltip: date + cumulative cost + linked items count
///
/// **Why custom Canvas vs LiveCharts2?** Nhanh, lightweight, full control over style.
/// </summary>
public class SCurveRenderer
{
    private readonly Canvas _canvas;
    private SCurveData? _data;
    private SCurveOptions _options;
    /// <summary>
    /// Persists across renders until SetData or ClearHighlight clears it, so a resize or option
    /// change keeps the highlighted band.
    /// </summary>
    private SCurveSegment? _highlightedSegment;
    /// <summary>
    /// Set when Render bails out because the canvas is too small and reset once a render gets past
    /// the size check, so it is true only while the previous render was skipped.
    /// </summary>
    private bool _lastSkipLogged;

    // Hover state
    private TextBlock? _tooltipText;
    /// <summary>
    /// These overlay elements are recreated by every successful Render, because Children.Clear
    /// discards the old ones. Before the first such render they are null, and OnCanvasMouseMove
    /// returns early while _tooltipBorder is null.
    /// </summary>
    private Border? _tooltipBorder;
    private Line? _hoverCrosshairV;
    private Line? _hoverCrosshairH;
    private Ellipse? _hoverDot;

    /// <summary>
    /// Raised only after a click lands on a segment, and only after the highlight has been redrawn.
    /// </summary>
    public event EventHandler<SCurveSegment?>? SegmentClicked;
    /// <summary>
    /// Raised on every mouse move inside the plot area with the segment under the cursor, which may
    /// be null, and with null when the mouse leaves the canvas.
    /// </summary>
    public event EventHandler<SCurveSegment?>? SegmentHovered;

    public SCurveData? Data => _data;
    public SCurveOptions Options => _options;

    public SCurveRenderer(Canvas canvas, SCurveOptions? options = null)
    {
        // Handlers are attached once here and never detached, so they share the renderer's
        // lifetime and always read whatever _data and _options hold at event time.
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        _options = options ?? new SCurveOptions();

        _canvas.MouseMove += OnCanvasMouseMove;
        _canvas.MouseLeave += OnCanvasMouseLeave;
        _canvas.MouseLeftButtonDown += OnCanvasMouseLeftButtonDown;
    }

    /// <summary>
    /// Set data + bỏ highlight (gọi Render() để vẽ lại).
    /// </summary>
    public void SetData(SCurveData data)
    {
        _data = data;
        // Clears the highlight because the old segment may not exist in the new data.
        _highlightedSegment = null;
    }

    /// <summary>
    /// Set options (gọi Render() để vẽ lại).
    /// </summary>
    public void SetOptions(SCurveOptions options)
    {
        // A null argument falls back to default options rather than leaving _options null, because
        // every render path dereferences it.
        _options = options ?? new SCurveOptions();
    }

    /// <summary>
    /// Highlight 1 segment + render lại (gọi từ event click task list).
    /// </summary>
    public void HighlightSegment(SCurveSegment segment)
    {
        _highlightedSegment = segment;
        // Redraws immediately, unlike SetData and SetOptions.
        Render();
    }

    /// <summary>
    /// Bỏ highlight.
    /// </summary>
    public void ClearHighlight()
    {
        _highlightedSegment = null;
        Render();
    }

    /// <summary>
    /// Render toàn bộ chart từ data + options vào canvas.
    /// Idempotent — gọi nhiều lần OK.
    /// 
    /// Dimensions computed at render-time từ Canvas.ActualWidth/Height (KHÔNG default
    /// để tránh dùng stale dimensions).
    /// </summary>
    public void Render()
    {
        // Clearing first is what lets Render be called repeatedly without piling up duplicate
        // visuals, and it also drops the previous hover overlay, which CreateHoverOverlay
        // recreates at the end.
        _canvas.Children.Clear();

        if (_data == null || _data.CumulativePoints.Count == 0)
        {
            RenderEmptyState();
            return;
        }

        double W = _canvas.ActualWidth;
        double H = _canvas.ActualHeight;

        // ENSURE: chart cần tối thiểu kích thước, tránh WPF clip render khi width < 1
        if (W < 50 || H < 50)
        {
            if (!_lastSkipLogged)
            {
                _lastSkipLogged = true;
            }
            return;
        }
        _lastSkipLogged = false;

        var layout = ComputeLayout(W, H);

        // Call order is stacking order, because Canvas draws later children on top: grid and axes
        // at the back, then histogram bars, today marker, the highlight band, the curve above the
        // band, legend and title, and the hover overlay last.
        if (_options.ShowGridLines) RenderGrid(layout);
        if (_options.ShowAxisLabels) RenderAxes(layout);
        if (_options.ShowHistogram) RenderHistogram(layout);
        if (_options.ShowCurrentDateMarker) RenderCurrentDateMarker(layout);
        if (_highlightedSegment != null) RenderHighlightedSegment(layout);
        if (_options.ShowSCurve) RenderSCurve(layout);
        if (_options.ShowLegend) RenderLegend(layout);
        RenderTitle(layout);

        // Hover overlay layer (always on top)
        CreateHoverOverlay(layout);
    }

    /// <summary>
    /// Compute layout from current canvas size — single source of truth.
    /// </summary>
    private ChartLayout ComputeLayout(double w, double h)
    {
        // Plot width and height are what remain after subtracting the margins. The histogram takes
        // a share of plot height: with chartH 300 and HistogramHeightRatio 0.2, histH is 60, and
        // it is 0 when the histogram is turned off.
        double chartW = w - _options.LeftMargin - _options.RightMargin;
        double chartH = h - _options.TopMargin - _options.BottomMargin;
        double histH = _options.ShowHistogram ? chartH * _options.HistogramHeightRatio : 0;
        return new ChartLayout(w, h,
            _options.LeftMargin, _options.RightMargin,
            _options.TopMargin, _options.BottomMargin,
            chartW, chartH, histH);
    }

    /// <summary>
    /// Total days trên X axis (= TotalDays + 1 inclusive of endpoints).
    /// Used to map date → X coordinate.
    /// </summary>
    private int AxisTotalDays => (_data?.TotalDays ?? 0) + 1;

    /// <summary>
    /// Convert date → X coordinate. X axis spans [StartDate, EndDate] inclusive.
    /// </summary>
    private double DateToX(DateTime date, ChartLayout layout)
    {
        // Each day gets ChartW / AxisTotalDays pixels. With LeftMargin 60, ChartW 500 and 10 axis
        // days, a date 5 days after StartDate maps to 60 + 500 * 5/10 = 310. Dates before
        // StartDate yield X values left of the plot.
        if (_data == null || AxisTotalDays <= 0) return layout.LeftMargin;
        double daysFromStart = (date - _data.StartDate).TotalDays;
        return layout.LeftMargin + layout.ChartW * (daysFromStart / AxisTotalDays);
    }

    /// <summary>
    /// Convert cost value → Y coordinate (canvas Y grows downward, cost grows up).
    /// </summary>
    private double ValueToY(double value, ChartLayout layout)
    {
        // Maps 0 to the chart bottom and TotalCost to the top. With H 400, BottomMargin 40, ChartH
        // 300 and TotalCost 200, a value of 50 gives 400 - 40 - 300 * 0.25 = 285. When TotalCost
        // is zero or less, every value sits on the baseline.
        if (_data == null || _data.TotalCost <= 0) return layout.H - layout.BottomMargin;
        double normalized = value / _data.TotalCost;
        return layout.H - layout.BottomMargin - layout.ChartH * normalized;
    }

    /// <summary>
    /// Convert X coordinate → date (for hover tooltip).
    /// </summary>
    private DateTime XToDate(double x, ChartLayout layout)
    {
        // Inverse of DateToX, with the fraction clamped to [0, 1] so positions in the margins snap
        // to StartDate or to StartDate plus AxisTotalDays. The result keeps its fractional day, so
        // hover dates carry a time of day.
        if (_data == null || AxisTotalDays <= 0) return DateTime.Today;
        double normalized = Math.Clamp((x - layout.LeftMargin) / layout.ChartW, 0, 1);
        return _data.StartDate.AddDays(AxisTotalDays * normalized);
    }

    private void RenderEmptyState()
    {
        // The message distinguishes having no data at all from data whose cumulative series is
        // empty, and shows the linked item and daily point counts for the second case.
        string reason = _data == null
            ? "Chưa load được data từ Hub.\nKiểm tra: đã mở TimeLiner + Estimate?"
            : $"Có data nhưng 0 cumulative points.\n" +
              $"(linked items: {_data.LinkedItemCount}, " +
              $"daily points: {_data.DailyPoints.Count})";
        var msg = new TextBlock
        {
            Text = "📈 " + reason + "\n\nMẹo: bấm '🔍 Debug Hub' để xem chi tiết.",
            TextAlignment = TextAlignment.Center,
            FontSize = 12,
            Foreground = (Brush)new BrushConverter().ConvertFromString(_options.TextColor)!,
            Opacity = 0.7,
        };
        // Measuring with infinite space gives the natural text size, which is used to center the
        // block on the canvas.
        msg.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(msg, (_canvas.ActualWidth - msg.DesiredSize.Width) / 2);
        Canvas.SetTop(msg, (_canvas.ActualHeight - msg.DesiredSize.Height) / 2);
        _canvas.Children.Add(msg);
    }

    private void RenderGrid(ChartLayout layout)
    {
        var gridBrush = (Brush)new BrushConverter().ConvertFromString(_options.GridColor)!;

        // Horizontal dashed grid (5 lines = 20/40/60/80/100%)
        for (int i = 1; i <= 5; i++)
        {
            // Starts at 1, so no 0% line is drawn, and the five lines fall at 20% steps of the
            // plot height, matching the Y tick positions computed in RenderAxes.
            double normalized = i * 1.0 / 5;
            double y = layout.H - layout.BottomMargin - layout.ChartH * normalized;
            var line = new Line
            {
                X1 = layout.LeftMargin,
                Y1 = y,
                X2 = layout.W - layout.RightMargin,
                Y2 = y,
                Stroke = gridBrush,
                StrokeThickness = 0.5,
                StrokeDashArray = new DoubleCollection { 2, 4 },
            };
            _canvas.Children.Add(line);
        }
    }

    private void RenderAxes(ChartLayout layout)
    {
        var axisBrush = (Brush)new BrushConverter().ConvertFromString(_options.AxisColor)!;
        var textBrush = (Brush)new BrushConverter().ConvertFromString(_options.TextColor)!;

        // Y axis line (left edge)
        _canvas.Children.Add(new Line
        {
            X1 = layout.LeftMargin,
            Y1 = layout.TopMargin,
            X2 = layout.LeftMargin,
            Y2 = layout.H - layout.BottomMargin,
            Stroke = axisBrush, StrokeThickness = 1,
        });

        // X axis line (bottom)
        _canvas.Children.Add(new Line
        {
            X1 = layout.LeftMargin,
            Y1 = layout.H - layout.BottomMargin,
            X2 = layout.W - layout.RightMargin,
            Y2 = layout.H - layout.BottomMargin,
            Stroke = axisBrush, StrokeThickness = 1,
        });

        // Y axis ticks (6 ticks: 0, 20%, 40%, 60%, 80%, 100% of total cost)
        for (int i = 0; i <= 5; i++)
        {
            double normalized = i * 1.0 / 5;
            double y = layout.H - layout.BottomMargin - layout.ChartH * normalized;
            // Tick labels are fractions of TotalCost, so the top tick always equals the total and
            // the curve's final point touches it.
            double val = _data!.TotalCost * normalized;

            _canvas.Children.Add(new Line
            {
                X1 = layout.LeftMargin - 5, Y1 = y,
                X2 = layout.LeftMargin, Y2 = y,
                Stroke = axisBrush, StrokeThickness = 1,
            });
            var tickText = new TextBlock
            {
                Text = FormatVnd(val),
                FontSize = 10,
                Foreground = textBrush,
            };
            // Labels sit at a fixed X of 5 inside the left margin. The -7 offset roughly centers
            // the 10pt text on its tick.
            Canvas.SetLeft(tickText, 5);
            Canvas.SetTop(tickText, y - 7);
            _canvas.Children.Add(tickText);
        }

        // X axis ticks (adaptive based on total duration)
        RenderXAxisTicks(layout, axisBrush, textBrush);
    }

    /// <summary>
    /// X axis tick generation — ADAPTIVE format.
    /// Quy tắc:
    ///   - Axis ≤ 14d   &rarr; daily ticks (dd/MM)
    ///   - Total ≤ 30d  &rarr; ~weekly ticks (dd/MM)
    ///   - Total ≤ 90d  &rarr; ~15-day ticks (dd/MM)
    ///   - Total ≤ 365d &rarr; 12 ticks (MM/yyyy)
    ///   - Total ≤ 3y   &rarr; quarterly ticks (Qx/yyyy)
    ///   - Total &gt; 3y   &rarr; yearly ticks (yyyy)
    /// Số tick (ngoài daily) giới hạn trong [4, 12].
    /// </summary>
    private void RenderXAxisTicks(ChartLayout layout, Brush axisBrush, Brush textBrush)
    {
        // dataDays picks the tick density and format. axisDays, one larger, is the span the ticks
        // are spread across, so the last tick lands at the right edge of the plot.
        int dataDays = _data!.TotalDays;
        int axisDays = AxisTotalDays;

        List<DateTime> tickDates;
        string format;

        if (axisDays <= 14)
        {
            // Daily ticks
            var dates = new List<DateTime>(axisDays + 1);
            // Inclusive loop, giving axisDays + 1 ticks. For TotalDays 13, axisDays is 14 and 15
            // daily ticks are drawn, from StartDate to StartDate + 14.
            for (int i = 0; i <= axisDays; i++)
                dates.Add(_data.StartDate.AddDays(i));
            tickDates = dates;
            format = "dd/MM";
        }
        else
        {
            int targetTicks;
            // Only the first three branches can set the month-based and day-based formats.
            // "Q?/yyyy" is an internal marker, never passed to ToString; it is recognized at label
            // time and replaced with a computed quarter.
            if (dataDays <= 30) { targetTicks = dataDays / 7 + 1; format = "dd/MM"; }
            else if (dataDays <= 90) { targetTicks = dataDays / 15 + 1; format = "dd/MM"; }
            else if (dataDays <= 365) { targetTicks = 12; format = "MM/yyyy"; }
            else if (dataDays <= 1095) { targetTicks = dataDays / 90 + 1; format = "Q?/yyyy"; }
            else { targetTicks = dataDays / 365 + 1; format = "yyyy"; }

            // The count is clamped to [4, 12]. For dataDays 20, axisDays 21 and 20/7 + 1 = 3
            // becomes 4, so ticks fall at 0, 5.25, 10.5, 15.75 and 21 days. For dataDays 200 the
            // count is 12 with MM/yyyy labels.
            targetTicks = Math.Min(Math.Max(targetTicks, 4), 12);
            var dates = new List<DateTime>(targetTicks + 1);
            for (int i = 0; i <= targetTicks; i++)
            {
                double t = (double)i / targetTicks;
                // Evenly spaced fractions of the axis can land mid-day, which is why tick dates
                // are not whole days here.
                dates.Add(_data.StartDate.AddDays(axisDays * t));
            }
            tickDates = dates;
        }

        foreach (var tickDate in tickDates)
        {
            double x = DateToX(tickDate, layout);
            _canvas.Children.Add(new Line
            {
                X1 = x, Y1 = layout.H - layout.BottomMargin,
                X2 = x, Y2 = layout.H - layout.BottomMargin + 5,
                Stroke = axisBrush, StrokeThickness = 1,
            });
            // The quarter comes from the month: August gives (8 - 1) / 3 + 1 = 3, producing
            // "Q3/2025"-style text for that year.
            string text = format == "Q?/yyyy"
                ? $"Q{(tickDate.Month - 1) / 3 + 1}/{tickDate.Year}"
                : tickDate.ToString(format);
            var tt = new TextBlock
            {
                Text = text,
                FontSize = 10,
                Foreground = textBrush,
            };
            tt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Each label is centered horizontally on its tick and placed 8 pixels below the X
            // axis.
            Canvas.SetLeft(tt, x - tt.DesiredSize.Width / 2);
            Canvas.SetTop(tt, layout.H - layout.BottomMargin + 8);
            _canvas.Children.Add(tt);
        }
    }

    /// <summary>
    /// Histogram background — daily cost intensity.
    /// Một bar mờ mỗi ngày có cost > 0.
    /// </summary>
    private void RenderHistogram(ChartLayout layout)
    {
        // Bar heights below are scaled against MaxDailyCost, so the busiest day fills the
        // histogram height.
        if (_data!.MaxDailyCost <= 0 || _data.TotalCost <= 0) return;

        // ColorConverter gives a Color rather than a Brush so that its alpha can be replaced with
        // 80 while the RGB is kept.
        var barColor = (Color)ColorConverter.ConvertFromString(_options.HistogramColor)!;
        // Translucent (alpha 80) — phân biệt với đường S-Curve
        var barBrush = new SolidColorBrush(Color.FromArgb(80, barColor.R, barColor.G, barColor.B));

        // Width per day
        double dayWidth = layout.ChartW / Math.Max(AxisTotalDays, 1);
        // A one-pixel gap separates bars, with a floor of 0.8. For ChartW 500 over 10 days, bars
        // are 49 wide; over 1000 days the slot is 0.5 and bars are 0.8, so they overlap.
        double barW = Math.Max(0.8, dayWidth - 1);

        foreach (var pt in _data.DailyPoints)
        {
            // Zero and negative days are skipped, so only positive-cost days get a bar.
            if (pt.Value <= 0) continue;

            double x = DateToX(pt.Date, layout);
            // Heights are relative to the busiest day within HistogramH, not to TotalCost. With
            // MaxDailyCost 1000 and HistogramH 60, a 250 day is 15 pixels tall. Bars under half a
            // pixel are dropped.
            double barH = layout.HistogramH * (pt.Value / _data.MaxDailyCost);
            double yTop = layout.H - layout.BottomMargin - barH;
            if (barH < 0.5) continue;

            var bar = new Rectangle { Width = barW, Height = barH, Fill = barBrush };
            // The bar's left edge is the day's start X, so each bar fills that day's slot from the
            // left.
            Canvas.SetLeft(bar, x);
            Canvas.SetTop(bar, yTop);
            _canvas.Children.Add(bar);
        }
    }

    /// <summary>
    /// Marker "hôm nay" — dashed vertical line + label.
    /// </summary>
    private void RenderCurrentDateMarker(ChartLayout layout)
    {
        var today = DateTime.Today;
        // Inclusive on both ends. When today falls outside the data range, no marker is drawn.
        if (today < _data!.StartDate || today > _data.EndDate) return;

        double x = DateToX(today, layout);
        var markerBrush = (Brush)new BrushConverter().ConvertFromString(_options.CurrentDateMarkerColor)!;

        // Vertical dashed line
        _canvas.Children.Add(new Line
        {
            X1 = x, Y1 = layout.TopMargin,
            X2 = x, Y2 = layout.H - layout.BottomMargin,
            Stroke = markerBrush,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            Opacity = 0.7,
        });

        // "Hôm nay" label
        var label = new TextBlock
        {
            Text = "Hôm nay",
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = markerBrush,
            Background = Brushes.White,
            Padding = new Thickness(3, 1, 3, 1),
        };
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(label, x - label.DesiredSize.Width / 2);
        // The label sits 14 pixels above the plot top, inside the top margin, with a white
        // background so it stays readable over grid lines.
        Canvas.SetTop(label, layout.TopMargin - 14);
        _canvas.Children.Add(label);
    }

    /// <summary>
    /// Highlight clicked segment — translucent vertical band.
    /// </summary>
    private void RenderHighlightedSegment(ChartLayout layout)
    {
        var seg = _highlightedSegment!;
        // The segment is skipped when it lies entirely outside the data range. Otherwise its ends
        // are clamped into [StartDate, EndDate] below.
        if (seg.SegmentEnd < _data!.StartDate || seg.SegmentStart > _data.EndDate) return;

        double x1 = DateToX(seg.SegmentStart < _data.StartDate ? _data.StartDate : seg.SegmentStart, layout);
        double x2 = DateToX(seg.SegmentEnd > _data.EndDate ? _data.EndDate : seg.SegmentEnd, layout);

        var highlightColor = (Color)ColorConverter.ConvertFromString(_options.HighlightColor)!;
        var highlightBrush = new SolidColorBrush(Color.FromArgb(60, highlightColor.R, highlightColor.G, highlightColor.B));

        // The 2-pixel minimum keeps segments that start and end on the same date visible as a thin
        // band.
        var rect = new Rectangle
        {
            Width = Math.Max(2, x2 - x1),
            Height = layout.ChartH,
            Fill = highlightBrush,
        };
        Canvas.SetLeft(rect, x1);
        Canvas.SetTop(rect, layout.TopMargin);
        _canvas.Children.Add(rect);
    }

    /// <summary>
    /// Render the S-Curve cumulative line — solid polyline, round joins.
    /// </summary>
    private void RenderSCurve(ChartLayout layout)
    {
        var curveBrush = (Brush)new BrushConverter().ConvertFromString(_options.SCurveColor)!;

        var polyline = new Polyline
        {
            Stroke = curveBrush,
            StrokeThickness = 2.5,
            StrokeLineJoin = PenLineJoin.Round,
        };

        // Start at (StartDate, 0)
        double x0 = DateToX(_data!.StartDate, layout);
        double y0 = layout.H - layout.BottomMargin;
        polyline.Points.Add(new Point(x0, y0));

        foreach (var pt in _data.CumulativePoints)
        {
            double x = DateToX(pt.Date, layout);
            double y = ValueToY(pt.Value, layout);
            polyline.Points.Add(new Point(x, y));
        }

        // Append endpoint trailing at EndDate (close til total cost)
        if (_data.CumulativePoints.Count > 0)
        {
            // The tail goes one day past EndDate at full TotalCost and is added only when it lies
            // more than half a pixel right of the last point, which avoids a duplicate vertex.
            double xEnd = DateToX(_data.EndDate.AddDays(1), layout);
            double yEnd = ValueToY(_data.TotalCost, layout);
            double xLast = polyline.Points[^1].X;
            if (xEnd > xLast + 0.5)
                polyline.Points.Add(new Point(xEnd, yEnd));
        }

        // Resetting to the full thickness before any animation means the line is visible at its
        // final width if the animation below is disabled or fails.
        polyline.StrokeThickness = 2.5;
        _canvas.Children.Add(polyline);

        // Animate on load if enabled
        if (_options.AnimateOnDataChange)
        {
            try
            {
                // HoldEnd keeps the thickness at 2.5 after the animation completes. Exceptions are
                // swallowed, so a failed animation leaves the static line in place.
                var anim = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 2.5,
                    Duration = TimeSpan.FromMilliseconds(_options.AnimationDurationMs),
                    FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd,
                };
                polyline.BeginAnimation(Polyline.StrokeThicknessProperty, anim);
            }
            catch { /* animation fail → silent fallback */ }
        }
    }

    /// <summary>
    /// Title top-left: "S-Curve Cashflow - Tổng: {Total} VND".
    /// </summary>
    private void RenderTitle(ChartLayout layout)
    {
        var textBrush = (Brush)new BrushConverter().ConvertFromString(_options.TextColor)!;

        var title = new TextBlock
        {
            Text = $"S-Curve Cashflow - Tổng: {FormatVnd(_data!.TotalCost)} VND " +
                   $"({AxisTotalDays} ngày)",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = textBrush,
        };
        Canvas.SetLeft(title, layout.LeftMargin);
        Canvas.SetTop(title, 4);
        _canvas.Children.Add(title);

        // Unlinked items warning (top-right)
        if (_data.UnlinkedItemCount > 0)
        {
            var warn = new TextBlock
            {
                Text = $"⚠ {_data.UnlinkedItemCount} dòng chưa link " +
                       $"({FormatVnd(_data.UnlinkedCost)} VND chưa tính đúng vào S-Curve)",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(230, 81, 0)),
                FontStyle = FontStyles.Italic,
            };
            warn.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(warn, layout.W - layout.RightMargin - warn.DesiredSize.Width);
            Canvas.SetTop(warn, 4);
            _canvas.Children.Add(warn);
        }
    }

    /// <summary>
    /// Legend bên phải title: tích lũy line + chi phí ngày bar.
    /// </summary>
    private void RenderLegend(ChartLayout layout)
    {
        var textBrush = (Brush)new BrushConverter().ConvertFromString(_options.TextColor)!;
        var curveBrush = (Brush)new BrushConverter().ConvertFromString(_options.SCurveColor)!;
        var barColor = (Color)ColorConverter.ConvertFromString(_options.HistogramColor)!;
        // Alpha 150 makes the legend swatch stronger than the alpha 80 bars so it stays
        // recognizable at its small size.
        var legendBarBrush = new SolidColorBrush(Color.FromArgb(150, barColor.R, barColor.G, barColor.B));

        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        // Tích lũy (solid thick line)
        panel.Children.Add(new Rectangle
        {
            Width = 16, Height = 3,
            Fill = curveBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Tích lũy",
            FontSize = 10,
            Foreground = textBrush,
            Margin = new Thickness(0, 0, 12, 0),
        });

        // Chi phí ngày (translucent bar)
        panel.Children.Add(new Rectangle
        {
            Width = 12, Height = 8,
            Fill = legendBarBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Chi phí ngày",
            FontSize = 10,
            Foreground = textBrush,
        });

        // Đặt ngay bên phải title (đo title để lấy chiều rộng)
        var title = new TextBlock
        {
            Text = $"S-Curve Cashflow - Tổng: {FormatVnd(_data!.TotalCost)} VND " +
                   $"({AxisTotalDays} ngày)",
            FontSize = 12, FontWeight = FontWeights.Bold,
        };
        title.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double titleRight = layout.LeftMargin + title.DesiredSize.Width + 24;

        Canvas.SetLeft(panel, titleRight);
        Canvas.SetTop(panel, 4);
        _canvas.Children.Add(panel);
    }

    /// <summary>
    /// Hover overlay — crosshair lines + dot + tooltip (ẩn cho tới khi hover).
    /// </summary>
    private void CreateHoverOverlay(ChartLayout layout)
    {
        // All overlay parts start collapsed and have hit testing disabled, so they never intercept
        // the mouse events that position them.
        _hoverCrosshairV = new Line
        {
            Stroke = Brushes.Gray,
            StrokeThickness = 0.5,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(_hoverCrosshairV);

        _hoverCrosshairH = new Line
        {
            Stroke = Brushes.Gray,
            StrokeThickness = 0.5,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(_hoverCrosshairH);

        var dotColor = (Brush)new BrushConverter().ConvertFromString(_options.SCurveColor)!;
        _hoverDot = new Ellipse
        {
            Width = 8, Height = 8,
            Fill = Brushes.White,
            Stroke = dotColor,
            StrokeThickness = 2,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(_hoverDot);

        _tooltipText = new TextBlock
        {
            FontSize = 11,
            Foreground = Brushes.White,
            Padding = new Thickness(8, 4, 8, 4),
        };
        // A near-opaque dark background with white text keeps the tooltip readable over any chart
        // content.
        _tooltipBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(220, 33, 33, 33)),
            CornerRadius = new CornerRadius(4),
            Child = _tooltipText,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(_tooltipBorder);
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (!_options.EnableHoverTooltip || _data == null) return;
        if (_tooltipBorder == null) return;

        var pos = e.GetPosition(_canvas);
        double W = _canvas.ActualWidth;
        double H = _canvas.ActualHeight;
        // Hover needs at least 100 by 100 pixels, a stricter limit than Render's 50, and
        // recomputes the layout from the current size on every move.
        if (W < 100 || H < 100) return;

        var layout = ComputeLayout(W, H);

        // Outside the plot rectangle the overlay is hidden without raising SegmentHovered.
        if (pos.X < layout.LeftMargin || pos.X > layout.W - layout.RightMargin ||
            pos.Y < layout.TopMargin || pos.Y > layout.H - layout.BottomMargin)
        {
            HideHover();
            return;
        }

        var hoverDate = XToDate(pos.X, layout);
        // The dot and horizontal crosshair follow the cumulative value that
        // SCurveDataService.GetCumulativeAt returns for the hover date, not the mouse Y.
        double hoverCumulative = SCurveDataService.GetCumulativeAt(_data, hoverDate);

        double dotY = ValueToY(hoverCumulative, layout);

        _hoverCrosshairV!.X1 = pos.X; _hoverCrosshairV.X2 = pos.X;
        _hoverCrosshairV.Y1 = layout.TopMargin;
        _hoverCrosshairV.Y2 = layout.H - layout.BottomMargin;
        _hoverCrosshairV.Visibility = Visibility.Visible;

        _hoverCrosshairH!.X1 = layout.LeftMargin;
        _hoverCrosshairH.X2 = layout.W - layout.RightMargin;
        _hoverCrosshairH.Y1 = dotY; _hoverCrosshairH.Y2 = dotY;
        _hoverCrosshairH.Visibility = Visibility.Visible;

        Canvas.SetLeft(_hoverDot, pos.X - 4);
        Canvas.SetTop(_hoverDot, dotY - 4);
        _hoverDot!.Visibility = Visibility.Visible;

        var hoverSegment = SCurveDataService.FindSegmentAt(_data, hoverDate);
        // The percentage and remainder are both based on TotalCost, and the percentage is forced
        // to 0 when the total is zero.
        double totalPct = _data.TotalCost > 0 ? (hoverCumulative / _data.TotalCost) * 100 : 0;
        string tooltip = $"📅 {hoverDate:dd/MM/yyyy}\n" +
                         $"💰 Tích lũy: {FormatVnd(hoverCumulative)} ({totalPct:N1}%)\n" +
                         $"📊 Còn lại: {FormatVnd(_data.TotalCost - hoverCumulative)}";
        if (hoverSegment != null)
        {
            tooltip += $"\n🔗 Task: {hoverSegment.TaskName}\n" +
                       $"   ({hoverSegment.LinkedItemIds.Count} dòng dự toán linked)";
        }

        _tooltipText!.Text = tooltip;
        _tooltipText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double tW = _tooltipText.DesiredSize.Width;
        double tH = _tooltipText.DesiredSize.Height;

        // The tooltip sits 12 pixels below-right of the cursor and flips to the other side when it
        // would pass within 4 pixels of the canvas edge. With the cursor at X 700, a width of 150
        // and a canvas width of 800, 712 + 150 exceeds 796, so it moves to 538.
        double tx = pos.X + 12;
        if (tx + tW > layout.W - 4) tx = pos.X - tW - 12;
        double ty = pos.Y + 12;
        if (ty + tH > layout.H - 4) ty = pos.Y - tH - 12;

        Canvas.SetLeft(_tooltipBorder, tx);
        Canvas.SetTop(_tooltipBorder, ty);
        _tooltipBorder.Visibility = Visibility.Visible;

        SegmentHovered?.Invoke(this, hoverSegment);
    }

    private void OnCanvasMouseLeave(object sender, MouseEventArgs e)
    {
        HideHover();
        SegmentHovered?.Invoke(this, null);
    }

    private void OnCanvasMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only X is checked, so a click at any height within the plot's horizontal range can
        // select a segment.
        if (!_options.EnableClickHighlight || _data == null) return;

        var pos = e.GetPosition(_canvas);
        var layout = ComputeLayout(_canvas.ActualWidth, _canvas.ActualHeight);

        if (pos.X < layout.LeftMargin || pos.X > layout.W - layout.RightMargin) return;

        var clickedDate = XToDate(pos.X, layout);
        var clicked = SCurveDataService.FindSegmentAt(_data, clickedDate);

        // A click that hits no segment leaves any existing highlight unchanged.
        if (clicked == null) return;

        HighlightSegment(clicked);
        SegmentClicked?.Invoke(this, clicked);
    }

    /// <summary>
    /// Each element is null-checked because the mouse can leave before any successful Render has
    /// created the overlay.
    /// </summary>
    private void HideHover()
    {
        if (_hoverCrosshairV != null) _hoverCrosshairV.Visibility = Visibility.Collapsed;
        if (_hoverCrosshairH != null) _hoverCrosshairH.Visibility = Visibility.Collapsed;
        if (_hoverDot != null) _hoverDot.Visibility = Visibility.Collapsed;
        if (_tooltipBorder != null) _tooltipBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Scales to tỷ (10^9, two decimals), tr (10^6, one decimal) or K (thousands, no decimals). For
    /// example, 2,500,000 becomes 2.5 tr and 999 stays 999. Negative values fall through to the
    /// plain N0 format.
    /// </summary>
    private static string FormatVnd(double value)
    {
        if (value >= 1_000_000_000) return $"{value / 1_000_000_000:N2} tỷ";
        if (value >= 1_000_000) return $"{value / 1_000_000:N1} tr";
        if (value >= 1000) return $"{value / 1000:N0} K";
        return $"{value:N0}";
    }

    /// <summary>
    /// Chart layout — single source of truth for coordinate mapping.
    /// </summary>
    private record ChartLayout(double W, double H,
                               double LeftMargin, double RightMargin,
                               double TopMargin, double BottomMargin,
                               double ChartW, double ChartH,
                               double HistogramH);
}
