/*
 * A modal WPF dialog that sets or removes the slope line of a sketch element, drawing its outer
 * outline and holes on a canvas in the element's rotated plan view. The constructor flattens each
 * outer edge into its own point list and each hole into one closed point list, then loads any
 * existing slope into the text boxes. Mouse clicks either pick an edge or collect two snapped
 * points, and both routes end in UpdateGeometry, which builds _sl and rewrites the end elevation.
 * The text-change handlers keep start elevation, end elevation and grade consistent, and _sync
 * stops their own writes from re-entering them. Every change is followed by Redraw and Refresh,
 * and OK or the flat button writes through ElementEdit.SetSlope and stores the result that EditFor
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalvoFen.Evnovik;

/// <summary>Đường dốc của sàn (SlabSlope). 2 cách vẽ: theo cạnh (cạnh thẳng: dốc vuông góc cạnh; cạnh cung: mặt xoắn theo cung),
/// hoặc qua 2 điểm bấm trên hình chiếu bằng (bắt đỉnh và trung điểm cạnh). Enter = OK; Esc = bỏ điểm đầu đang bấm, hoặc hủy;
/// Space = đảo chiều. Cao độ đầu, cuối tính bằng mm; sửa cao độ thì độ dốc tính lại, sửa độ dốc thì cuối tự dời theo.</summary>
public partial class SlopeWIN : Window
{
    /// <summary>
    /// Vietnamese culture for display, so decimals are shown with a comma; TryNum reads both comma
    /// and dot back.
    /// </summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
    private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
    private static readonly Brush Hot = new SolidColorBrush(Color.FromRgb(0xF0, 0x8C, 0x00));
    private static readonly Brush Sel = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));
    private static readonly Brush Arrow = new SolidColorBrush(Color.FromRgb(0xD0, 0x21, 0x21));
    private static readonly Brush Fill = new SolidColorBrush(Color.FromArgb(34, 0x1E, 0x6F, 0xD9));
    /// <summary>
    /// Non-finite values print as 0; dec at or below 0 gives an integer, otherwise up to dec
    /// decimals with trailing zeros dropped, e.g. F(2.50, 3) gives "2,5".
    /// </summary>
    private static string F(double v, int dec)
        => (double.IsFinite(v) ? v : 0).ToString(dec <= 0 ? "0" : "0." + new string('#', dec), Vn);

    private readonly BimElement _e;
    private readonly string _word;
    private readonly bool _up;       // BodyUp: đường dốc đặt cho mặt dưới
    private readonly bool _grid;     // trần nổi hệ ô mặt phẳng: chỉ dốc thẳng
    /// <summary>
    /// Cosine and sine of the element rotation, shared by Fit, ToCanvas and FromCanvas.
    /// </summary>
    private readonly double _c, _s;
    /// <summary>
    /// One point list per outer edge, index i matching edge i of Sketch[0]; each list holds both
    /// end points, so neighbouring lists share a vertex.
    /// </summary>
    private readonly List<List<(double X, double Y)>> _edges = [];
    /// <summary>
    /// Each hole as a single closed polyline with shared vertices removed and the first point
    /// repeated at the end.
    /// </summary>
    private readonly List<List<(double X, double Y)>> _holes = [];
    /// <summary>
    /// View transform (scale, pixel offsets, rotated bounds origin) recomputed by Fit on every
    /// Redraw.
    /// </summary>
    private double _k = 1, _ox, _oy, _minX, _maxY;
    private SlabSlope? _sl;
    /// <summary>
    /// Selected edge and edge under the mouse in edge mode; -1 means none.
    /// </summary>
    private int _edge = -1, _hover = -1;
    /// <summary>
    /// _pa is the first clicked point waiting for the second; _snap is the snapped point under the
    /// mouse, drawn as a ring.
    /// </summary>
    private (double X, double Y)? _pa, _snap;
    /// <summary>
    /// True while code itself writes the text boxes, so the TextChanged handlers return without
    /// recomputing.
    /// </summary>
    private bool _sync;
    /// <summary>
    /// Stays null unless OK or the flat button succeeds; EditFor returns it, so cancelling yields
    /// null.
    /// </summary>
    private ElementEdit.Result? _result;

    public sealed class Opt { public string Value { get; init; } = ""; public string Label { get; init; } = ""; }

    private SlopeWIN(BimElement e)
    {
        InitializeComponent();
        _e = e;
        _word = ElementEdit.WordOf(e.Fam);
        // Rotation is stored in degrees.
        double a = e.Rot * Math.PI / 180;
        _c = Math.Cos(a);
        _s = Math.Sin(a);
        TxtTitle.Text = "Đường dốc của " + _word;
        Title = TxtTitle.Text;
        var def = EvnovikLibrary.Instance.Get(e.Fam);
        _up = def?.Template?.BodyUp == true;
        _grid = def?.IsGridCeiling == true;
        // Tooltips are reworded only for elements whose template has BodyUp, where the slope
        // describes the underside.
        if (_up)
        {
            string offName = def!.Template!.BuiltinName("baseOffset", "Cao độ trần");
            TxtZa.ToolTip = "Mặt dưới " + _word + " tại đầu đường dốc cao hơn (dương) hoặc thấp hơn (âm) cao độ Tầng cộng " + offName;
            TxtZb.ToolTip = "Mặt dưới " + _word + " tại cuối đường dốc (đầu mũi tên); sửa ô này thì Độ dốc tính lại";
            BtnFlat.ToolTip = "Bỏ đường dốc: " + _word + " phẳng lại ở cao độ Tầng cộng " + offName;
            CbMode.ToolTip = (_grid
                ? "Theo cạnh: bấm 1 cạnh thẳng của " + _word + " (dốc vuông góc cạnh). "
                  + "Qua 2 điểm: bấm đầu, rồi cuối đường dốc. Trần nổi chỉ dốc thẳng"
                : "Theo cạnh: bấm 1 cạnh của " + _word + " (cạnh thẳng: dốc vuông góc cạnh; cạnh cung: mặt xoắn theo cung). "
                  + "Qua 2 điểm: bấm đầu, rồi cuối đường dốc");
        }
        // The outer ring is Sketch[0]; the modulo makes the last edge run back to the first
        // vertex.
        var ring = e.Sketch[0];
        for (int i = 0; i < ring.Count; i++)
            _edges.Add(EdgePts(ring[i], ring[(i + 1) % ring.Count], e.BulgeAt(0, i)));
        for (int h = 1; h < e.Sketch.Count; h++)
        {
            var ring2 = e.Sketch[h];
            var pts = new List<(double X, double Y)>();
            for (int i = 0; i < ring2.Count; i++)
            {
                var pp = EdgePts(ring2[i], ring2[(i + 1) % ring2.Count], e.BulgeAt(h, i));
                // Each edge's last point is the next edge's first point, so it is dropped to avoid
                // duplicate vertices.
                pts.AddRange(pp.Take(pp.Count - 1));
            }
            // Repeating the first point closes the outline when the hole is drawn as a polyline.
            if (pts.Count > 0) pts.Add(pts[0]);
            _holes.Add(pts);
        }
        CbMode.ItemsSource = new List<Opt> { new() { Value = "edge", Label = "Theo cạnh" }, new() { Value = "pts", Label = "Qua 2 điểm" } };
        _sl = e.Slope;
        // Guards the initial writes below; the handlers also ignore changes before Loaded.
        _sync = true;
        // Elevations are stored in metres and shown in mm; grade is shown in percent, defaulting
        // to 2 when there is no slope.
        TxtZa.Text = F((_sl?.ZA ?? 0) * 1000, 1);
        TxtZb.Text = F((_sl?.ZB ?? 0) * 1000, 1);
        TxtGrade.Text = _sl != null ? F(_sl.Grade * 100, 3) : "2";
        _sync = false;
        // An existing non-arc slope opens in two-point mode; an arc slope or no slope opens in
        // edge mode.
        CbMode.SelectedValue = _sl != null && !_sl.IsArc ? "pts" : "edge";
        BtnFlat.IsEnabled = e.Slope != null;
        // Drawing waits for Loaded because Redraw needs the canvas size.
        Loaded += (_, _) => { Redraw(); Refresh(); };
    }

    public static ElementEdit.Result EditFor(Window owner, string id)
    {
        var e = ElementService.Instance.Doc.Get(id);
        // Only a found element with a sketch can be edited; anything else returns a failure
        // without opening the dialog.
        if (e == null || !e.IsSketch) return ElementEdit.Result.Fail("Chọn đúng 1 sàn.");
        var win = new SlopeWIN(e);
        // An owner is set only if it is visible; otherwise the dialog is centred on screen.
        if (owner != null && owner.IsVisible) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
        return win._result;
    }

    /// <summary>
    /// Parses numbers typed in either style and rejects empty or non-finite input.
    /// </summary>
    internal static bool TryNum(string text, out double d)
    {
        d = 0;
        // Plain and non-breaking spaces are removed so grouped digits like "1 234" parse.
        string t = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
        if (t.Length == 0) return false;
        // When both separators appear, dots are grouping and the comma is decimal: "1.234,5"
        // becomes "1234.5"; otherwise a lone comma is the decimal, so "2,5" reads as 2.5.
        if (t.Contains(',') && t.Contains('.')) t = t.Replace(".", "").Replace(',', '.');
        else t = t.Replace(',', '.');
        return double.TryParse(t, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out d) && double.IsFinite(d);
    }

    /// <summary>Các điểm của một cạnh, gồm cả 2 đầu: cạnh thẳng chỉ 2 đầu, cạnh cung (góc quét 4·atan(bulge)) chia 24 đoạn.</summary>
    private static List<(double X, double Y)> EdgePts((double X, double Y) p, (double X, double Y) q, double b)
    {
        var pts = new List<(double X, double Y)> { p };
        if (Math.Abs(b) > 1e-9)
        {
            double dx = q.X - p.X, dy = q.Y - p.Y;
            // h is the centre's offset from the chord midpoint along the perpendicular (-dy, dx),
            // in chord lengths; for b = 1, h = 0 and the sweep is π, a semicircle centred on the
            // midpoint. The sign of b sets the turning direction.
            double h = (1 - b * b) / (4 * b);
            double cx = (p.X + q.X) / 2 - dy * h, cy = (p.Y + q.Y) / 2 + dx * h;
            double r = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
            double a0 = Math.Atan2(p.Y - cy, p.X - cx), sweep = 4 * Math.Atan(b);
            // 23 interior points plus the two ends give 25 points, 24 segments.
            for (int t = 1; t < 24; t++)
            {
                double a = a0 + sweep * t / 24;
                pts.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        }
        pts.Add(q);
        return pts;
    }

    private Point ToCanvas((double X, double Y) q)
    {
        // Rotate by the element angle, shift to the rotated bounds, scale by _k and flip y, since
        // canvas y grows downward.
        double wx = q.X * _c - q.Y * _s, wy = q.X * _s + q.Y * _c;
        return new Point(_ox + (wx - _minX) * _k, _oy + (_maxY - wy) * _k);
    }

    private (double X, double Y) FromCanvas(Point p)
    {
        // Exact inverse of ToCanvas: undo the scale and flip, then rotate back by the transposed
        // rotation.
        double wx = _minX + (p.X - _ox) / _k, wy = _maxY - (p.Y - _oy) / _k;
        return (wx * _c + wy * _s, -wx * _s + wy * _c);
    }

    private void Fit()
    {
        // The 10 px minimum keeps the scale positive before the canvas has a real size.
        double cw = Math.Max(10, CnvPlan.ActualWidth), ch = Math.Max(10, CnvPlan.ActualHeight);
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // Bounds use only the outer edges, in rotated coordinates.
        foreach (var ring in _edges)
            foreach (var p in ring)
            {
                double wx = p.X * _c - p.Y * _s, wy = p.X * _s + p.Y * _c;
                minX = Math.Min(minX, wx); maxX = Math.Max(maxX, wx); minY = Math.Min(minY, wy); maxY = Math.Max(maxY, wy);
            }
        double w = Math.Max(1e-6, maxX - minX), h = Math.Max(1e-6, maxY - minY);
        // 60 leaves a 30 px margin on each side; the smaller axis scale keeps the whole outline
        // visible.
        _k = Math.Min((cw - 60) / w, (ch - 60) / h);
        // Written as a negated comparison so NaN falls back to 1 as well as zero or negative.
        if (!(_k > 0)) _k = 1;
        _minX = minX;
        _maxY = maxY;   // y tăng đi lên nên maxY là mép trên Canvas
        _ox = (cw - w * _k) / 2;
        _oy = (ch - h * _k) / 2;
    }

    private string Mode => CbMode.SelectedValue as string ?? "edge";

    private Polyline Line(IEnumerable<(double X, double Y)> pts, Brush b, double th, bool dash = false)
    {
        // Drawn shapes ignore hit testing so mouse events reach the canvas itself.
        var pl = new Polyline { Stroke = b, StrokeThickness = th, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
        if (dash) pl.StrokeDashArray = [4, 3];
        foreach (var p in pts) pl.Points.Add(ToCanvas(p));
        return pl;
    }

    private void Redraw()
    {
        // Skipped until the window is loaded and the canvas is laid out; SizeChanged calls it
        // again.
        if (!IsLoaded || CnvPlan.ActualWidth < 10) return;
        Fit();
        var kids = CnvPlan.Children;
        // The canvas is rebuilt from scratch; the add order sets the stacking: fill, holes, edges,
        // vertex dots, slope, then point markers.
        kids.Clear();
        var f = new Polygon { Fill = Fill, IsHitTestVisible = false };
        foreach (var ring in _edges)
            foreach (var p in ring.Take(ring.Count - 1)) f.Points.Add(ToCanvas(p));
        kids.Add(f);
        foreach (var hole in _holes)
        {
            // Holes are painted white over the fill so they read as openings.
            var hp = new Polygon { Fill = Brushes.White, IsHitTestVisible = false };
            foreach (var p in hole) hp.Points.Add(ToCanvas(p));
            kids.Add(hp);
            kids.Add(Line(hole, Gray, 1));
        }
        for (int i = 0; i < _edges.Count; i++)
        {
            // Highlighting applies only in edge mode; selection wins over hover and both are drawn
            // thicker.
            bool hot = Mode == "edge" && i == _hover, sel = Mode == "edge" && i == _edge;
            kids.Add(Line(_edges[i], sel ? Sel : hot ? Hot : Ink, sel || hot ? 3 : 1.4));
        }
        // The first point of each edge list is one outline vertex, so every vertex gets a dot.
        foreach (var ring in _edges) Dot(ring[0], Ink, 3);
        if (_sl != null) DrawSlope(_sl);
        if (Mode == "pts")
        {
            if (_pa is (double ax, double ay)) Dot((ax, ay), Arrow, 5);
            if (_snap is (double sx, double sy)) Dot((sx, sy), Hot, 6, ring: true);
        }
    }

    private void Dot((double X, double Y) q, Brush b, double r, bool ring = false)
    {
        // r is a pixel radius; the ellipse is offset so it is centred on the point.
        var p = ToCanvas(q);
        var el = new Ellipse { Width = 2 * r, Height = 2 * r, IsHitTestVisible = false };
        if (ring) { el.Stroke = b; el.StrokeThickness = 2; }
        else el.Fill = b;
        Canvas.SetLeft(el, p.X - r);
        Canvas.SetTop(el, p.Y - r);
        CnvPlan.Children.Add(el);
    }

    /// <summary>Đường dốc đỏ: chấm ở đầu, mũi tên ở cuối, nhãn độ dốc i ở giữa.</summary>
    private void DrawSlope(SlabSlope s)
    {
        // Flattened with the same routine as edges, so an arc slope is drawn along its arc.
        var pts = EdgePts((s.AX, s.AY), (s.BX, s.BY), s.Bulge);
        CnvPlan.Children.Add(Line(pts, Arrow, 2.2));
        // The arrow direction comes from the final segment, which on an arc follows the end
        // tangent.
        var b = ToCanvas(pts[^1]);
        var a = ToCanvas(pts[^2]);
        double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-9) return;
        dx /= len; dy /= len;
        var ar = new Polygon { Fill = Arrow, IsHitTestVisible = false };
        ar.Points.Add(b);
        // Arrowhead is 12 px long and 10 px wide: back along the direction, then ±5 px across it.
        ar.Points.Add(new Point(b.X - 12 * dx + 5 * dy, b.Y - 12 * dy - 5 * dx));
        ar.Points.Add(new Point(b.X - 12 * dx - 5 * dy, b.Y - 12 * dy + 5 * dx));
        CnvPlan.Children.Add(ar);
        Dot(pts[0], Arrow, 4);
        // Label position uses the middle index of the flattened list: 12 of 25 on an arc, the end
        // point on a two-point line.
        var mid = ToCanvas(pts[pts.Count / 2]);
        var lb = new TextBlock { Text = "i = " + F(s.Grade * 100, 2) + " %", Foreground = Arrow, FontWeight = FontWeights.Bold, IsHitTestVisible = false };
        Canvas.SetLeft(lb, mid.X + 6);
        Canvas.SetTop(lb, mid.Y - 20);
        CnvPlan.Children.Add(lb);
    }

    private static double SegDist(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        // Projection onto the segment clamped to [0, 1] gives the nearest point; a zero-length
        // segment measures to a.
        double t = l2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1) : 0;
        double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    private int EdgeAt(Point p)
    {
        int best = -1;
        // Tolerance in canvas pixels: only edges within 10 px count, and the nearest wins, testing
        // each flattened segment so arcs hit along the curve.
        double bd = 10;
        for (int i = 0; i < _edges.Count; i++)
        {
            var ring = _edges[i];
            for (int t = 0; t + 1 < ring.Count; t++)
            {
                double d = SegDist(p, ToCanvas(ring[t]), ToCanvas(ring[t + 1]));
                if (d < bd) { bd = d; best = i; }
            }
        }
        return best;
    }

    /// <summary>Bắt đỉnh và trung điểm cạnh của đường viền ngoài trong bán kính 10 px, gần nhất thắng; không trúng thì lấy điểm dưới chuột.</summary>
    private ((double X, double Y) pt, bool snapped) SnapAt(Point p)
    {
        // Candidates are each vertex of the outer ring plus the middle-index point of that edge's
        // flattened list.
        var ring = _e.Sketch[0];
        var cand = new List<(double X, double Y)>();
        for (int i = 0; i < ring.Count; i++)
        {
            cand.Add(ring[i]);
            var pts = _edges[i];
            cand.Add(pts[pts.Count / 2]);
        }
        (double X, double Y) best = default;
        double bd = 10;
        bool hit = false;
        foreach (var q in cand)
        {
            var cp = ToCanvas(q);
            double d = Math.Sqrt((cp.X - p.X) * (cp.X - p.X) + (cp.Y - p.Y) * (cp.Y - p.Y));
            if (d < bd) { bd = d; best = q; hit = true; }
        }
        // Returns model coordinates; with no candidate within 10 px, the raw mouse point is
        // converted back.
        return hit ? (best, true) : (FromCanvas(p), false);
    }

    private void CnvPlan_MouseMove(object sender, MouseEventArgs ev)
    {
        var p = ev.GetPosition(CnvPlan);
        if (Mode == "edge")
        {
            int i = EdgeAt(p);
            // Redraws only when the hovered edge changes, not on every move.
            if (i != _hover) { _hover = i; Redraw(); }
        }
        else
        {
            var (q, snapped) = SnapAt(p);
            (double X, double Y)? now = snapped ? q : null;
            // Equals on nullable tuples compares values, so the same snap does not trigger a
            // redraw.
            if (!Equals(now, _snap)) { _snap = now; Redraw(); }
        }
    }

    private void CnvPlan_MouseLeave(object sender, MouseEventArgs ev)
    {
        _hover = -1;
        _snap = null;
        Redraw();
    }

    private void CnvPlan_MouseLeftButtonDown(object sender, MouseButtonEventArgs ev)
    {
        var p = ev.GetPosition(CnvPlan);
        if (Mode == "edge")
        {
            int i = EdgeAt(p);
            if (i < 0) { Status("Bấm gần 1 cạnh của " + _word + ".", true); return; }
            // Grid ceilings refuse arc edges and keep the previous selection.
            if (_grid && Math.Abs(_e.BulgeAt(0, i)) > 1e-9)
            {
                Status("Trần nổi hệ ô chỉ dốc thẳng (mặt phẳng nghiêng): ô và khung T chưa chia được trên mặt xoắn của đường dốc cung. "
                       + "Bấm cạnh thẳng hoặc dùng Qua 2 điểm.", true);
                return;
            }
            _edge = i;
            UpdateGeometry();
            return;
        }
        var (cp, _) = SnapAt(p);
        // The first click stores the start and clears _sl, which disables OK until the end is
        // clicked.
        if (_pa is not (double pax, double pay))
        {
            _pa = cp;
            _sl = null;
            Status("Bấm cuối đường dốc (đầu mũi tên).", false);
            Redraw();
            Refresh();
            return;
        }
        // Coordinates are in metres, so 0.01 matches the 10 mm in the message.
        if (Math.Sqrt((cp.X - pax) * (cp.X - pax) + (cp.Y - pay) * (cp.Y - pay)) < 0.01)
        {
            Status("Đầu và cuối đường dốc phải cách nhau ít nhất 10 mm.", true);
            return;
        }
        _pa = null;
        // Elevations are left unset here; UpdateGeometry fills them from the text boxes.
        _sl = new SlabSlope { AX = Math.Round(pax, 6), AY = Math.Round(pay, 6), BX = Math.Round(cp.X, 6), BY = Math.Round(cp.Y, 6) };
        UpdateGeometry();
    }

    /// <summary>Dựng lại đường dốc từ Cao độ đầu và Độ dốc (mode cạnh: từ cạnh đã chọn), rồi cập nhật Cao độ cuối.</summary>
    private void UpdateGeometry()
    {
        // An unreadable start elevation counts as 0, since TryNum sets 0 on failure; an unreadable
        // grade also becomes 0.
        TryNum(TxtZa.Text, out double za);
        if (!TryNum(TxtGrade.Text, out double gr)) gr = 0;
        if (Mode == "edge" && _edge >= 0)
        {
            // Edge mode rebuilds the slope from the element each time, passing metres and a grade
            // fraction.
            _sl = ElementEdit.SlopeByEdge(_e, _edge, za / 1000, gr / 100);
            if (_sl == null) { Status("Cạnh này không dùng làm cạnh định dốc được (ngắn quá hoặc sàn không có chỗ xa cạnh).", true); Redraw(); return; }
        }
        else if (_sl != null)
            _sl = _sl with { ZA = Math.Round(za / 1000, 9), ZB = Math.Round(za / 1000 + gr / 100 * _sl.Length, 9) };
        // Writing the end elevation must not trigger the elevation handler, which would recompute
        // the grade.
        _sync = true;
        if (_sl != null) TxtZb.Text = F(_sl.ZB * 1000, 1);
        _sync = false;
        Redraw();
        Refresh();
    }

    private void TxtNum_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_sync || !IsLoaded) return;
        // Editing either elevation keeps both and lets SlabSlope derive the grade; if either is
        // unreadable, the slope is left unchanged.
        if (_sl != null && TryNum(TxtZa.Text, out double za) && TryNum(TxtZb.Text, out double zb))
        {
            _sl = _sl with { ZA = Math.Round(za / 1000, 9), ZB = Math.Round(zb / 1000, 9) };
            _sync = true;
            TxtGrade.Text = F(_sl.Grade * 100, 3);     // độ dốc tính lại
            _sync = false;
        }
        Redraw();
        Refresh();
    }

    private void TxtGrade_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_sync || !IsLoaded) return;
        // Editing the grade keeps the start elevation and moves the end along the slope's length.
        if (_sl != null && TryNum(TxtZa.Text, out double za) && TryNum(TxtGrade.Text, out double gr))
        {
            _sl = _sl with { ZA = Math.Round(za / 1000, 9), ZB = Math.Round(za / 1000 + gr / 100 * _sl.Length, 9) };
            _sync = true;
            TxtZb.Text = F(_sl.ZB * 1000, 1);          // cuối dời theo dốc
            _sync = false;
        }
        Redraw();
        Refresh();
    }

    private void CbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A pending first point or snap from the other mode is discarded; the current slope and
        // selected edge are kept.
        _pa = _snap = null;
        _hover = -1;
        bool edge = Mode == "edge";
        TxtHint.Text = edge
            ? "Bấm 1 cạnh của " + _word + ". Cạnh thẳng: cạnh định dốc, dốc vuông góc cạnh từ cạnh vào trong " + _word + " (Cao độ đầu là cao độ cạnh). "
              + (_grid ? "Trần nổi hệ ô chỉ dốc thẳng: cạnh cung không dùng được."
                 : _up ? "Cạnh cung: mặt xoắn theo cung đó." : "Cạnh cung: ram xoắn theo cung đó.")
            : "Bấm đầu rồi cuối đường dốc (bắt đỉnh, trung điểm cạnh). Mặt dốc là mặt phẳng nghiêng qua đường dốc, đường đồng mức vuông góc đường dốc." + (_up ? " Mặt dưới " + _word + " nằm trên mặt dốc." : "");
        LblZa.Text = edge ? "Cao độ đầu, cạnh (mm)" : "Cao độ đầu (mm)";
        Redraw();
        Refresh();
    }

    private void CnvPlan_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void Refresh()
    {
        // With no slope, the prompt depends on the mode and on whether a first point is already
        // set, and OK stays disabled.
        if (_sl == null)
        {
            TxtInfo.Text = "";
            Status(Mode == "edge" ? "Bấm 1 cạnh của " + _word + " trên hình." : _pa == null ? "Bấm đầu đường dốc trên hình." : "Bấm cuối đường dốc (đầu mũi tên).", false);
            BtnOk.IsEnabled = false;
            return;
        }
        // CheckSlope returns null when the slope is acceptable; otherwise its message is shown in
        // red and disables OK.
        string? why = ElementEdit.CheckSlope(_sl);
        TxtInfo.Text = ElementEdit.SlopeText(_sl) + "; dài " + F(_sl.Length, 3) + " m.";
        BtnOk.IsEnabled = why == null;
        Status(why ?? "OK để ghi, Ctrl+Z để hoàn tác.", why != null);
    }

    private void Status(string s, bool bad)
    {
        TxtStatus.Text = s;
        // Errors are red; other messages use the theme brush, or DimGray if it is absent.
        TxtStatus.Foreground = bad
            ? new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28))
            : (Brush)(TryFindResource("BeltarixBrushGray") ?? Brushes.DimGray);
    }

    private void BtnSwap_Click(object? sender, RoutedEventArgs e)
    {
        if (_sl == null) return;
        // Swapping ends negates the bulge so an arc keeps the same curve, and exchanges the
        // elevations; the grade is then taken from the new slope.
        _sl = new SlabSlope { AX = _sl.BX, AY = _sl.BY, BX = _sl.AX, BY = _sl.AY, Bulge = -_sl.Bulge, ZA = _sl.ZB, ZB = _sl.ZA };
        _sync = true;
        TxtZa.Text = F(_sl.ZA * 1000, 1);
        TxtZb.Text = F(_sl.ZB * 1000, 1);
        TxtGrade.Text = F(_sl.Grade * 100, 3);
        _sync = false;
        Redraw();
        Refresh();
    }

    private void BtnFlat_Click(object? sender, RoutedEventArgs e)
    {
        // Writes a null slope; on error the dialog stays open and _result is cleared so a later
        // cancel returns null.
        _result = ElementEdit.SetSlope(_e.Id, null);
        if (_result.Error != null) { Status(_result.Error, true); _result = null; return; }
        DialogResult = true;
    }

    private void BtnOk_Click(object? sender, RoutedEventArgs e)
    {
        if (_sl == null) return;
        // Checked again here because Enter can also reach this method.
        string? why = ElementEdit.CheckSlope(_sl);
        if (why != null) { Status(why, true); return; }
        _result = ElementEdit.SetSlope(_e.Id, _sl);
        if (_result.Error != null) { Status(_result.Error, true); _result = null; return; }
        DialogResult = true;
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape first drops a pending start point; only a second Escape closes the dialog.
        if (e.Key == Key.Escape)
        {
            if (_pa != null)
            {
                _pa = null;
                Redraw();
                Refresh();
                e.Handled = true;
                return;
            }
            DialogResult = false;
            e.Handled = true;
            return;
        }
        // Enter is left to an open combo box; elsewhere it triggers OK only when OK is enabled.
        if (e.Key == Key.Enter && Keyboard.FocusedElement is not ComboBox)
        {
            if (BtnOk.IsEnabled) BtnOk_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Space swaps direction unless a text box, combo box or button has focus, where Space has
        // its own meaning.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not (TextBox or ComboBox or System.Windows.Controls.Primitives.ButtonBase))
        {
            BtnSwap_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }
}
