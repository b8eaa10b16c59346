using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoFen.Evnovik;

/// <summary>
/// Vẽ hình chiếu của family (khối, đường 2D, mặt phẳng tham chiếu) theo hướng nhìn đã chọn ra ảnh bitmap (RenderTargetBitmap).
/// </summary>
public static class FamilyEditView
{
    public static readonly (string Id, string Name)[] Views =
    {
        ("plan",  "Mặt bằng (nhìn từ trên)"),
        ("front", "Mặt đứng (nhìn từ trước)"),
        ("side",  "Mặt bên (nhìn từ phải)"),
        ("type",  "Hình loại (như Thuộc tính loại)"),
    };

    private static readonly Brush Fill = Frz(Color.FromRgb(0xB0, 0xBE, 0xC5));
    private static readonly Brush VoidFill = Frz(Color.FromArgb(0x30, 0x8D, 0x6E, 0x63));
    private static readonly Pen Edge = FrzPen(Color.FromRgb(0x37, 0x47, 0x4F), 1);
    private static readonly Pen EdgeThin = FrzPen(Color.FromRgb(0x60, 0x7D, 0x8B), 0.6);
    private static readonly Pen VoidEdge = FrzPen(Color.FromRgb(0x8D, 0x6E, 0x63), 1, new DoubleCollection { 4, 2 });
    private static readonly Pen Hi = FrzPen(Color.FromRgb(0xE5, 0x39, 0x35), 2);
    private static readonly Pen PlaneTpl = FrzPen(Color.FromRgb(0x90, 0xA4, 0xAE), 0.8, new DoubleCollection { 6, 3 });
    private static readonly Pen PlaneFam = FrzPen(Color.FromRgb(0x42, 0xA5, 0xF5), 0.8, new DoubleCollection { 6, 3 });
    private static readonly Pen PlaneHi = FrzPen(Color.FromRgb(0xE5, 0x39, 0x35), 1.6);
    private static readonly Brush LabelTpl = Frz(Color.FromRgb(0x78, 0x90, 0x9C));
    private static readonly Brush LabelFam = Frz(Color.FromRgb(0x1E, 0x88, 0xE5));
    private static readonly Brush LabelHi = Frz(Color.FromRgb(0xE5, 0x39, 0x35));
    private static readonly Brush NoteBrush = Frz(Color.FromRgb(0xC6, 0x28, 0x28));
    private static readonly Brush Gray = Frz(Color.FromRgb(0x75, 0x75, 0x75));
    private static readonly Pen SymPen = FrzPen(Color.FromRgb(0x6D, 0x4C, 0x41), 1.3);
    private static readonly Pen OffEdge = FrzPen(Color.FromRgb(0xB0, 0xBE, 0xC5), 0.8, new DoubleCollection { 3, 2 });
    private static readonly Typeface Face = new Typeface("Segoe UI");

    /// <summary>(trục ngang, trục đứng, trục sâu) khi nhìn theo hướng đã chọn.</summary>
    /// <summary>Số thứ tự của trục: x 0, y 1, z 2 (khác: -1).</summary>
    public static int AxisIndex(string axis) => axis switch { "x" => 0, "y" => 1, "z" => 2, _ => -1 };

    public static (string H, string V, string Depth) Axes(string view) => view switch
    {
        "front" => ("x", "z", "y"),
        "side" => ("y", "z", "x"),
        _ => ("x", "y", "z"),
    };

    private static Brush Frz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen FrzPen(Color c, double w, DoubleCollection? dash = null)
    { var p = new Pen(Frz(c), w); if (dash != null) p.DashStyle = new DashStyle(dash, 0); p.Freeze(); return p; }

