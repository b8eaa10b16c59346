/*
 * Edits the per-point heights of a sketch-based element's surface in a modal dialog. The
 * constructor turns the outline and holes (with bulge arcs) into rings and seeds one row per
 * sketch vertex. Extra points and fold lines come from the stored shape, or from one derived from
 * the slope. The canvas shows the plan rotated by the element's rotation and scaled by Fit, and
 * clicks add points, pick points or join two points into a fold line, depending on the mode. Every
 * edit ends in Redraw and Refresh, which rebuild a SlabShape from the rows and lines, validate it
 * and enable OK. OK or the flatten button writes through ElementEdit.SetShape and stores the
 * result for EditFor to return.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalvoFen.Evnovik;

public partial class ShapeWIN : Window
{
    /// <summary>
    /// Value/label pair for the mode combo box; SelectedValue and the Mode property read Value.
    /// </summary>
    public sealed class Opt { public string Value { get; init; } = ""; public string Label { get; init; } = ""; }

    /// <summary>
    /// Culture that F and N use for number formatting.
    /// </summary>
    static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    readonly BimElement _e;
    readonly string _word;
    readonly ObservableCollection<ShapePointRow> _rows = new();
    /// <summary>
    /// Fold lines hold references to rows, not indices, so removing a row must also remove every
    /// line that uses it.
    /// </summary>
    readonly List<(ShapePointRow A, ShapePointRow B)> _lines = new();
    /// <summary>
    /// Index 0 is the outer boundary. These arc-expanded points are used only for drawing, Fit
    /// bounds and the Inside tests, never for the rows.
    /// </summary>
    readonly List<List<(double, double)>> _rings = new(); // mép ngoài rồi lỗ, có làm tròn
    /// <summary>
    /// Cosine and sine of the element rotation, fixed at construction and shared by ToCanvas,
    /// FromCanvas and Fit.
    /// </summary>
    readonly double _c, _s;
    ShapePointRow? _sel, _la;   // la = đường chia đang nối tới điểm nào
    /// <summary>
    /// Index into _lines, -1 for none; it must be reset whenever lines are removed.
    /// </summary>
    int _selLine = -1;
    /// <summary>
    /// Canvas transform (offset, pixels per unit, rotated minimum X and maximum Y), set by Fit on
    /// each redraw and reused by hit tests and FromCanvas between redraws.
    /// </summary>
    double _ox, _oy, _k = 1, _minX, _maxY;
    /// <summary>
    /// Set only after SetShape succeeds; EditFor returns it, so null means nothing was written.
    /// </summary>
    ElementEdit.Result? _result;
    /// <summary>
    /// True when vertex heights came from a slope-derived surface rather than a stored shape; it
    /// only changes the info text.
    /// </summary>
    bool _fromSlope;

    /// <summary>
    /// Set from the template's BodyUp flag; it changes tooltips and the hint text only.
    /// </summary>
    readonly bool _up;
    ShapeWIN(BimElement e)
    {
        InitializeComponent();
        _e = e;
        _word = ElementEdit.WordOf(e.Fam);
        // Degrees to radians.
        double a = e.Rot * Math.PI / 180;
        _c = Math.Cos(a);
        _s = Math.Sin(a);
        TxtTitle.Text = "Sửa điểm của " + _word;
        Title = TxtTitle.Text;
        var tmpl = EvnovikLibrary.Instance.Get(e.Fam)?.Template;
        _up = tmpl?.BodyUp == true;
        if (_up)
        {
            string lvl = tmpl!.BuiltinName("baseOffset", "Cao độ trần");
            TxtZ.ToolTip = "Cao độ mặt dưới " + _word + " tại điểm đang chọn so với cao độ Tầng cộng " + lvl + " (mm), Enter để nhận";
            BtnDel.ToolTip = "Xoá điểm thêm hoặc đường chia đang chọn (Delete); đỉnh của " + _word + " không xoá được, đặt cao độ 0";
            BtnFlat.ToolTip = "Bỏ điểm sửa của " + _word + ", ghi ngay (Ctrl+Z để hoàn tác)";
        }

        // Each edge is expanded by Arc and its last point dropped, because the next edge starts
        // there; the ring is closed implicitly.
        for (int i = 0; i < e.Sketch.Count; i++)
        {
            var poly = e.Sketch[i];
            var pts = new List<(double, double)>();
            for (int v = 0; v < poly.Count; v++)
            {
                // The modulo pairs the last vertex with the first, closing the polygon.
                var arc = Arc(poly[v], poly[(v + 1) % poly.Count], e.BulgeAt(i, v));
                pts.AddRange(arc.Take(arc.Count - 1));
            }
            _rings.Add(pts);
        }

        // Mặt đang có, hoặc mặt lấy theo đường dốc; cao độ từng đỉnh lấy theo mặt đó
        var sh = e.Shape ?? ElementEdit.ShapeFromSlope(e);
        _fromSlope = e.Shape == null && e.Slope != null;
        // Matches a vertex to a shape point within 1e-6. With no shape, or no matching point, the
        // height comes out as 0.
        double ShapeZ(double x, double y) =>
            sh?.Points.FirstOrDefault(p => Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6).Z ?? 0;
        for (int i = 0; i < e.Sketch.Count; i++)
            for (int v = 0; v < e.Sketch[i].Count; v++)
            {
                var p = e.Sketch[i][v];
                // Outer vertices are labelled from 1; hole vertices carry their hole index as
                // well.
                Add(new ShapePointRow { X = p.X, Y = p.Y, IsVertex = true, Z = ShapeZ(p.X, p.Y), Kind = i == 0 ? "Đỉnh " + (v + 1) : "Lỗ " + i + ", đỉnh " + (v + 1) });
            }

        if (sh != null)
        {
            // Maps shape point index to row so that the index-based shape lines can be rebuilt as
            // row pairs.
            var map = new Dictionary<int, ShapePointRow>();
            for (int i = 0; i < sh.Points.Count; i++)
            {
                var p = sh.Points[i];
                // A shape point that lies on a sketch vertex reuses that row; any other point
                // becomes an extra row.
                var row = _rows.FirstOrDefault(r => Math.Abs(r.X - p.X) < 1e-6 && Math.Abs(r.Y - p.Y) < 1e-6)
                          ?? new ShapePointRow { X = p.X, Y = p.Y, Z = p.Z };
                if (!_rows.Contains(row)) Add(row);
                map[i] = row;
            }
            foreach (var l in sh.Lines)
                if (map.TryGetValue(l.From, out var a1) && map.TryGetValue(l.To, out var b1)) _lines.Add((a1, b1));
        }
        // Labels the extra points before the grid is bound.
        Renumber();
        GridPts.ItemsSource = _rows;
        CbMode.ItemsSource = new List<Opt>
        {
            new() { Value = "sel", Label = "Chọn điểm" },
            new() { Value = "add", Label = "Thêm điểm" },
            new() { Value = "line", Label = "Thêm đường chia" },
        };
        CbMode.SelectedValue = "sel";
        // Flattening only makes sense when a stored shape exists.
        BtnFlat.IsEnabled = e.Shape != null;
        // Drawing waits for Loaded because Redraw needs the canvas size.
        Loaded += (_, _) => { Redraw(); Refresh(); };
    }

    /// <summary>
    /// Rejects non-sketch elements and grid ceilings with a failure result. Otherwise it shows the
    /// dialog modally and returns what OK or flatten stored, or null after a cancel or a no-op.
    /// </summary>
    public static ElementEdit.Result? EditFor(Window? owner, string id)
    {
        var el = ElementService.Instance.Doc.Get(id);
        if (el == null || !el.IsSketch)
            return ElementEdit.Result.Fail("Chọn đúng 1 sàn.");
        if (ElementEdit.IsGridCeilingEl(el))
            return ElementEdit.Result.Fail("Trần nổi hệ ô chưa chia ô được trên mặt gấp nhiều mảnh của Sửa điểm: dùng Đường dốc thẳng (mặt phẳng nghiêng).");
        var dlg = new ShapeWIN(el);
        // Owns the dialog only to a visible owner, otherwise centres it on screen.
        if (owner != null && owner.IsVisible) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
        return dlg._result;
    }

    /// <summary>Đường từ p tới q với độ phồng b (cung tròn, 24 đoạn); b = tan(góc ở tâm/4),
    ///  dương là cung ngược chiều kim đồng hồ.</summary>
    static List<(double X, double Y)> Arc((double X, double Y) p, (double X, double Y) q, double b)
    {
        // Worked example: p=(0,0), q=(2,0), b=1 gives d=0, so the centre is (1,0), r=1 and da=π.
        // Angles then run from π to 2π, through (1,-1). A bulged edge yields 25 points; a straight
        // one yields just p and q.
        var list = new List<(double, double)> { p };
        if (Math.Abs(b) > 1e-9)
        {
            double dx = q.X - p.X, dy = q.Y - p.Y;
            // Offset of the centre from the chord midpoint, along the chord's left normal, per
            // unit of chord vector.
            double d = (1 - b * b) / (4 * b);
            double cx = (p.X + q.X) / 2 - dy * d, cy = (p.Y + q.Y) / 2 + dx * d;
            double r = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
            double a0 = Math.Atan2(p.Y - cy, p.X - cx), da = 4 * Math.Atan(b);
            for (int k = 1; k < 24; k++)
            {
                double a = a0 + da * k / 24;
                list.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        }
        list.Add(q);
        return list;
    }

    /// <summary>
    /// Rows must be added through here so that grid edits to a row trigger a redraw and a recheck.
    /// </summary>
    void Add(ShapePointRow r) { r.Changed += _ => { Redraw(); Refresh(); }; _rows.Add(r); }
    void Renumber()
    {
        int n = 0, nt = 0;
        // Every row gets a running number, but only extra points get a new label, so extras stay
        // numbered 1, 2, 3 after deletions.
        foreach (var r in _rows) { r.No = ++n; if (!r.IsVertex) r.Kind = "Điểm thêm " + ++nt; }
        // Forces the grid to re-read No and Kind, which are set directly on the rows.
        GridPts.Items.Refresh();
    }

    /// <summary>
    /// Non-finite values print as 0. The decimals are optional digits with no grouping: F(1234.56,
    /// 1) gives 1234.6 with the culture's decimal separator.
    /// </summary>
    static string F(double v, int dec) => (double.IsFinite(v) ? v : 0).ToString(dec <= 0 ? "0" : "0." + new string('#', dec), Vn);

    /// <summary>
    /// Whole number with the culture's group separators.
    /// </summary>
    static string N(int n) => n.ToString("N0", Vn);

    // Hình đã xoay theo rot của phần tử
    System.Windows.Point ToCanvas(double x, double y)
    {
        // Rotates by the element rotation, then shifts and scales so that the minimum X lands at
        // _ox and the maximum Y at _oy, flipping Y because canvas Y grows downward.
        double a = x * _c - y * _s, b = x * _s + y * _c;
        return new(_ox + (a - _minX) * _k, _oy + (_maxY - b) * _k);
    }
    /// <summary>Toạ độ của 1 điểm trên canvas, đảo của ToCanvas.</summary>
    (double X, double Y) FromCanvas(System.Windows.Point p)
    {
        // Undoes the scale and flip, then rotates back by the negative angle.
        double a = _minX + (p.X - _ox) / _k, b = _maxY - (p.Y - _oy) / _k;
        return (a * _c + b * _s, -a * _s + b * _c);
    }
    void Fit()
    {
        // Only the outer ring is measured, since holes lie inside it.
        double aw = Math.Max(10, CnvPlan.ActualWidth), ah = Math.Max(10, CnvPlan.ActualHeight);
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in _rings[0])
        {
            double rx = p.Item1 * _c - p.Item2 * _s, ry = p.Item1 * _s + p.Item2 * _c;
            if (rx < minX) minX = rx; if (rx > maxX) maxX = rx;
            if (ry < minY) minY = ry;
            if (ry > maxY) maxY = ry;
        }
        double rw = Math.Max(1e-6, maxX - minX), rh = Math.Max(1e-6, maxY - minY);
        // Leaves 80 px of horizontal and 60 px of vertical margin. Example: a 480×360 canvas and a
        // 10×5 shape give k = min(400/10, 300/5) = 40, ox = (480-400)/2 = 40 and oy = (360-200)/2
        // = 80.
        _k = Math.Min((aw - 80) / rw, (ah - 60) / rh);
        // Catches a canvas smaller than the margins (negative k) and NaN.
        if (!(_k > 0)) _k = 1;
        _minX = minX; _maxY = maxY;
        _ox = (aw - rw * _k) / 2;
        _oy = (ah - rh * _k) / 2;
    }

    string Mode => CbMode.SelectedValue as string ?? "sel";

    static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
    static readonly Brush Sel = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));
    static readonly Brush LineB = new SolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57)); // nét đường chia
    static readonly Brush FillS = new SolidColorBrush(Color.FromArgb(34, 0x1E, 0x6F, 0xD9));

    /// <summary>
    /// Maps the height range onto a blue-to-red scale with green peaking at mid-range: t=0 gives
    /// (40,80,220), t=0.5 gives (140,120,120) and t=1 gives (240,80,20). A zero range draws in Ink.
    /// </summary>
    static Brush ZBrush(double z, double lo, double hi)
    {
        if (hi - lo < 1e-9) return Ink;
        double t = (z - lo) / (hi - lo);
        var c = Color.FromRgb((byte)(40 + 200 * t), (byte)(80 + 40 * (1 - Math.Abs(2 * t - 1))), (byte)(220 - 200 * t));
        return new SolidColorBrush(c);
    }

    void Redraw()
    {
        // Does nothing until the canvas has a real size; refitting on every call keeps the view in
        // step with resizing.
        if (!IsLoaded || CnvPlan.ActualWidth < 10) return;
        Fit();
        var kids = CnvPlan.Children;
        // The whole canvas is rebuilt on every redraw.
        kids.Clear();
        for (int i = 0; i < _rings.Count; i++)
        {
            // Holes are filled white over the tinted outer ring.
            var poly = new Polygon
            {
                Fill = i == 0 ? FillS : Brushes.White,
                Stroke = Ink,
                StrokeThickness = 1.4,
                IsHitTestVisible = false,
            };
            foreach (var p in _rings[i]) poly.Points.Add(ToCanvas(p.Item1, p.Item2));
            kids.Add(poly);
        }

        for (int i = 0; i < _lines.Count; i++)
        {
            var (a, b) = _lines[i];
            var pa = ToCanvas(a.X, a.Y);
            var pb = ToCanvas(b.X, b.Y);
            kids.Add(new Line
            {
                X1 = pa.X,
                Y1 = pa.Y,
                X2 = pb.X,
                Y2 = pb.Y,
                Stroke = i == _selLine ? Sel : LineB,
                StrokeThickness = i == _selLine ? 3 : 2,
                StrokeDashArray = new DoubleCollection { 5, 3 },
                IsHitTestVisible = false,
            });
        }
        // Height range shared by all dots for ZBrush.
        double zLo = _rows.Count > 0 ? _rows.Min(r => r.Z) : 0, zHi = _rows.Count > 0 ? _rows.Max(r => r.Z) : 0;
        foreach (var r in _rows)
        {
            var p = ToCanvas(r.X, r.Y);
            // The selected row and a pending line start are drawn larger and outlined.
            double rad = r == _sel || r == _la ? 6 : 4;
            // Đỉnh vẽ hình tròn, điểm thêm vẽ hình vuông
            Shape dot;
            if (r.IsVertex)
            {
                dot = new Ellipse();
            }
            else
            {
                dot = new Rectangle();
            }
            dot.Width = 2 * rad;
            dot.Height = 2 * rad;
            dot.Fill = ZBrush(r.Z, zLo, zHi);
            dot.IsHitTestVisible = false;
            if (r == _sel || r == _la)
            {
                dot.Stroke = Sel;
                dot.StrokeThickness = 2;
            }
            Canvas.SetLeft(dot, p.X - rad);
            Canvas.SetTop(dot, p.Y - rad);
            kids.Add(dot);
            // Heights are stored in metres and labelled in mm, so Z=0.25 shows as +250.
            if (Math.Abs(r.Z) > 1e-9 || r == _sel)
            {
                string z = (r.Z > 0 ? "+" : "") + F(r.Z * 1000, 1);
                var tb = new TextBlock { Text = z, FontSize = 11, Foreground = Ink, IsHitTestVisible = false };
                Canvas.SetLeft(tb, p.X + 6);
                Canvas.SetTop(tb, p.Y - 16);
                kids.Add(tb);
            }
        }
    }

    /// <summary>
    /// Nearest row within 10 px in canvas space, or null.
    /// </summary>
    ShapePointRow? RowAt(System.Windows.Point p)
    {
        ShapePointRow? best = null;
        double bd = 10;
        foreach (var r in _rows)
        {
            var q = ToCanvas(r.X, r.Y);
            double d = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
            if (d < bd) { bd = d; best = r; }
        }
        return best;
    }

    /// <summary>
    /// Nearest line within 8 px, measured to the segment; a zero-length segment measures to its
    /// start point.
    /// </summary>
    int LineAt(System.Windows.Point p)
    {
        int best = -1;
        double bd = 8;
        for (int i = 0; i < _lines.Count; i++)
        {
            var a = ToCanvas(_lines[i].A.X, _lines[i].A.Y);
            var b = ToCanvas(_lines[i].B.X, _lines[i].B.Y);
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            // Projection parameter clamped to the segment ends.
            double t = l2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1) : 0;
            double d = Math.Sqrt((a.X + t * dx - p.X) * (a.X + t * dx - p.X) + (a.Y + t * dy - p.Y) * (a.Y + t * dy - p.Y));
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Even-odd ray casting to the right of the point; points exactly on an edge may land on either
    /// side.
    /// </summary>
    static bool Inside(List<(double X, double Y)> P, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = P.Count - 1; i < P.Count; j = i++)
            if ((P[i].Y > y) != (P[j].Y > y) && x < (P[j].X - P[i].X) * (y - P[i].Y) / (P[j].Y - P[i].Y) + P[i].X) inside = !inside;
        return inside;
    }

    void CnvPlan_MouseMove(object sender, MouseEventArgs ev)
    {
    }

    void CnvPlan_MouseLeftButtonDown(object sender, MouseButtonEventArgs ev)
    {
        // What a click does depends on the mode.
        var pos = ev.GetPosition(CnvPlan);
        switch (Mode)
        {
            case "add":
            {
                var q = FromCanvas(pos);
                // A new point must lie inside the outer ring and outside every hole.
                if (!Inside(_rings[0], q.X, q.Y) || _rings.Skip(1).Any(h => Inside(h, q.X, q.Y)))
                {
                    Status("Điểm thêm phải nằm trong " + _word + ".", true);
                    return;
                }
                // Rejects points within 0.005 units of an existing row.
                if (_rows.Any(o => Math.Sqrt((o.X - q.X) * (o.X - q.X) + (o.Y - q.Y) * (o.Y - q.Y)) < 0.005))
                {
                    Status("Trùng điểm đã có.", true);
                    return;
                }
                // Rounding to 6 decimals matches the 1e-6 matching tolerance. The height is
                // inherited from the selected point, else 0.
                var row = new ShapePointRow { X = Math.Round(q.X, 6), Y = Math.Round(q.Y, 6), Z = _sel?.Z ?? 0 };
                Add(row);
                Renumber();
                Select(row);
                TxtZ.Focus();
                TxtZ.SelectAll();
                return;
            }
            case "line":
            {
                var r = RowAt(pos);
                if (r == null)
                {
                    Status("Bấm vào 1 điểm (đỉnh hoặc điểm thêm).", true);
                    return;
                }
                // The first click only stores the start point; the second click makes the line.
                if (_la == null)
                {
                    _la = r;
                    Status("Bấm điểm cuối của đường chia.", false);
                    Redraw();
                    return;
                }
                // Clicking the start again does nothing. The same pair in either direction is not
                // added twice.
                if (r == _la) return;
                var start = _la;
                if (!_lines.Any(l => (l.A == start && l.B == r) || (l.A == r && l.B == start)))
                    _lines.Add((start, r));
                _la = null;
                _selLine = _lines.Count - 1;
                Redraw();
                Refresh();
                return;
            }
            default:
            {
                // Selection mode tries a point first, then a line; clicking empty space clears
                // both, since LineAt returns -1.
                var r = RowAt(pos);
                if (r != null)
                {
                    Select(r);
                    return;
                }
                _selLine = LineAt(pos);
                _sel = null;
                GridPts.SelectedItem = null;
                Redraw();
                Refresh();
                return;
            }
        }
    }

    /// <summary>
    /// Keeps _sel, the grid selection, the label and the height box in step, and clears any line
    /// selection.
    /// </summary>
    void Select(ShapePointRow r)
    {
        _sel = r;
        _selLine = -1;
        // The guard avoids re-setting the grid selection, which would raise SelectionChanged
        // again.
        if (!Equals(GridPts.SelectedItem, r))
        {
            GridPts.SelectedItem = r;
            GridPts.ScrollIntoView(r);
        }
        LblSel.Text = r.Kind;
        TxtZ.Text = r.ZText;
        Redraw();
        Refresh();
    }

    void GridPts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // r != _sel stops the loop with Select.
        if (GridPts.SelectedItem is ShapePointRow r && r != _sel) Select(r);
    }

    void GridPts_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred because CellEditEnding fires before the edited value is committed to the row.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_sel != null) TxtZ.Text = _sel.ZText;
        }));
    }

    void ApplyZ()
    {
        if (_sel == null) return;
        // Accepts at most ±100000 mm; the value is then stored in metres, so 1500 becomes 1.5.
        if (!SlopeWIN.TryNum(TxtZ.Text, out double mm) || Math.Abs(mm) > 100000)
        {
            Status("Cao độ phải là số (mm), trong khoảng cộng trừ 100 m.", true);
            return;
        }
        _sel.Z = Math.Round(mm / 1000, 9);
        Redraw();
        Refresh();
    }

    void TxtZ_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyZ();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the box also applies the value, so clicking elsewhere commits it.
    /// </summary>
    void TxtZ_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ApplyZ();

    void MiEdit_Click(object sender, RoutedEventArgs e)
    {
        if (GridPts.SelectedItem == null) return;
        // Starts editing the column at index 4 of the selected row.
        GridPts.CurrentCell = new DataGridCellInfo(GridPts.SelectedItem, GridPts.Columns[4]);
        GridPts.BeginEdit();
    }

    void MiZero_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null) return;
        _sel.Z = 0;
        TxtZ.Text = _sel.ZText;
        Redraw();
        Refresh();
    }

    void BtnDel_Click(object sender, RoutedEventArgs e)
    {
        // A selected line takes priority over a selected point.
        if (_selLine >= 0 && _selLine < _lines.Count)
        {
            _lines.RemoveAt(_selLine);
            _selLine = -1;
            Redraw();
            Refresh();
            return;
        }
        if (_sel == null) return;
        if (_sel.IsVertex)
        {
            Status("Đỉnh của " + _word + " không xoá được: đặt cao độ 0, hoặc xoá đỉnh bằng Sửa biên dạng.", true);
            return;
        }
        var r = _sel;
        // Lines touching the row are removed before the row itself, so _lines never refers to a
        // removed row.
        _lines.RemoveAll(l => l.A == r || l.B == r);
        _rows.Remove(r);
        _sel = null;
        Renumber();
        Redraw();
        Refresh();
    }

    /// <summary>
    /// Drops all lines and extra points and zeroes vertex heights in the dialog only; nothing is
    /// written until OK.
    /// </summary>
    void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        _lines.Clear();
        foreach (var extra in _rows.Where(r => !r.IsVertex).ToList()) _rows.Remove(extra);
        foreach (var r in _rows) r.Z = 0;
        _sel = null;
        _selLine = -1;
        _la = null;
        Renumber();
        Redraw();
        Refresh();
    }

    void CbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Switching mode cancels a half-made fold line.
        _la = null;
        TxtHint.Text = Mode switch
        {
            "add" => "Bấm trong " + _word + " để thêm điểm (cao độ lấy theo điểm đang chọn), rồi gõ cao độ."
                     + (_up ? "" : " Điểm thêm thấp hơn quanh nó là phễu thu nước."),
            "line" => "Bấm 2 điểm (đỉnh hoặc điểm thêm) để nối đường chia: mặt " + _word + " gấp đúng theo đường này"
                      + (_up ? " (nếp gấp của trần)." : " (đỉnh mái, rãnh)."),
            _ => "Bấm 1 điểm để chọn rồi gõ cao độ (mm); bấm đường chia để chọn, Delete để xoá. Sửa ở bảng: F2 hoặc bấm đúp ô Cao độ.",
        };
        Redraw();
    }

    void CnvPlan_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    SlabShape? Build()
    {
        // Keeps every extra point, plus vertices that have a nonzero height or end a line.
        // Example: V1(0), V2(0.2), V3(0) and E1 with line V3–E1 give points V2, V3, E1 and line
        // (1, 2).
        var pts = _rows.Where(r => !r.IsVertex || Math.Abs(r.Z) > 1e-9 || _lines.Any(l => l.A == r || l.B == r)).ToList();
        var ix = pts.Select((r, i) => (r, i)).ToDictionary(t => t.r, t => t.i);
        var shape = new SlabShape
        {
            Points = pts.Select(r => (r.X, r.Y, r.Z)).ToList(),
            Lines = _lines.Where(l => ix.ContainsKey(l.A) && ix.ContainsKey(l.B)).Select(l => (ix[l.A], ix[l.B])).ToList(),
        };
        // A flat result is returned as null, meaning no shape.
        return shape.IsFlat ? null : shape;
    }

    void Refresh()
    {
        // Runs after every change; OK is enabled only when CheckShape reports no error.
        var shape = Build();
        string? err = ElementEdit.CheckShape(shape);
        int added = _rows.Count(r => !r.IsVertex);
        double lo = _rows.Min(r => r.Z), hi = _rows.Max(r => r.Z);
        TxtInfo.Text = N(added) + " điểm thêm, " + N(_lines.Count) + " đường chia; cao độ từ " + F(lo * 1000, 1) + " tới " + F(hi * 1000, 1) + " mm."
                       + (_fromSlope ? "\nĐang dốc theo đường dốc: cao độ đỉnh lấy theo mặt dốc, OK thì bỏ đường dốc." : "");
        BtnOk.IsEnabled = err == null;
        if (err != null)
        {
            Status(err, true);
            return;
        }
        // A null shape here means every height is 0.
        Status(shape == null ? "Mọi cao độ bằng 0: OK là " + _word + " phẳng." : "OK để ghi, Ctrl+Z để hoàn tác.", false);
    }

    void Status(string s, bool bad)
    {
        TxtStatus.Text = s;
        // Red for errors, otherwise the theme gray resource, falling back to DimGray.
        TxtStatus.Foreground = bad
            ? new SolidColorBrush(Color.FromRgb(198, 40, 40))
            : (Brush)(TryFindResource("BeltarixBrushGray") ?? Brushes.DimGray);
    }

    void BtnFlat_Click(object sender, RoutedEventArgs e)
    {
        // Writes a null shape at once and closes; on error the dialog stays open with the result
        // cleared.
        _result = ElementEdit.SetShape(_e.Id, null);
        if (_result.Error != null)
        {
            Status(_result.Error, true);
            _result = null;
            return;
        }
        DialogResult = true;
    }

    void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Ctrl+Enter reaches here while the height box still has focus, so the typed value is
        // applied first.
        if (TxtZ.IsKeyboardFocused) ApplyZ();
        var shape = Build();
        string? err = ElementEdit.CheckShape(shape);
        if (err != null)
        {
            Status(err, true);
            return;
        }
        // Nothing stored and nothing to store, so the dialog closes as a cancel with no write.
        if (shape == null && _e.Shape == null && _e.Slope == null)
        {
            DialogResult = false;
            return;
        }
        _result = ElementEdit.SetShape(_e.Id, shape);
        if (_result.Error != null)
        {
            Status(_result.Error, true);
            _result = null;
            return;
        }
        DialogResult = true;
    }

    void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Preview handling sees keys before the text box and the grid do.
    /// </summary>
    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool inText = Keyboard.FocusedElement is TextBox;
        if (e.Key == Key.Escape)
        {
            // Escape first cancels a pending line start. It then closes the dialog, unless a text
            // box other than TxtZ (such as a grid cell editor) has focus.
            if (_la != null)
            {
                _la = null;
                Redraw();
                e.Handled = true;
                return;
            }
            if (inText && Keyboard.FocusedElement != TxtZ) return;
            DialogResult = false;
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Ctrl+Enter acts like OK, but only while OK is enabled.
            if (BtnOk.IsEnabled) BtnOk_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Delete and F2 are left to text boxes while typing.
        if (e.Key == Key.Delete && !inText)
        {
            BtnDel_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F2 && !inText)
        {
            if (_sel != null)
            {
                TxtZ.Focus();
                TxtZ.SelectAll();
            }
            e.Handled = true;
        }
    }
}
