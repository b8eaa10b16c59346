/*
 * Builds frozen WPF previews of types, either from a family's own Preview delegate or from fixed
 * shapes. Of looks the family up with TypeFamilies.Get, canonicalises the values and runs the
 * delegate inside Image. It falls back to the generic "multi" picture when there is no delegate or
 * when drawing throws. The public Draw* methods draw plain shapes scaled to the given width and
 * height, and only a few of them read a size or text from the values. Brushes, pens and geometries
 * are frozen once built.
 */
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.Types;

/// <summary>
/// Hình xem trước của loại: ảnh nhỏ (Icon) và lớn (Large) vẽ bằng FamilyDef.Preview của họ, ảnh chung theo kiểu
/// (Simple), và hình vẽ của các họ dựng sẵn (Draw*: rào, đường, cổng, biển, chữ, tủ điện, ống, mương, cáp,
/// cừ, tường vây, cọc, thép hình, ke). Hình vẽ lấy kích thước chính trong bộ giá trị khi có.
/// </summary>
public static class TypePreview
{
    /// <summary>
    /// Both sizes are 4:3. Of passes large as w &gt; IconW, so it is true only for the 320×240
    /// Large image.
    /// </summary>
    const double IconW = 64, IconH = 48, LargeW = 320, LargeH = 240;

    /// <summary>
    /// Freezing makes each brush and pen read-only, so the static palette can be shared by every
    /// image built here.
    /// </summary>
    static Brush Frz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    static Pen P(Brush b, double w) { var p = new Pen(b, w); p.Freeze(); return p; }
    static readonly Brush Ink = Frz(Color.FromRgb(0x44, 0x4B, 0x55)), Fill = Frz(Color.FromRgb(0xD9, 0xDE, 0xE4)),
        Steel = Frz(Color.FromRgb(0x8A, 0x96, 0xA3)), Soil = Frz(Color.FromRgb(0xC8, 0xB0, 0x8A)), Water = Frz(Color.FromRgb(0x4A, 0x90, 0xD9)),
        Drain = Frz(Color.FromRgb(0x8B, 0x6B, 0x4A)), Warn = Frz(Color.FromRgb(0xE8, 0xA3, 0x17)), Road = Frz(Color.FromRgb(0x6B, 0x70, 0x78)),
        Concrete = Frz(Color.FromRgb(0xB9, 0xB5, 0xAD)), White = Frz(Colors.White);

    static ImageSource Image(double w, double h, System.Action<DrawingContext> draw)
    {
        var g = new DrawingGroup();
        using (var dc = g.Open())
        {
            // The transparent rectangle pins the drawing bounds to 0,0,w,h. Without it, a
            // DrawingImage would shrink to the extent of whatever was drawn, and small shapes
            // would be stretched.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            draw(dc);
        }
        var img = new DrawingImage(g);
        // The image is frozen so it can be cached and bound without further change notifications.
        img.Freeze();
        return img;
    }

    static ImageSource? Of(string familyId, IReadOnlyDictionary<string, object?>? values, double w, double h)
    {
        var f = TypeFamilies.Get(familyId);
        // A family that is unknown, or that has no Preview delegate, gets the three-card "multi"
        // picture instead of null.
        if (f?.Preview is not { } draw) return Simple("multi");
        var v = (IReadOnlyDictionary<string, object>)f.Canon(values)!;
        // The delegate runs inside Image, so an exception thrown while drawing is caught here and
        // also yields the "multi" picture.
        try { return Image(w, h, dc => draw(dc, v, w, h, w > IconW)); }
        catch (System.Exception) { return Simple("multi"); }
    }

    /// Ảnh nhỏ của loại (danh sách loại, ô chọn loại).
    public static ImageSource? Icon(string familyId, IReadOnlyDictionary<string, object?>? values) => Of(familyId, values, IconW, IconH);

    /// Ảnh lớn của loại (Thuộc tính loại).
    public static ImageSource? Large(string familyId, IReadOnlyDictionary<string, object?>? values) => Of(familyId, values, LargeW, LargeH);

    /// Ảnh chung: site (thiết bị), multi (nhiều loại), pit (hố đào), route (tuyến), road (đường).
    public static ImageSource Simple(string kind) => Image(IconW, IconH, dc =>
    {
        // Any kind not listed, including "multi" itself, falls through to the default of three
        // stacked cards.
        switch (kind)
        {
            case "site": dc.DrawRectangle(Fill, P(Ink, 1.5), new Rect(14, 14, 36, 24)); dc.DrawRectangle(Warn, null, new Rect(20, 8, 24, 6)); break;
            case "pit": dc.DrawRectangle(Soil, null, new Rect(6, 10, 52, 30)); dc.DrawRectangle(White, P(Ink, 1.5), new Rect(16, 10, 32, 20)); break;
            case "route": DrawPoly(dc, P(Ink, 3), (6, 38), (24, 18), (40, 30), (58, 10)); break;
            // DrawRoad never reads its values, so passing null is harmless here.
            case "road": DrawRoad(dc, null!, IconW, IconH, false); break;
            default:
                // For i = 0, 1, 2 the card origins are (10,8), (18,16) and (26,24), giving a
                // diagonal stack inside 64×48.
                for (int i = 0; i < 3; i++) dc.DrawRectangle(Fill, P(Ink, 1), new Rect(10 + i * 8, 8 + i * 8, 30, 22));
                break;
        }
    });