    public static BitmapSource Render(EvnovikShape? shape, IReadOnlyList<FamilyEditPlane> planes, string view,
        ICollection<string> hiPlanes, string? hiSolid, int W, int H, string note, bool clean = false, string? hiLine = null)
    {
        var (hor, ver, dep) = Axes(view);

        // khối chiếu lên mặt; ở mặt bằng/hình loại, khối không hiện trên mặt bằng vẫn vẽ mờ để chọn
        var items = new List<Item>();
        var inPlanView = view is "plan" or "type";
        if (shape != null)
            foreach (var s in shape.Solids)
            {
                var it = Project(s, hor, ver, dep);
                it.Off = inPlanView && !s.InPlan;
                items.Add(it);
            }

        // đường vẽ 2D: mặt bằng/hình loại vẽ đường của mặt plan, mặt đứng vẽ đường của mặt front (bản sạch bỏ)
        string? lv = inPlanView ? "plan" : view == "front" ? "front" : null;
        var lines = new List<(string Id, List<Point> Pts)>();
        if (shape != null && lv != null && !clean)
            foreach (var l in shape.Lines.Where(l => l.View == lv))
            {
                // Plan lines use (x, y) and front lines use (x, z), which matches Axes for those
                // views.
                var pts = l.Pts.Select(q => lv == "plan" ? new Point(q.Item1, q.Item2) : new Point(q.Item1, q.Item3)).ToList();
                // The first point is repeated so a closed outline draws its last segment back to
                // the start.
                if (l.Closed && pts.Count > 2) pts.Add(pts[0]);
                lines.Add((l.Id, pts));
            }

        // mặt phẳng chiếu vào: trục của hướng đang nhìn thì kẻ đường
        var planLines = new List<(string Id, bool H, double V, bool Tpl)>();
        if (shape != null && !clean)
            foreach (var p in planes)
                if (shape.Pos.TryGetValue(p.Id, out var v))
                    if (p.Axis == hor || p.Axis == ver) planLines.Add((p.Id, p.Axis == hor, v, p.Template));

        // bounds gồm cả vị trí mặt phẳng; chiều quá mỏng thì nới ra
        double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
        foreach (var it in items) foreach (var pl in it.Polys) foreach (var q in pl)
            { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
        foreach (var (_, pts) in lines) foreach (var q in pts) { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
        foreach (var p in planLines) if (p.H) { x0 = Math.Min(x0, p.V); x1 = Math.Max(x1, p.V); } else { y0 = Math.Min(y0, p.V); y1 = Math.Max(y1, p.V); }
        // An empty scene leaves the min above the max, so it falls back to a unit box centred on
        // the origin.
        if (x0 > x1) { x0 = -0.5; x1 = 0.5; }
        if (y0 > y1) { y0 = -0.5; y1 = 0.5; }
        // Without this guard a single point or an all-collinear input gives bw and bh of zero, and
        // the scale k below would divide by zero. Padding with the larger extent keeps a flat
        // shape visible; for a 2 by 0 bounds, pad is 2 and y grows by 0.1 on each side.
        var bw = x1 - x0; var bh = y1 - y0; var pad = Math.Max(bw, bh); if (pad < 1e-6) pad = 1;
        if (bw < pad * 0.05) { x0 -= pad * 0.05; x1 += pad * 0.05; bw = x1 - x0; }
        if (bh < pad * 0.05) { y0 -= pad * 0.05; y1 += pad * 0.05; bh = y1 - y0; }
        // lề trái theo tên mặt phẳng của các đường ngang
        var leftW = 14 + planLines.Where(p => !p.H).Select(p => Text(p.Id, 9.5, Gray).Width).DefaultIfEmpty(0).Max();
        // The left margin follows the longest horizontal-plane name, kept between 24 and 96 px.
        leftW = Math.Min(Math.Max(leftW, 24), 96);
        double rightW = 14;
        double topPad = 34, bottomPad = 34;                     // đệm chữ-canvas trên (góc nhìn)/dưới
        // Clean mode drops every label, so it replaces the margins with an even 8% of the smaller
        // side.
        if (clean) { var m = Math.Round(Math.Min(W, H) * 0.08); bottomPad = m; topPad = m; rightW = m; leftW = m; }
        // One scale serves both axes so shapes keep their proportions; the tighter of the width
        // and height ratios decides it.
        var k = Math.Min((W - leftW - rightW) / bw, (H - topPad - bottomPad) / bh);
        var ox = leftW + (W - leftW - rightW - bw * k) / 2 - x0 * k;
        // The screen y axis points down, so the model y is flipped here and in Sc; oy is the
        // screen row for model y = 0. The content is centred in whatever space is left after the
        // uniform scale k.
        var oy = topPad + (H - topPad - bottomPad + bh * k) / 2 + y0 * k;

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, W, H));
            // khối: khối rỗng vẽ sau khối đặc, khối đang chọn vẽ sau cùng
            foreach (var it in items.OrderBy(i => i.Void ? 1 : 0).ThenBy(i => i.Id == hiSolid ? 1 : 0))
            {
                var sel = hiSolid != null && it.Id == hiSolid;
                foreach (var pl in it.Polys)
                    if (pl.Count >= 2)
                    {
                        var g = new StreamGeometry();
                        using (var sc = g.Open())
                        {
                            sc.BeginFigure(Sc(pl[0]), true, true);
                            sc.PolyLineTo(pl.Skip(1).Select(Sc).ToList(), true, false);
                        }
                        g.Freeze();
                        // A solid that is off in plan view has no fill unless it is selected, so
                        // it shows only as a faint dashed outline that can still be picked.
                        dc.DrawGeometry(it.Off && !sel ? null : it.Void ? VoidFill : Fill,
                            sel ? Hi : it.Off ? OffEdge : it.Void ? VoidEdge : Edge, g);
                    }
                foreach (var (a, b) in it.Lines) dc.DrawLine(sel ? Hi : it.Off ? OffEdge : it.Void ? VoidEdge : EdgeThin, Sc(a), Sc(b));
            }
            // đường vẽ 2D của family: đường đang chọn vẽ sau cùng
            foreach (var ln in lines.OrderBy(x => x.Id == hiLine ? 1 : 0))
                for (int i = 0; i + 1 < ln.Pts.Count; i++)
                    dc.DrawLine(ln.Id == hiLine ? Hi : SymPen, Sc(ln.Pts[i]), Sc(ln.Pts[i + 1]));
            // mặt phẳng chiếu vào: nét đứt; tên bên trái/dưới, tên ở dưới so le hai hàng
            if (!clean)
            {
                // Only the vertical lines are sorted by position, so the two-row label stagger
                // alternates from left to right. Horizontal lines all sort as 0 and keep their
                // input order.
                var byPos = planLines.OrderBy(q => q.H ? q.V : 0).ToList();     // đường đứng: trái→phải
                int band = 0;
                foreach (var p in byPos)
                {
                    var hi = hiPlanes != null && hiPlanes.Contains(p.Id);
                    var pen = hi ? PlaneHi : p.Tpl ? PlaneTpl : PlaneFam;
                    var lab = hi ? LabelHi : p.Tpl ? LabelTpl : LabelFam;
                    if (p.H)  // mặt phẳng theo trục ngang ⇒ đường đứng, tên ở dưới
                    {
                        var sx = ox + p.V * k;
                        dc.DrawLine(pen, new Point(sx, topPad - 6), new Point(sx, H - bottomPad + 4));
                        var ft = Text(p.Id, 9.5, lab);
                        // Adjacent vertical-plane labels go on alternate rows 13 px apart, so
                        // names close together overlap less.
                        var off = (band++ % 2) * 13;                 // so le giữa hai hàng chú thích
                        // The label is centred on the line but clamped to stay inside the bitmap.
                        dc.DrawText(ft, new Point(Math.Min(Math.Max(1, sx - ft.Width / 2), W - ft.Width - 1), H - bottomPad + 5 + off));
                    }
                    else      // ⇒ đường ngang, tên bên trái
                    {
                        var sy = oy - p.V * k;
                        dc.DrawLine(pen, new Point(leftW - 6, sy), new Point(W - rightW + 4, sy));
                        var ft = Text(p.Id, 9.5, lab);
                        dc.DrawText(ft, new Point(Math.Max(1, leftW - 8 - ft.Width), sy - ft.Height / 2));
                    }
                }

                // tên góc nhìn + hướng trục
                var vl = Text(Views.First(v => v.Id == view || (view == "type" && v.Id == "plan")).Name, 10, Gray);
                dc.DrawText(vl, new Point(4, 2));
                var head = Text($"{FamilyEditDoc.AxisName(hor)} sang phải, {FamilyEditDoc.AxisName(ver)} lên trên", 9, Gray);
                dc.DrawText(head, new Point(W - head.Width - 4, 2));
                // ghi chú một dòng, cắt bằng dấu ba chấm
                if (!string.IsNullOrEmpty(note))
                {
                    var nt = Text(note, 9.5, NoteBrush);
                    nt.MaxTextWidth = W - 8; nt.MaxLineCount = 1; nt.Trimming = TextTrimming.CharacterEllipsis;
                    dc.DrawText(nt, new Point(4, 16));
                }
            }
        }
        // The output is at 96 DPI, so W and H are both device-independent units and pixels.
        var bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;

