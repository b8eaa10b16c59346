/*
 * Draws an earned-value S-curve chart (PV, EV and AC cumulative lines, forecast, BAC, earned
 * schedule and status-date line) as a WPF element, using the EvmCurve that EvmService builds for a
 * project and status date. The drawing sits on three stacked DrawingVisual layers: background,
 * series and hover. Refresh builds the curve and calls Redraw. Redraw works out the plot
 * rectangle, the DPI factor and the Y-axis top, then repaints all three layers. Mouse movement
 * repaints only the hover layer, through SetHover. The fields _curve, _plot, _yTop and
 * _pixelsPerDip are shared by every drawing and coordinate helper, so they must be set by Redraw
 * before anything reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Controls
{
    /// <summary>
    /// Biểu đồ S-Curve kiểu Primavera P6 / MS Project — PV / EV / AC (xanh dương / xanh lá / cam) lũy kế theo
    /// mốc thời gian, dự báo EAC cho đoạn tương lai, BAC, mốc Earned Schedule, và đường ngày báo cáo.
    /// Vẽ bằng DrawingVisual:
    ///  • trục do ta tự dựng từ giá trị thực;
    ///  • ba lớp visual: lớp nền (trục/lưới/mốc kế hoạch/chú giải), lớp đường dữ liệu
    ///    (BAC/PV/EV/AC/dự báo/ES/đường ngày báo cáo) và lớp rê chuột;
    ///  • rê chuột để xem chi tiết một ngày: đường dọc, chấm đúng ngày, hộp giá trị PV/EV/AC/SV/CV.
    /// </summary>
    public class EvmSCurveCanvas : FrameworkElement
    {
        /// <summary>
        /// Null until Refresh runs; the coordinate helpers dereference it with "!", so they may
        /// only run once a curve exists.
        /// </summary>
        private EvmCurve? _curve;
        /// <summary>
        /// Day under the mouse, already snapped to midnight and clamped to the chart range; null
        /// means no crosshair or value box is drawn.
        /// </summary>
        private DateTime? _hoverDate;
        /// <summary>
        /// Plot area in element coordinates, recomputed on every Redraw; DateToX, ValToY, XToDate
        /// and the hit check in OnMouseMove all depend on it.
        /// </summary>
        private Rect _plot;
        /// <summary>
        /// Value at the top of the Y axis, taken from NiceAxis; it starts at 1 so ValToY never
        /// divides by zero before the first Redraw.
        /// </summary>
        private double _yTop = 1;
        /// <summary>
        /// DPI scale passed to every FormattedText; Redraw refreshes it so text measures correctly
        /// after moving between monitors.
        /// </summary>
        private double _pixelsPerDip = 1;

        // Lề vẽ (nhãn trục Y bên trái, trục X bên dưới).
        private const double PAD_L = 54, PAD_R = 14, PAD_T = 30, PAD_B = 36;

        /// <summary>
        /// Order of the three layers in GetVisualChild sets the z-order: background at the bottom,
        /// then series, with hover on top.
        /// </summary>
        private readonly DrawingVisual _bgVisual = new DrawingVisual();
        private readonly DrawingVisual _seriesVisual = new DrawingVisual();
        private readonly DrawingVisual _hoverVisual = new DrawingVisual();

        /// <summary>
        /// Registers the layers and wires the mouse handlers; nothing is drawn until the element
        /// has a size and Refresh has supplied a curve.
        /// </summary>
        public EvmSCurveCanvas()
        {
            // AddVisualChild only links the visuals to this element; they appear on screen because
            // VisualChildrenCount and GetVisualChild expose them.
            AddVisualChild(_bgVisual);
            AddVisualChild(_seriesVisual);
            AddVisualChild(_hoverVisual);
            IsHitTestVisible = true;
            SnapsToDevicePixels = true;
            // Leaving the element clears the hover date, and SetHover then repaints an empty hover
            // layer.
            MouseMove += OnMouseMove;
            MouseLeave += (_, _) => SetHover(null);
        }

        /// <summary>
        /// Must stay equal to the number of visuals added in the constructor; any index other than
        /// 0 or 1 returns the hover layer.
        /// </summary>
        protected override int VisualChildrenCount => 3;
        protected override Visual GetVisualChild(int index)
            => index == 0 ? _bgVisual : (index == 1 ? _seriesVisual : _hoverVisual);

        /// <summary>Nạp dữ liệu S-Curve cho trang tiến độ; gọi lại mỗi khi đổi ngày trạng thái hoặc tiến độ.</summary>
        public void Refresh(GanttProject? project, DateTime statusDate)
        {
            // The hover date is cleared because the old day may fall outside the new curve's
            // range.
            _curve = EvmService.Instance.BuildCurve(project, statusDate);
            _hoverDate = null;
            Redraw();
        }

        /// <summary>
        /// Repaints everything; call after data or size changes. The hover layer is redrawn too, so
        /// an existing hover box follows the new scale.
        /// </summary>
        public void Redraw()
        {
            double w = ActualWidth, h = ActualHeight;
            // Returns without touching the layers, so whatever was drawn before stays until a
            // resize brings the element back above 40 px.
            if (w < 40 || h < 40) return; // tab đang ẩn — RenderSizeChanged sẽ vẽ lại khi hiện
            _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Each side of the plot is at least 10 px. Example: a 300×200 element gives a plot at
            // (54, 30) sized 232×134.
            _plot = new Rect(PAD_L, PAD_T, Math.Max(10, w - PAD_L - PAD_R), Math.Max(10, h - PAD_T - PAD_B));

            // With no data, or with no positive maximum, only the message layer is drawn and the
            // other two layers are cleared.
            if (_curve == null || _curve.IsEmpty || _curve.MaxValue <= 0)
            {
                DrawEmpty(w, h);
                return;
            }

            // 4% headroom above the largest value. Example: MaxValue 1e9 → 1.04e9, step 2.5e8, top
            // = ceil(4.16) × 2.5e8 = 1.25e9.
            _yTop = NiceAxis(_curve.MaxValue * 1.04, out _);
            DrawBackground(w, h);
            DrawSeries();
            DrawHover();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Takes all the space offered; the fallback 300×200 applies only when a parent
            // measures with infinite space, such as a ScrollViewer.
            double w = double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width;
            double h = double.IsInfinity(availableSize.Height) ? 200 : availableSize.Height;
            return new Size(w, h);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Every size change redraws all layers; this is also how a previously hidden tab gets
            // painted.
            Redraw();
        }

        // ======================================================================
        // NỀN: vùng vẽ, vùng tương lai, trục, lưới, mốc bắt đầu/kết thúc kế hoạch, chú giải
        // ======================================================================
        private void DrawBackground(double w, double h)
        {
            // Only reached from Redraw after the null and empty checks, so the "!" holds.
            var curve = _curve!;
            using var dc = _bgVisual.RenderOpen();
            dc.DrawRectangle(HitBrush, null, new Rect(0, 0, w, h)); // lớp gần trong suốt để nhận chuột trên toàn vùng

            // White plot background under the future band, grid and frame.
            dc.DrawRectangle(PlotBg, null, _plot);

            // Vùng tương lai (sau ngày báo cáo) nền xám nhạt như thanh trạng thái P6.
            double xSD = DateToX(curve.StatusDate);
            // The band starts at the status date, clamped to the plot's left edge, so a status
            // date before the range shades the whole plot and one after it shades nothing.
            if (xSD < _plot.Right)
            {
                double x0 = Math.Max(_plot.Left, xSD);
                dc.DrawRectangle(FutureBg, null, new Rect(x0, _plot.Top, _plot.Right - x0, _plot.Height));
            }

            // Trục Y + lưới ngang + nhãn.
            NiceAxis(curve.MaxValue * 1.04, out double yStep);
            // Calls NiceAxis with the same input as Redraw so the step matches _yTop. The 1%
            // tolerance keeps the top label from being lost to floating-point drift from repeated
            // additions. The zero line gets a label but no grid line, because the X axis is drawn
            // there later.
            for (double v = 0; v <= _yTop + yStep * 0.01; v += yStep)
            {
                // Snap centres the 1-px line on a pixel so it renders sharp instead of blurred
                // across two rows.
                double y = Snap(ValToY(v));
                if (v > 0)
                    dc.DrawLine(GridPen, new Point(_plot.Left, y), new Point(_plot.Right, y));
                // The label is right-aligned 6 px left of the plot and vertically centred on its
                // grid line.
                var t = Text(FormatAxisMoney(v, yStep), 10, TextBrush);
                dc.DrawText(t, new Point(_plot.Left - t.Width - 6, y - t.Height / 2));
            }

            // Trục X + lưới dọc: chọn đơn vị ngày, tuần, nửa tháng, tháng, quý, nửa năm hoặc năm
            // theo khoảng thời gian thực & bề rộng vẽ.
            var xTicks = BuildDateTicks(curve.RangeStart, curve.RangeEnd, _plot.Width, out string xFmt);

            // Plan start and finish markers; DateTime.MinValue means the date is absent.
            var xEvents = new List<(double x, FormattedText text)>();
            if (curve.PlanStart != DateTime.MinValue)
                xEvents.Add((DateToX(curve.PlanStart), Text(curve.PlanStart.ToString("dd/MM"), 10, PvBrush, true)));
            if (curve.PlanFinish != DateTime.MinValue && curve.PlanFinish != curve.PlanStart)
            {
                double x = DateToX(curve.PlanFinish);
                var t = Text(curve.PlanFinish.ToString("dd/MM"), 10, PvBrush, true);
                // The finish marker is kept only if its label does not collide with the start
                // label: the centres must be more than half the summed widths plus 6 px apart.
                // Example: two 30-px labels need more than 36 px between them.
                if (xEvents.Count == 0 || Math.Abs(x - xEvents[0].x) > (t.Width + xEvents[0].text.Width) / 2 + 6)
                    xEvents.Add((x, t));
            }
            {
                var events = xEvents;
                // Tick labels sit 5 px below the axis; event labels go 4 px lower still to make
                // room for their triangle.
                double labelY = _plot.Bottom + 5;
                double lastRight = double.NegativeInfinity;
                // Each tick always gets a grid line; its label is drawn only if it fits inside the
                // element and clears both the previous label and every event label.
                foreach (var tk in xTicks)
                {
                    double x = Snap(DateToX(tk));
                    dc.DrawLine(GridPen, new Point(x, _plot.Top), new Point(x, _plot.Bottom));
                    var t = Text(tk.ToString(xFmt), 10, TextBrush);
                    double tx = x - t.Width / 2;
                    if (tx < _plot.Left - 4 || tx + t.Width > w - 2) continue;
                    // lastRight tracks the right edge of the last drawn label; skipped labels
                    // don't update it, so the next tick is tested against the last visible label.
                    if (tx < lastRight + 6) continue; // không chồng nhãn vào nhau hay vào nhãn mốc sự kiện
                    bool hitsEvent = false;
                    foreach (var (ex, et) in events)
                        if (Math.Abs(ex - x) < (et.Width + t.Width) / 2 + 6) { hitsEvent = true; break; }
                    if (hitsEvent) continue;
                    // The small tick mark is drawn only for labelled ticks.
                    dc.DrawLine(AxisPen, new Point(x, _plot.Bottom), new Point(x, _plot.Bottom + 3));
                    dc.DrawText(t, new Point(tx, labelY));
                    lastRight = tx + t.Width;
                }
                // Event markers are drawn after the ticks so their dashed line and triangle sit
                // above the grid.
                foreach (var (x0, t) in events)
                {
                    double x = Snap(x0);
                    dc.DrawLine(PlanPen, new Point(x, _plot.Top), new Point(x, _plot.Bottom));
                    var tri = new StreamGeometry();
                    using (var g = tri.Open())
                    {
                        g.BeginFigure(new Point(x, _plot.Bottom), true, true);
                        g.LineTo(new Point(x - 4, _plot.Bottom + 5), true, false);
                        g.LineTo(new Point(x + 4, _plot.Bottom + 5), true, false);
                    }
                    tri.Freeze();
                    dc.DrawGeometry(PvBrush, null, tri);
                    // Unlike tick labels, event labels are never dropped; they are clamped to stay
                    // 2 px inside the element.
                    double tx = Math.Clamp(x - t.Width / 2, 2, w - t.Width - 2);
                    dc.DrawText(t, new Point(tx, labelY + 4));
                }
            }

            // Khung quanh vùng vẽ + trục X rõ nét.
            dc.DrawRectangle(null, FramePen,
                new Rect(Snap(_plot.Left), Snap(_plot.Top),
                         Math.Round(_plot.Width), Math.Round(_plot.Height)));
            // The axis line is drawn over the frame's bottom edge in the darker axis pen.
            dc.DrawLine(AxisPen, new Point(Snap(_plot.Left), Snap(_plot.Bottom)),
                                 new Point(Snap(_plot.Right), Snap(_plot.Bottom)));

            // Chú giải nhỏ phía trên vùng vẽ; dùng nhãn ngắn khi bề rộng không đủ.
            DrawLegend(dc, w);
        }

        /// <summary>
        /// Lays the legend out in one row starting at the plot's left edge. It uses the long
        /// captions only when their total width fits the element width minus both margins.
        /// </summary>
        private void DrawLegend(DrawingContext dc, double w)
        {
            var items = new[]
            {
                (full: "PV kế hoạch", dot: "PV", pen: PvPen),
                (full: "EV thực hiện", dot: "EV", pen: EvPen),
                (full: "AC chi phí", dot: "AC", pen: AcPen),
                (full: "Dự báo", dot: "Dự báo", pen: AcFcPen)
            };
            // Per item: 16 px sample line, 5 px gap, text width, then 12 px spacing; the last
            // item's spacing is subtracted.
            double Total(bool useLong)
            {
                double s = 0;
                foreach (var it in items) s += 21 + Text(useLong ? it.full : it.dot, 10, TextBrush).Width + 12;
                return s - 12;
            }
            bool useLong = Total(true) <= w - PAD_L - PAD_R;
            // y = 9 puts the legend in the 30-px top margin, above the status-date label.
            double x = _plot.Left, y = 9;
            foreach (var it in items)
            {
                var t = Text(useLong ? it.full : it.dot, 10, TextBrush);
                double ly = y + t.Height / 2;
                dc.DrawLine(it.pen, new Point(x, ly), new Point(x + 16, ly));
                dc.DrawText(t, new Point(x + 16 + 5, y));
                x += 21 + t.Width + 12;
            }
        }

        // ======================================================================
        // DỮ LIỆU: BAC, đường PV (nền xanh dương nhạt + đường), dự báo, ES, EV/AC lũy kế và ngày trạng thái
        // ======================================================================
        private void DrawSeries()
        {
            // The fixed drawing order puts the PV fill under everything, with EV and AC lines
            // above the forecast and earned-schedule lines and the status markers on top.
            var curve = _curve!;
            var s = curve.Summary;
            using var dc = _seriesVisual.RenderOpen();
            // The clip is widened 8 px above and 1 px on each side of the plot so the status-date
            // badge (Top − 7) and line caps are not cut off; everything is popped at the end.
            dc.PushClip(new RectangleGeometry(new Rect(_plot.Left - 1, _plot.Top - 8, _plot.Width + 2, _plot.Height + 9)));

            // Đường ngang BAC.
            if (s.BAC > 0)
            {
                // ValToY clamps to 102% of the axis, so BAC is never drawn far above the plot.
                double y = Snap(ValToY(s.BAC));
                dc.DrawLine(BacPen, new Point(_plot.Left, y), new Point(_plot.Right, y));
                var t = Text("BAC " + EvmService.FormatMoneyShort(s.BAC), 9.5, TextBrush);
                dc.DrawText(t, new Point(_plot.Left + 4, y - t.Height - 1));
            }

            // PV: nền xanh dương nhạt tới trục X rồi đến đường.
            if (curve!.PV.Count > 0)
            {
                // Closed, filled, unstroked polygon: from the X axis at the first PV date, along
                // every PV point, then down to the axis at the last PV date.
                var fill = new StreamGeometry();
                using (var g = fill.Open())
                {
                    g.BeginFigure(new Point(DateToX(curve.PV[0].Date), _plot.Bottom), true, true);
                    foreach (var p in curve.PV) g.LineTo(Pt(p), false, false);
                    g.LineTo(new Point(DateToX(curve.PV[^1].Date), _plot.Bottom), false, false);
                }
                fill.Freeze();
                dc.DrawGeometry(PvFill, null, fill);
                DrawPolyline(dc, curve.PV, PvPen);
            }

            // Dự báo: EV kéo tới ngày kết thúc dự báo, AC tới EAC; nhãn ngày + EAC ở đầu đường.
            if (curve.ForecastShown is DateTime fEnd && fEnd > curve.StatusDate && s.BAC > 0)
            {
                // The forecast runs only when a shown end later than the status date exists and
                // BAC is positive.
                var sd = curve.StatusDate;
                // frac is the share of the full forecast span that is visible; with no
                // ForecastFinish the span equals the shown span and frac is 1. Example: status 1
                // Jan, ForecastFinish 31 Jan, shown end 16 Jan → frac 0.5; EV 40, BAC 100 → evT
                // 70.
                double frac = ((curve.ForecastFinish ?? fEnd) - sd).TotalDays is double span && span > 0
                    ? Math.Clamp((fEnd - sd).TotalDays / span, 0, 1) : 1;
                double evT = s.EV + (s.BAC - s.EV) * frac;
                dc.DrawLine(EvFcPen, new Point(DateToX(sd), ValToY(s.EV)), new Point(DateToX(fEnd), ValToY(evT)));
                // The AC projection toward EAC is drawn only when the summary reports a CPI.
                if (s.HasCPI)
                {
                    // Same linear interpolation as EV: AC 50, EAC 120, frac 0.5 → 85.
                    double acT = s.AC + (s.EAC - s.AC) * frac;
                    var acEnd = new Point(DateToX(fEnd), ValToY(acT));
                    dc.DrawLine(AcFcPen, new Point(DateToX(sd), ValToY(s.AC)), acEnd);
                    dc.DrawEllipse(null, AcFcPen, acEnd, 3, 3);
                    var lab = Text("EAC " + EvmService.FormatMoneyShort(s.EAC), 9.5, AcBrush, true);
                    double labX = acEnd.X - lab.Width - 6, labY = acEnd.Y - lab.Height - 3;
                    double bacY = ValToY(s.BAC);
                    // If the BAC line crosses the label's band, padded by 3 px, the label moves
                    // below the end point so it doesn't sit on the BAC line.
                    bool overlapsBac = bacY > labY - 3 && bacY < labY + lab.Height + 3;
                    if (overlapsBac) labY = acEnd.Y + 4;
                    // Kept at least 2 px inside the plot's left edge when the endpoint is near the
                    // left.
                    dc.DrawText(lab, new Point(Math.Max(_plot.Left + 2, labX), labY));
                }
                // Ngày hoàn thành dự báo tại KẾT THÚC đường xanh lá (theo tiến độ — ngày EV đạt BAC).
                string pre = frac < 1 ? "→ " : "";
                // The arrow marks that the shown line stops before the forecast finish date it
                // labels, which happens when frac < 1.
                var fd = Text(pre + (curve.ForecastFinish ?? fEnd).ToString("dd/MM/yy"), 9.5, EvBrush, true);
                // Centred on the line's end but pulled in so it ends 2 px before the right edge;
                // its y stays above the plot bottom.
                double fdX = Math.Min(DateToX(fEnd) - fd.Width / 2, _plot.Right - fd.Width - 2);
                dc.DrawText(fd, new Point(fdX, Math.Min(ValToY(evT) + 4, _plot.Bottom - fd.Height - 2)));
            }

            // Earned Schedule: đường ngang ở mức EV, từ ngày PV đạt EV tới ngày báo cáo.
            if (s.EarnedScheduleDate is DateTime esd && s.EV > 0)
            {
                // The horizontal segment runs at EV height from the earned-schedule date to the
                // status date; its length is the schedule variance in time.
                double xa = DateToX(esd), xb = DateToX(curve.StatusDate);
                double ya = ValToY(s.EV);
                // Nếu mốc ES quá gần ngày báo cáo thì bỏ, đường ngắn quá không đọc được.
                if (Math.Abs(xb - xa) > 18)
                {
                    dc.DrawLine(EsPen, new Point(xa, ya), new Point(xb, ya));
                    dc.DrawEllipse(WhiteBrush, EsPen, new Point(xa, ya), 2.5, 2.5);
                    var t = Text(s.SVtCaption, 9, EvBrush);
                    double cx = (xa + xb) / 2 - t.Width / 2;
                    // The caption appears only if the segment is wider than the text plus 8 px.
                    if (Math.Abs(xb - xa) > t.Width + 8) dc.DrawText(t, new Point(cx, ya - t.Height - 2));
                }
            }

            // One point can't form a line; DrawPolyline would ignore it anyway.
            if (curve.EV.Count > 1) DrawPolyline(dc, curve.EV, EvPen);
            if (curve.AC.Count > 1) DrawPolyline(dc, curve.AC, AcPen);

            // Đường ngày báo cáo: nét đỏ + nhãn; chấm PV/EV/AC tại đó.
            double xs = DateToX(curve.StatusDate);
            // The half-pixel tolerance keeps the line when the status date lands exactly on a plot
            // edge.
            if (xs >= _plot.Left - 0.5 && xs <= _plot.Right + 0.5)
            {
                double x = Snap(xs);
                dc.DrawLine(StatusPen, new Point(x, _plot.Top), new Point(x, _plot.Bottom));
                var label = Text(curve.StatusDate.ToString("dd/MM/yyyy"), 9.5, WhiteBrush, true);
                double lw = label.Width + 10;
                // The Math.Max keeps the clamp range valid when the plot is narrower than the
                // badge; the badge then starts at the plot's left edge.
                double lx = Math.Clamp(x - lw / 2, _plot.Left, Math.Max(_plot.Left, _plot.Right - lw));
                dc.DrawRoundedRectangle(StatusBrush, null,
                    new Rect(lx, _plot.Top - 7, lw, label.Height + 2), 3, 3);
                dc.DrawText(label, new Point(lx + 5, _plot.Top - 6));
                // The dots use the summary values, not the curve points. EV and AC dots are
                // skipped at zero so they don't pile onto the axis.
                if (curve.PV.Count > 0) Dot(dc, new Point(x, ValToY(s.PV)), PvBrush, 3.2);
                if (curve.EV.Count > 0 && s.EV > 0) Dot(dc, new Point(x, ValToY(s.EV)), EvBrush, 4);
                if (curve.AC.Count > 0 && s.AC > 0) Dot(dc, new Point(x, ValToY(s.AC)), AcBrush, 3.4);
            }

            // Pops the clip pushed at the start of DrawSeries.
            dc.Pop();
        }

        /// <summary>
        /// Draws an open, unfilled stroke through the points in order; lists with fewer than two
        /// points draw nothing.
        /// </summary>
        private void DrawPolyline(DrawingContext dc, IReadOnlyList<EvmCurvePoint> pts, Pen pen)
        {
            if (pts.Count < 2) return;
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                g.BeginFigure(Pt(pts[0]), false, false);
                for (int i = 1; i < pts.Count; i++) g.LineTo(Pt(pts[i]), true, true); // isSmoothJoin: bo khớp
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        /// <summary>
        /// The white ring separates the dot from the lines beneath it.
        /// </summary>
        private static void Dot(DrawingContext dc, Point p, Brush fill, double r)
            => dc.DrawEllipse(fill, DotRing, p, r, r);

        // ======================================================================
        // HOVER: đường dọc + chấm đúng ngày trên mỗi đường + hộp giá trị
        // ======================================================================
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Ignored until a non-empty curve exists; outside the plot the hover is cleared.
            if (_curve == null || _curve.IsEmpty) return;
            var pos = e.GetPosition(this);
            if (!_plot.Contains(pos)) { SetHover(null); return; }
            var d = XToDate(pos.X);
            // Quy về ngày gần nhất và kẹp trong khoảng của biểu đồ.
            var snapped = d.Date.AddDays(d.TimeOfDay.TotalHours >= 12 ? 1 : 0);
            // Rounding up at the right edge could pass RangeEnd, so both ends are clamped.
            if (snapped < _curve.RangeStart) snapped = _curve.RangeStart;
            if (snapped > _curve.RangeEnd) snapped = _curve.RangeEnd;
            SetHover(snapped);
        }

        /// <summary>
        /// Skips the repaint while the mouse stays within the same day, so most mouse moves cost
        /// nothing.
        /// </summary>
        private void SetHover(DateTime? day)
        {
            if (_hoverDate == day) return;
            _hoverDate = day;
            DrawHover();
        }

        private void DrawHover()
        {
            // Opening the context clears the layer even on the early return; this is how the hover
            // box disappears.
            using var dc = _hoverVisual.RenderOpen();
            if (_curve == null || _hoverDate is not DateTime d) return;
            var curve = _curve;
            var s = curve.Summary;
            double x = Snap(DateToX(d));
            // After the status date only PV is meaningful; EV and AC become NaN and their dots and
            // rows are left out.
            bool isFuture = d > curve.StatusDate;

            dc.DrawLine(CrossPen, new Point(x, _plot.Top), new Point(x, _plot.Bottom));

            double pv = EvmCurve.ValueAt(curve.PV, d);
            double ev = isFuture ? double.NaN : EvmCurve.ValueAt(curve.EV, d);
            double ac = isFuture ? double.NaN : EvmCurve.ValueAt(curve.AC, d);

            if (curve.PV.Count > 0) Dot(dc, new Point(x, ValToY(pv)), PvBrush, 3.5);
            if (!isFuture && curve.EV.Count > 0) Dot(dc, new Point(x, ValToY(ev)), EvBrush, 3.5);
            if (!isFuture && curve.AC.Count > 0) Dot(dc, new Point(x, ValToY(ac)), AcBrush, 3.5);

            var rows = new List<(string label, string value, Brush brush)>
            {
                ("PV", EvmService.FormatMoneyShort(pv), PvBrush)
            };
            if (!isFuture)
            {
                rows.Add(("EV", EvmService.FormatMoneyShort(ev), EvBrush));
                rows.Add(("AC", EvmService.FormatMoneyShort(ac), AcBrush));
                if (curve.PV.Count > 0)
                {
                    // Values above −0.5 count as on track (green), which absorbs rounding noise;
                    // anything lower uses the red status colour.
                    double sv = ev - pv;
                    rows.Add(("SV", EvmService.FormatMoneyShort(sv, true), sv >= -0.5 ? EvBrush : StatusBrush));
                }
                // CV is shown only when some cost has been spent.
                if (curve.AC.Count > 0 && ac > 0)
                {
                    double cv = ev - ac;
                    rows.Add(("CV", EvmService.FormatMoneyShort(cv, true), cv >= -0.5 ? EvBrush : StatusBrush));
                }
            }

            var head = Text(d.ToString("dd/MM/yyyy"), 10.5, TextDarkBr, true);
            var foot = isFuture ? Text("sau ngày báo cáo — chỉ có PV", 9, TextBrush) : null;
            double swatch = 22, valW = 0;
            var cells = new List<(FormattedText lab, FormattedText val)>();
            foreach (var (label, value, brush) in rows)
            {
                var rl = Text(label, 10, TextBrush);
                var rv = Text(value, 10.5, brush, true);
                cells.Add((rl, rv));
                valW = Math.Max(valW, rv.Width);
            }
            // The width covers the header, a 22-px label column plus 10 px gap plus the widest
            // value, and the footer, with 18 px padding; label widths are assumed to fit in the 22
            // px.
            double boxW = Math.Max(head.Width, Math.Max(swatch + 10 + valW, foot?.Width ?? 0)) + 18;
            // 7 px top and bottom padding, the header, a 4-px gap, 16 px per row and the optional
            // footer.
            double boxH = 14 + head.Height + 4 + rows.Count * 16 + (foot != null ? foot.Height + 2 : 0);
            double bx = x + 12; if (bx + boxW > _plot.Right) bx = x - 12 - boxW; // lật sang trái vạch khi sắp chạm lề phải
            if (bx < 2) bx = 2; // lề trái tuyệt đối
            double by = _plot.Top + 8;
            // The shadow is the same rounded box offset by (1, 2) and drawn first, so the box
            // covers most of it.
            dc.DrawRoundedRectangle(ShadowBr, null, new Rect(bx + 1, by + 2, boxW, boxH), 6, 6);
            dc.DrawRoundedRectangle(TipBg, TipPen, new Rect(bx, by, boxW, boxH), 6, 6);

            double ty = by + 7;
            dc.DrawText(head, new Point(bx + 9, ty));
            ty += head.Height + 4;
            // Labels are left-aligned and values right-aligned, each centred vertically in its
            // 16-px row.
            foreach (var (l, v) in cells)
            {
                dc.DrawText(l, new Point(bx + 9, ty + (16 - l.Height) / 2));
                dc.DrawText(v, new Point(bx + boxW - 9 - v.Width, ty + (16 - v.Height) / 2));
                ty += 16;
            }
            if (foot != null)
                dc.DrawText(foot, new Point(bx + 9, ty + 1));
        }

        /// <summary>
        /// Draws the message on the background layer and empties the series and hover layers by
        /// opening and closing blank contexts.
        /// </summary>
        private void DrawEmpty(double w, double h)
        {
            using (var dc = _bgVisual.RenderOpen())
            {
                dc.DrawRectangle(HitBrush, null, new Rect(0, 0, w, h));
                dc.DrawRectangle(PlotBg, FramePen, _plot);
                var t1 = Text("Chưa có dữ liệu chi phí để vẽ S-Curve", 11, TextDarkBr, true);
                var t2 = Text("Nhập chi phí (Vật liệu/Nhân công/Máy…) cho công tác để có BAC", 9.5, TextBrush);
                double ty = _plot.Top + _plot.Height / 2 - t1.Height;
                dc.DrawText(t1, new Point(_plot.Left + (_plot.Width - t1.Width) / 2, ty));
                dc.DrawText(t2, new Point(_plot.Left + (_plot.Width - t2.Width) / 2, ty + t1.Height + 4));
            }
            using (var dc = _seriesVisual.RenderOpen()) { }
            using (var dc = _hoverVisual.RenderOpen()) { }
        }

        // ======================================================================
        // Toạ độ & số
        // ======================================================================
        private double DateToX(DateTime d)
        {
            // Linear map from the chart's date range to the plot width; a zero or negative span
            // puts every date at the left edge.
            var c = _curve!;
            double span = (c.RangeEnd - c.RangeStart).TotalDays;
            if (span <= 0) return _plot.Left;
            return _plot.Left + (d - c.RangeStart).TotalDays / span * _plot.Width;
        }

        private DateTime XToDate(double x)
        {
            var c = _curve!;
            double span = (c.RangeEnd - c.RangeStart).TotalDays;
            // Inverse of DateToX; the fraction is clamped so x outside the plot still returns a
            // date within the range.
            return c.RangeStart.AddDays(Math.Clamp((x - _plot.Left) / _plot.Width, 0, 1) * span);
        }

        /// <summary>
        /// Values are clamped to 0–102% of the axis top, so negatives sit on the X axis and
        /// overshoot stops just above the plot.
        /// </summary>
        private double ValToY(double v)
            => _plot.Bottom - Math.Clamp(v / _yTop, 0, 1.02) * _plot.Height;

        /// <summary>
        /// Maps a curve point to screen coordinates with the two helpers above.
        /// </summary>
        private Point Pt(EvmCurvePoint p) => new(DateToX(p.Date), ValToY(p.Value));

        /// <summary>
        /// Rounding then adding 0.5 centres a 1-px line on a device pixel.
        /// </summary>
        private static double Snap(double v) => Math.Round(v) + 0.5;

        /// <summary>Trục Y "đẹp": khoảng 5 bước, mỗi bước là 1, 2, 2,5, 5 hoặc 10 ×10ⁿ; đỉnh làm tròn lên bội số của bước.</summary>
        private static double NiceAxis(double max, out double step)
        {
            // A non-positive max gives the fallback axis: step 1, top 1.
            if (max <= 0) { step = 1; return 1; }
            double raw = max / 5;
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double norm = raw / mag;
            // Example: max 730 → raw 146, mag 100, norm 1.46 → multiplier 2, step 200, top =
            // ceil(3.65) × 200 = 800.
            double mult = norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 2.5 ? 2.5 : norm <= 5 ? 5 : 10;
            step = mult * mag;
            // The 1e-9 keeps an exact multiple from being bumped up one step by floating-point
            // error.
            return Math.Ceiling(max / step - 1e-9) * step;
        }

        /// <summary>Nhãn trục Y theo bước trục: bước ≥ 100 tr (hoặc giá trị ≥ 1 tỷ) → đếm tỷ, bước ≥ 100 nghìn → rút gọn tr, còn lại số đầy đủ.</summary>
        private static string FormatAxisMoney(double v, double step)
        {
            // Examples: step 2.5e8, v 5e8 → "0,5 tỷ" in vi-VN; step 2e5, v 1.4e6 → "1,4 tr"; step
            // 200, v 800 → "800".
            if (v <= 0) return "0";
            if (step >= 1e8 || (v >= 1e9 && step >= 1e7))
                return (v / 1e9).ToString(step >= 1e9 ? "0" : step >= 1e8 ? "0.#" : "0.##", Vi) + " tỷ";
            if (step >= 1e5)
                return (v / 1e6).ToString(step >= 1e6 ? "0" : "0.#", Vi) + " tr";
            return v.ToString("N0", Vi);
        }
        /// <summary>Mốc thời gian cho trục X: đơn vị nhỏ nhất mà mỗi khoảng rộng ít nhất 60 px.</summary>
        private static List<DateTime> BuildDateTicks(DateTime start, DateTime end, double width, out string fmt)
        {
            // ppd is pixels per day, and the first unit whose nominal length times ppd reaches 60
            // px is chosen. Example: 365 days over 600 px → ppd ≈ 1.64; one month gives 50 px, two
            // months 100 px, so two-month ticks are used in "MM/yyyy".
            var list = new List<DateTime>();
            fmt = "dd/MM";
            double days = Math.Max(1, (end - start).TotalDays);
            double ppd = width / days;
            // (đơn vị, bước, số ngày quy đổi): ngày, tuần, nửa tháng, tháng, quý, nửa năm, năm.
            var units = new[] { ('d', 1, 1d), ('d', 2, 2d), ('w', 1, 7d), ('w', 2, 14d), ('m', 1, 30.44),
                                ('m', 2, 60.9), ('m', 3, 91.3), ('m', 6, 182.6), ('y', 1, 365.25) };
            // If no unit reaches 60 px, years are used.
            var u = units[^1];
            foreach (var cand in units)
                if (cand.Item3 * ppd >= 60) { u = cand; break; }

            switch (u.Item1)
            {
                case 'd':
                    // Starts at the first midnight on or after start, then steps by one or two
                    // days.
                    for (var d = start.Date < start ? start.Date.AddDays(1) : start.Date; d <= end; d = d.AddDays(u.Item2)) list.Add(d);
                    break;
                case 'w':
                    DateTime d2 = start.Date;
                    while (d2 < start || d2.DayOfWeek != DayOfWeek.Monday) d2 = d2.AddDays(1);
                    for (; d2 <= end; d2 = d2.AddDays(7 * u.Item2)) list.Add(d2);
                    break;
                case 'm':
                    // First day of start's month, moved to the next month when it falls before
                    // start.
                    var d3 = new DateTime(start.Year, start.Month, 1);
                    if (d3 < start) d3 = d3.AddMonths(1);
                    while (((d3.Month - 1) % u.Item2) != 0) d3 = d3.AddMonths(1); // căn tháng theo bội số của bước, tính từ tháng 1
                    for (; d3 <= end; d3 = d3.AddMonths(u.Item2)) list.Add(d3);
                    // Single-month ticks keep the day format "dd/MM".
                    if (u.Item2 > 1) fmt = "MM/yyyy";
                    break;
                default:
                    // Year ticks fall on 1 January, from the first one on or after start.
                    var d4 = new DateTime(start.Year, 1, 1);
                    if (d4 < start) d4 = d4.AddYears(1);
                    for (; d4 <= end; d4 = d4.AddYears(1)) list.Add(d4);
                    fmt = "yyyy";
                    break;
            }
            return list;
        }

        // ======================================================================
        // Bút vẽ/chữ — frozen
        // ======================================================================
        private static readonly Color PvColor = Color.FromRgb(37, 99, 235);     // PV
        private static readonly Color EvColor = Color.FromRgb(22, 163, 74);     // EV
        private static readonly Color AcColor = Color.FromRgb(234, 88, 12);     // AC
        private static readonly Color StatusColor = Color.FromRgb(220, 38, 38); // đường ngày báo cáo
        private static readonly Color TextColor = Color.FromRgb(107, 114, 128);
        private static readonly Color TextDark = Color.FromRgb(31, 41, 55);

        /// <summary>
        /// All brushes and pens are static and frozen, so every instance shares them and WPF does
        /// not track changes on them.
        /// </summary>
        private static readonly Brush PlotBg = Frozen(Color.FromRgb(255, 255, 255));
        private static readonly Brush FutureBg = Frozen(Color.FromRgb(246, 247, 249));
        private static readonly Brush PvFill = Frozen(Color.FromArgb(28, 37, 99, 235));
        private static readonly Brush PvBrush = Frozen(PvColor);
        private static readonly Brush EvBrush = Frozen(EvColor);
        private static readonly Brush AcBrush = Frozen(AcColor);
        private static readonly Brush StatusBrush = Frozen(StatusColor);
        private static readonly Brush TextBrush = Frozen(TextColor);
        private static readonly Brush TextDarkBr = Frozen(TextDark);
        private static readonly Brush WhiteBrush = Frozen(Colors.White);
        /// <summary>
        /// Alpha 1 is invisible yet still counts for hit testing, so mouse events reach the element
        /// over its whole area.
        /// </summary>
        private static readonly Brush HitBrush = Frozen(Color.FromArgb(1, 255, 255, 255));
        private static readonly Brush TipBg = Frozen(Color.FromArgb(247, 255, 255, 255));
        private static readonly Brush ShadowBr = Frozen(Color.FromArgb(24, 0, 0, 0));

        private static readonly Pen FramePen = FrozenPen(Color.FromRgb(227, 230, 235), 1);
        private static readonly Pen GridPen = FrozenPen(Color.FromRgb(238, 240, 243), 1);
        private static readonly Pen AxisPen = FrozenPen(Color.FromRgb(201, 206, 214), 1);
        private static readonly Pen PvPen = FrozenPen(PvColor, 2);
        private static readonly Pen EvPen = FrozenPen(EvColor, 2.6);
        private static readonly Pen AcPen = FrozenPen(AcColor, 1.8);
        private static readonly Pen StatusPen = FrozenPen(StatusColor, 1.2);
        /// <summary>
        /// The forecast pens are translucent dashed versions of the EV and AC colours.
        /// </summary>
        private static readonly Pen EvFcPen = FrozenPen(Color.FromArgb(176, 22, 163, 74), 1.5, 5, 4);
        private static readonly Pen AcFcPen = FrozenPen(Color.FromArgb(176, 234, 88, 12), 1.5, 5, 4);
        private static readonly Pen BacPen = FrozenPen(Color.FromRgb(148, 163, 184), 1, 4, 3);
        private static readonly Pen PlanPen = FrozenPen(Color.FromArgb(112, 37, 99, 235), 1, 2, 3);
        private static readonly Pen EsPen = FrozenPen(Color.FromArgb(192, 22, 163, 74), 1.2, 1, 2.5);
        private static readonly Pen CrossPen = FrozenPen(Color.FromArgb(144, 100, 116, 139), 1, 3, 3);
        private static readonly Pen TipPen = FrozenPen(Color.FromRgb(216, 220, 226), 1);
        private static readonly Pen DotRing = FrozenPen(Colors.White, 1.5);

        private static readonly Typeface Tf = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        private static readonly Typeface TfBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        /// <summary>
        /// Used for all FormattedText and number formatting, so separators follow the vi-VN
        /// culture.
        /// </summary>
        private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// Depends on _pixelsPerDip, which Redraw sets before any text is measured.
        /// </summary>
        private FormattedText Text(string s, double size, Brush brush, bool bold = false)
            => new(s, Vi, FlowDirection.LeftToRight, bold ? TfBold : Tf, size, brush, _pixelsPerDip);

        /// <summary>
        /// Freezing makes the brush read-only, which allows it to be shared across all instances.
        /// </summary>
        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>Dash/gap tính bằng px (chia cho độ dày nét); DashCap phẳng để gạch không phình theo nét.</summary>
        private static Pen FrozenPen(Color c, double thickness, double dash = 0, double gap = 0)
        {
            var p = new Pen(Frozen(c), thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            if (dash > 0)
            {
                // WPF multiplies dash lengths by the pen thickness, so dividing here keeps them in
                // pixels. Example: EvFcPen 5/4 at 1.5 thickness → 3.33/2.67.
                p.DashStyle = new DashStyle(new double[] { dash / thickness, gap / thickness }, 0);
                p.DashCap = PenLineCap.Flat;
            }
            p.Freeze();
            return p;
        }
    }
}