    static void DrawPoly(DrawingContext dc, Pen pen, params (double X, double Y)[] pts)
    {
        // A polyline of n points draws n−1 segments. Fewer than two points draws nothing.
        for (int i = 0; i + 1 < pts.Length; i++) dc.DrawLine(pen, new Point(pts[i].X, pts[i].Y), new Point(pts[i + 1].X, pts[i + 1].Y));
    }

    /// <summary>
    /// Only a boxed double that is finite and above zero is used. An int, a string, zero or NaN all
    /// give the default.
    /// </summary>
    static double Num(IReadOnlyDictionary<string, object>? v, string key, double def) =>
        v != null && v.TryGetValue(key, out var o) && o is double d && double.IsFinite(d) && d > 0 ? d : def;

    /// <summary>
    /// Line width follows the image width with a floor of 1: 64 gives 1.6 and 320 gives 8.
    /// </summary>
    static double Lw(double w) => System.Math.Max(1, w / 40);

    // ---------------------------------------------------------------- công trường

    public static void DrawFence(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        var pen = P(Ink, Lw(w));
        double top = h * 0.25, bot = h * 0.85;
        dc.DrawRectangle(Fill, null, new Rect(w * 0.08, top, w * 0.84, bot - top));
        // Five posts stand at 8%, 29%, 50%, 71% and 92% of the width, each rising 5% of the height
        // above the top rail.
        for (int i = 0; i <= 4; i++) { double x = w * (0.08 + 0.21 * i); dc.DrawLine(pen, new Point(x, top - h * 0.05), new Point(x, bot)); }
        dc.DrawLine(pen, new Point(w * 0.08, top), new Point(w * 0.92, top));
        dc.DrawLine(pen, new Point(w * 0.08, bot), new Point(w * 0.92, bot));
    }

