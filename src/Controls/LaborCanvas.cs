/*
 * Draws a labor histogram in WPF with one stacked bar per period, placed on the same date columns
 * as a timeline view model, plus a dashed average line, a hover tooltip and a click event. Refresh
 * pulls roles, bar data and stats from LaborService for the view model's project and day width,
 * raises StatsChanged, then Redraw repaints the background, bar and average layers. The tooltip
 * layer is painted only by the mouse handlers. Every X coordinate comes from the view model's
 * DateToX, so bars, labels and hit testing line up with its columns. Drawing and mouse code share
 * the _bars list, _avgLine and the _hoveredBar index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.TimeLiner;

namespace GalvoFen.Controls
{
    /// <summary>
    /// Has no template and hosts four DrawingVisual children itself, so VisualChildrenCount and
    /// GetVisualChild must agree with the AddVisualChild calls in the constructor.
    /// </summary>
    public class LaborCanvas : FrameworkElement
    {
        // Brush/Pen cache — same color always returns the same frozen instance.
        // Lock protects against concurrent access to the cache.
        private static readonly Dictionary<uint, SolidColorBrush> _brushCache = new();
        private static readonly object _brushCacheLock = new();
        private static readonly Dictionary<(uint, double), Pen> _penCache = new();
        private static readonly object _penCacheLock = new();

        private static SolidColorBrush GetCachedBrush(Color c)
        {
            // Packs A, R, G and B into one uint, e.g. opaque red (255,255,0,0) becomes 0xFFFF0000,
            // so equal colors share one brush however they were built.
            uint key = ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
            lock(_brushCacheLock)
            {
                if(!_brushCache.TryGetValue(key, out var b))
                {
                    b = new SolidColorBrush(c);
                    // Freezing makes the shared instance immutable, so handing the same brush to
                    // every caller cannot let one caller change another's drawing.
                    b.Freeze();
                    _brushCache[key] = b;
                }
                return b;
            }
        }

        private static Pen GetCachedPen(Color c, double thickness)
        {
            // Thickness is part of the key, so one color at widths 1 and 1.2 gets two pens; the
            // brush lock is taken while the pen lock is held, and no path takes them in the
            // reverse order.
            var key = (((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B, thickness);
            lock(_penCacheLock)
            {
                if(!_penCache.TryGetValue(key, out var p))
                {
                    p = new Pen(GetCachedBrush(c), thickness);
                    p.Freeze();
                    _penCache[key] = p;
                }
                return p;
            }
        }


        public event Action<LaborBarData, Point>? BarClicked;
        /// <summary>
        /// Copied from the stats in Refresh; zero or below turns off the average line and the peak
        /// overlays.
        /// </summary>
        private double _avgLine = 0;

        public event Action<LaborStats>? StatsChanged;

        /// <summary>
        /// Child index sets the z-order: background lowest, then bars, average line, and the
        /// tooltip on top.
        /// </summary>
        private readonly DrawingVisual _bgVisual    = new DrawingVisual();
        private readonly DrawingVisual _barVisual   = new DrawingVisual();
        private readonly DrawingVisual _avgVisual   = new DrawingVisual();
        private readonly DrawingVisual _tooltipVisual = new DrawingVisual();

        private List<LaborBarData> _bars = new();
        private List<string>       _roles = new();
        /// <summary>
        /// -1 means no bar is under the pointer; otherwise an index into _bars, which Refresh can
        /// replace, so users bounds-check it.
        /// </summary>
        private int            _hoveredBar = -1;
        private TimeLinerVM?   _vm;
        private LaborStats     _stats = new();

        private static readonly Typeface Tf = new Typeface("Segoe UI");
        private static readonly Color CBg         = Colors.White;
        private static readonly Color CNonWork    = Color.FromRgb(243, 245, 248);
        private static readonly Color CGridH      = Color.FromRgb(235, 239, 243);
        private static readonly Color CDayLine    = Color.FromRgb(241, 243, 246);
        private static readonly Color CWeekLine   = Color.FromRgb(227, 231, 236);
        private static readonly Color CMonth      = Color.FromRgb(203, 210, 219);
        private static readonly Color CText       = Color.FromRgb(31, 41, 55);
        private static readonly Color CMuted      = Color.FromRgb(100, 116, 139);
        private static readonly Color CBeltarix       = Color.FromRgb(15, 72, 126);
        private static readonly Color CPeak       = Color.FromRgb(234, 88, 12);
        private static readonly Color CPeakText   = Color.FromRgb(180, 83, 9);
        private static readonly Color CTipLine    = Color.FromRgb(216, 220, 226);

        /// <summary>
        /// PAD_L is 0, so a column's X is DateToX unchanged; PAD_B reserves the strip under the
        /// baseline for date labels.
        /// </summary>
        private const double PAD_L = 0;
        private const double PAD_R = 8;
        private const double PAD_T = 8;
        private const double PAD_B = 22;

        public LaborCanvas()
        {
            AddVisualChild(_bgVisual);
            AddVisualChild(_barVisual);
            AddVisualChild(_avgVisual);
            AddVisualChild(_tooltipVisual);
            IsHitTestVisible = true;

            MouseMove += OnMouseMove;
            MouseLeave += OnMouseLeave;
            MouseLeftButtonDown += OnMouseClick;
        }

        public TimeLinerVM? ViewModel
        {
            get => _vm;
            // Refresh returns early on null, so assigning null leaves the previous chart drawn.
            set { _vm = value; Refresh(); }
        }

        /// <summary>
        /// Any index above 2 falls through to the tooltip visual.
        /// </summary>
        protected override int VisualChildrenCount => 4;
        protected override Visual GetVisualChild(int index) => index switch
        {
            0 => _bgVisual, 1 => _barVisual, 2 => _avgVisual, _ => _tooltipVisual
        };

        /// <summary>
        /// Repaints on every arrange pass so a size change redraws at the new width and height.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_vm != null) Redraw();
            return finalSize;
        }

        public void Refresh()
        {
            if (_vm == null) return;
            // Roles, bars and stats are all fetched for the same project and day width, and
            // StatsChanged fires before any drawing.
            _roles = LaborService.Instance.GetAllRoles(_vm.Project);
            _bars = LaborService.Instance.GetBarData(_vm.Project, _vm.DayWidth);
            _stats = LaborService.Instance.GetStats(_vm.Project, _vm.DayWidth);
            _avgLine = _stats.Avg;
            StatsChanged?.Invoke(_stats);

            // The 10-pixel check matches Redraw's guard; before the first layout the redraw is
            // queued at Loaded priority so it runs once a real size exists.
            if (ActualWidth > 10)
            {
                Redraw();
            }
            else
            {
                InvalidateMeasure();
                Application.Current.Dispatcher.InvokeAsync(Redraw, DispatcherPriority.Loaded);
            }
        }

        public void Redraw()
        {
            double w = ActualWidth, h = ActualHeight;
            // Below 10 pixels in either direction nothing is repainted and the previous content
            // stays.
            if (w < 10 || h < 10) return;
            DrawBackground(w, h);
            DrawBars(w, h);
            DrawAvgLine(w, h);
        }

        private void DrawBackground(double w, double h)
        {
            // RenderOpen discards the old drawing; the white fill comes before the null check so
            // the layer is cleared even without a view model.
            using var dc = _bgVisual.RenderOpen();
            dc.DrawRectangle(GetCachedBrush(CBg), null, new Rect(0, 0, w, h));

            if (_vm == null) return;

            double plotH = h - PAD_T - PAD_B;
            double plotW = w - PAD_L - PAD_R;

            // Day / Week / Month lines from TimeLiner
            if (_vm != null)
            {
                double dw = _vm.DayWidth;
                if (dw > 0)
                {
                    // The range runs from the date at X 0 to one day past the date at the right
                    // edge, so a partly visible last column is still covered.
                    DateTime startD = _vm.XToDate(0).Date;
                    DateTime endD = _vm.XToDate(w).Date.AddDays(1);
                    var cal = _vm.Project.Calendar;

                    // Non-working vertical stripes: use DateToX for exact alignment with the schedule columns
                    if (dw >= 3)
                    {
                        var snBrush = GetCachedBrush(CNonWork);
                        for (DateTime d = startD; d < endD; d = d.AddDays(1))
                        {
                            if (!cal.IsWorkDay(d))
                            {
                                double colX = _vm.DateToX(d);
                                // Each stripe is one day wide and stops at the plot bottom,
                                // leaving the label strip plain.
                                dc.DrawRectangle(snBrush, null, new Rect(colX, 0, dw, PAD_T + plotH));
                            }
                        }
                    }

                    // The inclusive end also draws the right border of the last column; month
                    // beats week beats day, so at day width 10 only month and Monday lines show,
                    // and below 3 only month lines.
                    for (DateTime d = startD; d <= endD; d = d.AddDays(1))
                    {
                        Pen? pen = null;
                        // Month border
                        if (d.Day == 1)
                            pen = GetCachedPen(CMonth, 1);
                        // Week border
                        else if (d.DayOfWeek == DayOfWeek.Monday && dw >= 3)
                            pen = GetCachedPen(CWeekLine, 1);
                        // Day border
                        else if (dw >= 14)
                            pen = GetCachedPen(CDayLine, 1);

                        if (pen != null)
                        {
                            // Snap to the pixel grid at the column's X coordinate
                            double x = Math.Round(_vm.DateToX(d)) + 0.5;
                            dc.DrawLine(pen, new Point(x, 0), new Point(x, PAD_T + plotH));
                        }
                    }
                }
            }

            // Gridlines
            var gridPen = GetCachedPen(CGridH, 1);
            // Four lines at 0, 1/4, 1/2 and 3/4 of the plot height; e.g. plotH 100 gives y 8.5,
            // 33.5, 58.5 and 83.5, with the bottom left to the baseline.
            for (int i = 0; i < 4; i++)
            {
                double y = Math.Round(PAD_T + plotH * i / 4.0) + 0.5;
                dc.DrawLine(gridPen, new Point(0, y), new Point(plotW, y));
            }

            // Horizontal line under plot
            var blPen = GetCachedPen(CMonth, 1);
            // The baseline reuses the month-border pen, snapped half a pixel like the other lines.
            double blY = Math.Round(PAD_T + plotH) + 0.5;
            dc.DrawLine(blPen, new Point(0, blY), new Point(plotW, blY));

            // X labels: date per bar (or every N bars if too close)
            if (_bars.Count > 0)
                DrawXLabels(dc, w, h, plotW, plotH);
        }

        /// <summary>
        /// Uses the first bar's span as the pitch of every bar; e.g. 7-day bars at day width 2 give
        /// pitch 14, below 20, so step is ceil(20/14) = 2 and every second bar is labeled.
        /// </summary>
        private void DrawXLabels(DrawingContext dc, double w, double h, double plotW, double plotH)
        {
            if (_vm == null || _bars.Count == 0) return;
            
            // Get actual gap between bars rather than arbitrary pixels
            var diff = (_bars[0].DateEnd - _bars[0].Date).TotalDays;
            // A zero or negative span would make the pitch useless, so no labels are drawn.
            if (diff <= 0) return;
            
            double barPitch = diff * _vm.DayWidth;
            if (barPitch <= 0) return;
            
            int step = barPitch < 20 ? (int)Math.Ceiling(20 / barPitch) : 1;

            for (int i = 0; i < _bars.Count; i += step)
            {
                var b = _bars[i];
                // Ensure label matches the exact center of the bar by using its ranged X bounds
                double barStartX = _vm.DateToX(b.Date);
                double barEndX = _vm.DateToX(b.DateEnd);
                // Centers the label between the bar's start and end X rather than on its start
                // date.
                double x = PAD_L + (barStartX + barEndX) / 2.0;
                
                // In a custom format "/" is the current culture's date separator, so the text can
                // differ by culture.
                string s = b.Date.ToString("dd/MM");
                var txt = MakeText(s, 8, FontWeights.Normal, CMuted);
                dc.DrawText(txt, new Point(x - txt.Width / 2, PAD_T + plotH + 4));
            }
        }

        /// <summary>
        /// Stacks one rounded segment per role, in _roles order, from the baseline upward, each
        /// scaled by GetMaxY, then tints the part above the average and writes the total above the
        /// bar.
        /// </summary>
        private void DrawBars(double w, double h)
        {
            using var dc = _barVisual.RenderOpen();
            if (_bars.Count == 0 || _vm == null) return;

            double plotH = h - PAD_T - PAD_B;
            double maxY  = GetMaxY();
            if (maxY <= 0) return;

            // Determine avg Y position (bottom = 0, top = avg)
            double avgBottomY = _avgLine > 0 
                ? PAD_T + plotH * (1 - _avgLine / maxY) 
                : double.NaN;

            // The hover shade of the peak color is computed once per pass instead of once per bar.
            var peakColor = CPeak;
            var peakHover = DarkenColor(CPeak, 0.12);

            for (int idx = 0; idx < _bars.Count; idx++)
            {
                var bar = _bars[idx];
                // A bar with no labor is not drawn, but it still occupies its slot for hit testing
                // in OnMouseMove.
                if (bar.Total <= 0) continue;

                // Ensure bar matches the exact width of the column in Gantt chart
                double barStartX = _vm.DateToX(bar.Date);
                double barEndX = _vm.DateToX(bar.DateEnd);
                double slotW = Math.Max(1, barEndX - barStartX);
                
                // The gap is 12% of the slot, clamped to 1..4 px and split evenly on both sides;
                // e.g. a 20 px slot gives gap 2.4 and width 17.6, a 50 px slot gives gap 4 and
                // width 46.
                double gapPx = Math.Min(4, Math.Max(1, slotW * 0.12));
                double barW = Math.Max(1, slotW - gapPx);
                double barX = PAD_L + barStartX + gapPx / 2;

                bool hov = (idx == _hoveredBar);
                double stackedH = 0; // total height of all stacked segments so far

                // Draw stacked segments per role using LaborRoleRegistry colors
                foreach (var role in _roles)
                {
                    // Only roles listed in _roles are drawn, so a count in ByRole for a role not
                    // in that list adds no segment.
                    if (!bar.ByRole.TryGetValue(role, out int cnt) || cnt <= 0) continue;
                    double segH = (cnt / maxY) * plotH;
                    // stackedH is the height already drawn for this bar, so each segment sits
                    // directly on top of the previous one.
                    double segY = PAD_T + plotH - stackedH - segH;
                    var rect = new Rect(barX, segY, barW, segH);

                    // A registry color that ColorConverter cannot parse is drawn in ParseColor's
                    // fixed green; hovered bars are darkened by 15%.
                    var color = ParseColor(LaborRoleRegistry.GetColorByName(role));
                    if (hov) color = DarkenColor(color, 0.15);

                    dc.DrawRoundedRectangle(GetCachedBrush(color), null, rect, 2, 2);
                    stackedH += segH;
                }

                // Overlapping peak indicator if Total > Avg
                if (!double.IsNaN(avgBottomY) && bar.Total > _avgLine)
                {
                    // The overlay spans from the bar's top down to the average level, so only the
                    // portion above the average is tinted; alpha 179 of 255 is about 70%.
                    double totalY = PAD_T + plotH - (bar.Total / maxY) * plotH;
                    double extraH = avgBottomY - totalY;
                    if (extraH > 0)
                    {
                        // Draw 70% opaque overlay from totalY down to avgBottomY
                        var overlayRect = new Rect(barX, totalY, barW, extraH);
                        var ovColor = hov ? peakHover : peakColor;
                        var ovColorTrans = Color.FromArgb(179, ovColor.R, ovColor.G, ovColor.B); // 0.7 alpha
                        dc.DrawRoundedRectangle(GetCachedBrush(ovColorTrans), null, overlayRect, 2, 2);
                    }
                }

                // Total label above bar
                if (barW > 18)
                {
                    // The total is written only on bars wider than 18 px, and skipped if it would
                    // rise above the top padding; with an average of 0 every positive total counts
                    // as above average and uses the peak text color.
                    double totalH = (bar.Total / maxY) * plotH;
                    var barTotalColor = bar.Total > _avgLine ? CPeakText : CText;
                    var txt = MakeText(bar.Total.ToString(), 8, FontWeights.SemiBold, barTotalColor);
                    double labelX = barX + (barW - txt.Width) / 2;
                    double labelY = PAD_T + plotH - totalH - txt.Height - 2;
                    if (labelY >= PAD_T)
                        dc.DrawText(txt, new Point(labelX, labelY));
                }
            }
        }

        /// <summary>
        /// A new dashed pen (6 on, 4 off) is built and frozen on each call rather than taken from
        /// the pen cache; alpha 204 is about 80%.
        /// </summary>
        private void DrawAvgLine(double w, double h)
        {
            using var dc = _avgVisual.RenderOpen();
            if (_avgLine <= 0 || _bars.Count == 0 || _vm == null) return;

            double plotH = h - PAD_T - PAD_B;
            double plotW = w - PAD_L - PAD_R;
            double maxY  = GetMaxY();
            if (maxY <= 0) return;
            double y = PAD_T + plotH * (1 - _avgLine / maxY);
            // GetMaxY is at least 1.5 times the average, so a positive average sits no higher than
            // a third of the way down; e.g. average 10, tallest bar 8 gives maxY 15 and y = PAD_T
            // + plotH/3.
            if (y < PAD_T || y > PAD_T + plotH) return;

            var pen = new Pen(GetCachedBrush(Color.FromArgb(204, CBeltarix.R, CBeltarix.G, CBeltarix.B)), 1.2)
            { DashStyle = new DashStyle(new double[] { 6, 4 }, 0) };
            pen.Freeze();
            dc.DrawLine(pen, new Point(0, y), new Point(0 + plotW, y));

            // N1 formats the average with one decimal in the current culture.
            var avgTxt = MakeText($"TB: {_avgLine:N1}", 8, FontWeights.SemiBold, CBeltarix);
            var avgLbl = new Point(PAD_L + 4, y - avgTxt.Height - 2);
            // A mostly opaque white box (alpha 217) behind the text keeps it readable over bars.
            dc.DrawRoundedRectangle(GetCachedBrush(Color.FromArgb(217, 255, 255, 255)), null,
                new Rect(avgLbl.X - 2, avgLbl.Y, avgTxt.Width + 4, avgTxt.Height), 2, 2);
            dc.DrawText(avgTxt, avgLbl);
        }

        /// <summary>
        /// Finds the bar whose half-open [start, end) X range holds the pointer, scanning linearly.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_bars.Count == 0 || _vm == null) return;
            var pos = e.GetPosition(this);
            int hit = -1;

            for (int i = 0; i < _bars.Count; i++)
            {
                double startX = PAD_L + _vm.DateToX(_bars[i].Date);
                double endX = PAD_L + _vm.DateToX(_bars[i].DateEnd);
                if (pos.X >= startX && pos.X < endX)
                {
                    hit = i; break;
                }
            }

            // Layers are repainted only when the hovered index changes, so the tooltip keeps the Y
            // it got when the pointer entered the bar.
            if (hit != _hoveredBar)
            {
                _hoveredBar = hit;
                DrawBars(ActualWidth, ActualHeight);
                if (hit >= 0)
                    DrawTooltip(ActualWidth, ActualHeight, hit, pos);
                else
                    ClearTooltip();
            }
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            _hoveredBar = -1;
            DrawBars(ActualWidth, ActualHeight);
            ClearTooltip();
        }

        /// <summary>
        /// Reports the bar found by the last mouse move, not a fresh hit test, and converts the
        /// click point to screen coordinates for the listener.
        /// </summary>
        private void OnMouseClick(object sender, MouseButtonEventArgs e)
        {
            int idx = _hoveredBar;
            // A local copy of the list reference keeps the bounds check and the read on the same
            // list.
            var bars = _bars;
            if (idx < 0 || idx >= bars.Count) return;
            var b = bars[idx];
            if (b == null) return;
            var pos = e.GetPosition(this);
            BarClicked?.Invoke(b, PointToScreen(pos));
        }

        /// <summary>
        /// Opening and immediately closing the context leaves the tooltip visual empty.
        /// </summary>
        private void ClearTooltip()
        {
            using var dc = _tooltipVisual.RenderOpen();
        }

        /// <summary>
        /// Builds rows of a date title, one row per role with a nonzero count, and a total row; the
        /// height is 16 px per row plus 16 px of padding.
        /// </summary>
        private void DrawTooltip(double w, double h, int idx, Point mouse)
        {
            using var dc = _tooltipVisual.RenderOpen();
            if (idx < 0 || idx >= _bars.Count) return;
            var bar = _bars[idx];
            if (bar.Total <= 0) return;

            var rows = new List<(string Label, string Val, Color Cl)>();
            // DateEnd is treated as exclusive: a bar from 3 March with DateEnd 10 March reads
            // "03/03 - 09/03", and a one-day bar shows the full date.
            string dateLabel = bar.Date == bar.DateEnd.AddDays(-1) 
                ? bar.Date.ToString("dd/MM/yyyy") 
                : $"{bar.Date:dd/MM} - {bar.DateEnd.AddDays(-1):dd/MM}";
                
            rows.Add((dateLabel, "", CText));

            foreach (var role in _roles)
            {
                if (!bar.ByRole.TryGetValue(role, out int cnt) || cnt <= 0) continue;
                var color = ParseColor(LaborRoleRegistry.GetColorByName(role));
                rows.Add((role, $"{cnt} người", color));
            }
            rows.Add(("Tổng", $"{bar.Total} người", CText));

            double tipH = rows.Count * 16 + 16;
            double tipW = 160;

            // Tooltip X placed to the right of the bar
            double barStartX = _vm!.DateToX(bar.Date);
            double barEndX = _vm.DateToX(bar.DateEnd);
            double dayW = barEndX - barStartX;
            double tipX = PAD_L + barStartX + dayW + 6;
            double barY = mouse.Y - tipH / 2; // Center the tooltip on mouse Y

            // Flip to the left of the bar if too close to the right edge
            if (tipX + tipW > w - 8) tipX = PAD_L + barStartX - tipW - 6;

            if (barY < 8) barY = 8;
            // Applied after the top clamp, so a tooltip taller than the space is pinned to the
            // plot bottom and can rise above 8.
            if (barY + tipH > h - PAD_B) barY = h - PAD_B - tipH;
            
            var rr = GetCachedBrush(CBg);
            var rpen = GetCachedPen(CTipLine, 1);

            // Shadow
            dc.DrawRoundedRectangle(GetCachedBrush(Color.FromArgb(26, 0, 0, 0)), null,
                new Rect(tipX + 1.5, barY + 2, tipW, tipH), 6, 6);
            dc.DrawRoundedRectangle(rr, rpen, new Rect(tipX, barY, tipW, tipH), 6, 6);

            // Rows
            for (int i = 0; i < rows.Count; i++)
            {
                var (label, val, clr) = rows[i];
                // Row centers are 16 px apart, the first one 16 px below the tooltip top.
                double y = barY + 8 + i * 16 + 8;
                if (i == 0)
                {
                    // Date title — centered
                    var t = MakeText(label, 9, FontWeights.SemiBold, clr);
                    dc.DrawText(t, new Point(tipX + (tipW - t.Width) / 2, y - t.Height / 2));
                }
                else if (i == rows.Count - 1)
                {
                    // Total row with separator
                    var sp = GetCachedPen(CGridH, 1);
                    // The separator sits 8 px above the total row's center, on the border with the
                    // row above.
                    dc.DrawLine(sp, new Point(tipX + 10, y - 8), new Point(tipX + tipW - 10, y - 8));
                    var t1 = MakeText(label, 9, FontWeights.SemiBold, clr);
                    var t2 = MakeText(val, 9, FontWeights.SemiBold, clr);
                    dc.DrawText(t1, new Point(tipX + 10, y - t1.Height / 2));
                    dc.DrawText(t2, new Point(tipX + tipW - 10 - t2.Width, y - t2.Height / 2));
                }
                else
                {
                    dc.DrawEllipse(GetCachedBrush(clr), null, new Point(tipX + 10 + 4, y), 3, 3);
                    var t1 = MakeText(label, 9, FontWeights.Normal, CMuted);
                    var t2 = MakeText(val, 9, FontWeights.SemiBold, CText);
                    dc.DrawText(t1, new Point(tipX + 10 + 12, y - t1.Height / 2));
                    dc.DrawText(t2, new Point(tipX + tipW - 10 - t2.Width, y - t2.Height / 2));
                }
            }
        }

        /// <summary>
        /// Adds 15% headroom over the tallest total, or uses 1.5 times the average if that is
        /// larger; e.g. tallest 20 and average 12 give max(23, 18) = 23, and an empty list gives
        /// 10.
        /// </summary>
        private double GetMaxY()
        {
            if (_bars.Count == 0) return 10;
            double wMax = _bars.Max(b => b.Total);
            return Math.Max(wMax * 1.15, _avgLine * 1.5);
        }

        /// <summary>
        /// ColorConverter accepts color names and #hex strings; any failure yields a fixed green.
        /// </summary>
        private static Color ParseColor(string hex)
        {
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return Color.FromRgb(76, 175, 80); }
        }
        private static Color LightenColor(Color c, double amount)
            => Color.FromRgb((byte)Math.Min(255, c.R + 255 * amount), (byte)Math.Min(255, c.G + 255 * amount), (byte)Math.Min(255, c.B + 255 * amount));
        /// <summary>
        /// Scales each channel by 1 - amount, e.g. 0.15 turns R 200 into 170; FromRgb makes the
        /// result fully opaque, dropping any alpha of the input.
        /// </summary>
        private static Color DarkenColor(Color c, double amount)
        { double a = Math.Clamp(1 - amount, 0, 1); return Color.FromRgb((byte)(c.R * a), (byte)(c.G * a), (byte)(c.B * a)); }

        /// <summary>
        /// Uses the element's DPI so text is sized for the monitor, falling back to 1.0 if GetDpi
        /// throws.
        /// </summary>
        private FormattedText MakeText(string text, double size, FontWeight weight, Color color)
        {
            double dpiScale;
            try
            { dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip; }
            catch { dpiScale = 1.0; }
            var brush = GetCachedBrush(color);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Tf, size, brush, dpiScale);
        }
    }
}