        Point Sc(Point q) => new(ox + q.X * k, oy - q.Y * k);
    }

    private static FormattedText Text(string s, double size, Brush b) =>
        new(s, CultureInfo.GetCultureInfo("vi-VN"), FlowDirection.LeftToRight, Face, size, b, 1);

    private sealed class Item
    {
        public bool Void, Off;
        public List<List<Point>> Polys = new();
        public List<(Point, Point)> Lines = new();
        public string Id = "";
    }

    private static Item Project(EvnovikShapeSolid s, string ah, string av, string an)
    {
        var it = new Item { Void = s.Kind == "void", Id = s.Id };
        if (s.Axis == an)            // trục khối trùng hướng nhìn: vẽ thẳng tiết diện
        {
            // Loop points are stored as (U, other); when U is not the horizontal screen axis, the
            // pair is swapped so the section is not mirrored across the diagonal.
            var swap = s.U != ah;
            foreach (var l in s.Loops) it.Polys.Add(l.Pts.Select(q => swap ? new Point(q.Item2, q.Item1) : new Point(q.Item1, q.Item2)).ToList());
            return it;
        }

        // khối dọc theo một trục trên màn ⇒ chiếu thành dải From→To, bề rộng theo các vòng ngoài (bỏ lỗ)
        var depth = s.Axis == ah ? av : ah;                  // trục màn hình vuông góc với trục khối
        // The screen axis across the strip is the one that is neither the view depth nor the
        // solid's axis; ci picks which loop coordinate, U or the other, lies along it.
        var ci = s.U == depth ? 0 : 1;
        var along = s.Loops.Where(l => l.Kind != "hole").SelectMany(l => l.Pts).Select(q => ci == 0 ? q.Item1 : q.Item2).ToList();
        if (along.Count == 0) return it;
        var aMin = along.Min(); var aMax = along.Max();
        // The strip runs from From to To along the solid's axis and covers the full span of the
        // outer loops, so holes never widen or narrow it.
        it.Polys.Add(new List<Point> { P(s.From, aMin), P(s.To, aMin), P(s.To, aMax), P(s.From, aMax) });
        // cạnh trong dải: toạ độ đỉnh của các vòng ≤ 24 đỉnh (vòng nhiều đỉnh bỏ qua)
        var at = new SortedSet<double>();
        // Coordinates are rounded to 6 places so near-equal vertices merge into one internal edge.
        // Loops with more than 24 points, such as curved outlines, add no edges, which stops them
        // from hatching the strip.
        foreach (var l in s.Loops) if (l.Pts.Count <= 24) foreach (var q in l.Pts) at.Add(Math.Round(ci == 0 ? q.Item1 : q.Item2, 6));
        foreach (var x in at)
            if (x > aMin + 1e-6 && x < aMax - 1e-6)
                it.Lines.Add((P(s.From, x), P(s.To, x)));
        return it;

        // Along the solid's axis lies horizontal on screen only when that axis is the horizontal
        // one; otherwise the pair is turned to vertical.
        Point P(double along, double across) => s.Axis == ah ? new Point(along, across) : new Point(across, along);
    }
}