    public static void DrawRoad(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        dc.DrawRectangle(Road, null, new Rect(0, h * 0.2, w, h * 0.6));
        var dash = new Pen(White, Lw(w)) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) }; dash.Freeze();
        dc.DrawLine(dash, new Point(0, h * 0.5), new Point(w, h * 0.5));
    }

    public static void DrawGate(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        var pen = P(Ink, Lw(w));
        dc.DrawRectangle(Steel, pen, new Rect(w * 0.08, h * 0.15, w * 0.08, h * 0.75));
        dc.DrawRectangle(Steel, pen, new Rect(w * 0.84, h * 0.15, w * 0.08, h * 0.75));
        // Five bars sit between the posts at x = w·(0.16 + 0.68·i/6), for i from 1 to 5.
        for (int i = 1; i < 6; i++) { double x = w * (0.16 + 0.68 * i / 6); dc.DrawLine(pen, new Point(x, h * 0.3), new Point(x, h * 0.85)); }
        dc.DrawLine(pen, new Point(w * 0.16, h * 0.3), new Point(w * 0.84, h * 0.3));
    }

    public static void DrawLed(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        dc.DrawRectangle(Ink, null, new Rect(w * 0.1, h * 0.1, w * 0.8, h * 0.55));
        dc.DrawRectangle(Warn, null, new Rect(w * 0.16, h * 0.18, w * 0.68, h * 0.39));
        dc.DrawLine(P(Ink, Lw(w) * 1.5), new Point(w * 0.5, h * 0.65), new Point(w * 0.5, h * 0.92));
    }

    public static void DrawText3d(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        // A missing, non-string or empty "text" value shows the sample "Aa".
        var text = v != null && v.TryGetValue("text", out var t) && t is string s && s.Length > 0 ? s : "Aa";
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), h * 0.45, Ink, 1.0);
        // Text wider than the image is left-aligned at 0 rather than starting off-canvas. The
        // vertical position is not clamped.
        dc.DrawText(ft, new Point(System.Math.Max(0, (w - ft.Width) / 2), (h - ft.Height) / 2));
    }

    public static void DrawElec(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        dc.DrawRectangle(Fill, P(Ink, Lw(w)), new Rect(w * 0.3, h * 0.1, w * 0.4, h * 0.8));
        DrawPoly(dc, P(Warn, Lw(w) * 1.5), (w * 0.53, h * 0.22), (w * 0.44, h * 0.52), (w * 0.56, h * 0.48), (w * 0.47, h * 0.78));
    }

    static void Pipe(DrawingContext dc, Brush b, double w, double h, double d)
    {
        // The radius scales with the diameter d relative to 0.3, clamped to between 0.4 and 1.
        // Water's default d = 0.1 clamps to 0.4, so at h = 48 r = 0.35·48·0.4 = 6.72. Drain's
        // default d = 0.3 gives the full 16.8.
        double r = System.Math.Min(h * 0.35, h * 0.35 * System.Math.Clamp(d / 0.3, 0.4, 1));
        dc.DrawRectangle(b, null, new Rect(w * 0.05, h * 0.5 - r * 0.6, w * 0.6, r * 1.2));
        dc.DrawEllipse(White, P(b, Lw(w) * 1.5), new Point(w * 0.75, h * 0.5), r, r);
    }

    public static void DrawWater(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large) => Pipe(dc, Water, w, h, Num(v, "d", 0.1));
    public static void DrawDrain(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large) => Pipe(dc, Drain, w, h, Num(v, "d", 0.3));

    public static void DrawChannel(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        dc.DrawRectangle(Soil, null, new Rect(0, h * 0.3, w, h * 0.7));
        dc.DrawRectangle(Concrete, P(Ink, Lw(w)), new Rect(w * 0.25, h * 0.3, w * 0.5, h * 0.5));
        dc.DrawRectangle(Water, null, new Rect(w * 0.32, h * 0.5, w * 0.36, h * 0.22));
    }

    public static void DrawCable(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        // Thirteen points run from 5% to 95% of the width, with y following a sine of ±20% of the
        // height around the middle.
        var pts = Enumerable.Range(0, 13).Select(i => (w * (0.05 + 0.075 * i), h * (0.5 + 0.2 * System.Math.Sin(i * 0.9)))).ToArray();
        DrawPoly(dc, P(Ink, Lw(w) * 2), pts);
    }

    // ---------------------------------------------------------------- tường chắn, hệ chống

    public static void DrawSheet(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        var pts = new List<(double, double)>();
        // Five vertices alternate between 35% and 65% of the height to form the zigzag of the
        // sheet piles.
        for (int i = 0; i <= 4; i++) { double x = w * (0.08 + 0.21 * i); pts.Add((x, i % 2 == 0 ? h * 0.35 : h * 0.65)); }
        DrawPoly(dc, P(Steel, Lw(w) * 3), pts.ToArray());
    }

    public static void DrawDw(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        var pen = P(Ink, Lw(w));
        for (int i = 0; i < 3; i++) dc.DrawRectangle(Concrete, pen, new Rect(w * (0.06 + 0.3 * i), h * 0.38, w * 0.28, h * 0.24));
    }

    public static void DrawPw(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        var pen = P(Ink, Lw(w));
        // Five circles of radius 0.08·w are centred from 14% to 86% of the width.
        double r = w * 0.08;
        for (int i = 0; i < 5; i++) dc.DrawEllipse(Concrete, pen, new Point(w * (0.14 + 0.18 * i), h * 0.5), r, r);
    }

    /// Tiết diện thép hình H (cọc chống, dầm văng, thanh chống) theo mã họ.
    public static void DrawH(DrawingContext dc, string id, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        // The section is a centred square whose side is 80% of the smaller dimension, with flanges
        // 12% of that side. For the icon, s = 38.4 and t ≈ 4.6.
        double s = System.Math.Min(w, h) * 0.8, x0 = (w - s) / 2, y0 = (h - s) / 2, t = s * 0.12;
        // The Waler family gets the same H turned 90°, with flanges vertical and the web
        // horizontal.
        bool side = id == ShoringFamilies.Waler;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // Cánh trên, bụng, cánh dưới (dầm văng nằm ngang: xoay 90°).
            Rect[] parts = side
                ? new[] { new Rect(x0, y0, t, s), new Rect(x0, y0 + (s - t) / 2, s, t), new Rect(x0 + s - t, y0, t, s) }
                : new[] { new Rect(x0, y0, s, t), new Rect(x0 + (s - t) / 2, y0, t, s), new Rect(x0, y0 + s - t, s, t) };
            // Each part becomes its own filled, closed figure through the three remaining corners,
            // so the pen outlines every rectangle separately.
            foreach (var r in parts) { c.BeginFigure(r.TopLeft, true, true); c.PolyLineTo(new[] { r.TopRight, r.BottomRight, r.BottomLeft }, true, false); }
        }
        g.Freeze();
        // The outline is thinner than the other shapes, at 0.6 of the usual line width.
        dc.DrawGeometry(Steel, P(Ink, Lw(w) * 0.6), g);
    }

    /// Ke đỡ dầm văng (tấm hoặc chữ V).
    public static void DrawBrk(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        var pen = P(Ink, Lw(w));
        dc.DrawRectangle(Steel, pen, new Rect(w * 0.2, h * 0.15, w * 0.12, h * 0.7));
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // The triangular gusset hangs off the right edge of the plate, with the right angle at
            // the top against it.
            c.BeginFigure(new Point(w * 0.32, h * 0.25), true, true);
            c.PolyLineTo(new[] { new Point(w * 0.75, h * 0.25), new Point(w * 0.32, h * 0.7) }, true, false);
        }
        g.Freeze();
        dc.DrawGeometry(Fill, pen, g);
    }
}
