/*
 * Draws a JSON drawing model onto a WPF element in a single OnRender pass. Model coordinates go
 * through one uniform scale and a centering offset, then the layers are painted in a fixed order:
 * rects, images, lines, syms, texts, circles, so later layers cover earlier ones. Brushes and
 * decoded images sit in static caches shared by every instance. SetModel stores a copy of the
 * model and requests a repaint, and Card mode adds fixed padding, a scale cap and a shadowed white
 * sheet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoFen.Plan;

/// <summary>Vẽ native bản vẽ bằng DrawingContext WPF trên plan-model.json; ảnh giải mã 1 lần (cache).
/// Card=true → nền giấy trắng + đổ bóng.</summary>
public sealed class SchedDrawing : FrameworkElement
{
    public bool Card { get; set; }
    /// <summary>
    /// Pad is used only when Card is false; MaxScale caps the scale only when Card is true.
    /// </summary>
    public double Pad { get; set; } = 1;
    public double MaxScale { get; set; } = 9;
    /// <summary>Nền của vùng vẽ (mặc định trong suốt, vẫn bắt chuột trên cả vùng).</summary>
    public Brush Background { get; set; } = Brushes.Transparent;

    /// <summary>
    /// Keyed by the trimmed colour string, case-insensitively. Entries are frozen and never
    /// evicted.
    /// </summary>
    static readonly Dictionary<string, Brush> Brushes0 = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the full source string. Sources that fail to decode are stored as null, so they are
    /// not decoded again.
    /// </summary>
    static readonly Dictionary<string, ImageSource?> Images = new(StringComparer.Ordinal);
    static readonly FontFamily Arial = new("Arial");

    /// <summary>
    /// Cloned so the element outlives the JsonDocument it came from; _has alone decides whether
    /// anything is drawn.
    /// </summary>
    private JsonElement _m;
    private bool _has;

    public void SetModel(JsonElement? m)
    {
        // A null or non-object model only clears _has; the previous _m is kept but ignored.
        if (m is { ValueKind: JsonValueKind.Object } e) { _m = e.Clone(); _has = true; } else _has = false;
        InvalidateVisual();
    }

    /// <summary>
    /// Each helper returns its default when the key is missing or has the wrong kind: D returns d,
    /// S returns "", A returns an empty sequence and N returns 0. For example, "w":"5" reads as 0.
    /// </summary>
    static double D(JsonElement e, string k, double d = 0) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
    static string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static IEnumerable<JsonElement> A(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? (IEnumerable<JsonElement>)v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    static double N(JsonElement e) => e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;

    /// <summary>Hex #RRGGBB (hoặc tên WPF) → Brush đóng băng (cache).</summary>
    internal static Brush BrushOf(string? c, string fallback = "#111111")
    {
        // Blank input uses the fallback colour. An unparsable colour is cached under its own key
        // with the fallback colour, so "bogus" resolves once and then hits the cache.
        var key = string.IsNullOrWhiteSpace(c) ? fallback : c.Trim();
        if (Brushes0.TryGetValue(key, out var b)) return b;
        try { b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(key)!); }
        catch { b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback)!); }
        b.Freeze();
        Brushes0[key] = b;
        return b;
    }

    static ImageSource? ImageOf(string? src)
    {
        if (string.IsNullOrEmpty(src)) return null;
        if (Images.TryGetValue(src!, out var img)) return img;
        img = null;
        try
        {
            // Only data URIs containing "base64," are decoded; i + 7 skips that marker. Any other
            // string is cached as null.
            var i = src.IndexOf("base64,", StringComparison.Ordinal);
            if (src.StartsWith("data:", StringComparison.Ordinal) && i > 0)
            {
                var bytes = Convert.FromBase64String(src.Substring(i + 7));
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze lets the cached bitmap
                // be shared by every render.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.EndInit();
                bmp.Freeze();
                img = bmp;
            }
        }
        catch { img = null; }
        // The whole cache is dropped once it exceeds 200 entries, before the insert, so the new
        // entry survives.
        if (Images.Count > 200) Images.Clear();
        Images[src] = img;
        return img;
    }

    /// <summary>Nét: dash ở mảng × scale / width cho đúng cadence gốc.</summary>
    static Pen PenOf(Brush b, double w, double k, JsonElement d)
    {
        var p = new Pen(b, w) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat, LineJoin = PenLineJoin.Miter };
        if (d.ValueKind == JsonValueKind.Array)
        {
            // WPF dash lengths are multiples of pen thickness, so model dash lengths are scaled by
            // k and divided by the width. For [4,2] with k=2 and w=2 this gives [4,2] units of
            // 2px, which is 8px on and 4px off. A single entry leaves the line solid.
            var a = d.EnumerateArray().Select(x => Math.Max(0.05, N(x)) * k / Math.Max(0.1, w)).ToList();
            if (a.Count >= 2) p.DashStyle = new DashStyle(a, 0);
        }
        return p;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var W = ActualWidth; var H = ActualHeight;
        // A fill over the full area (transparent by default) makes the whole element hit-testable
        // even where nothing else is drawn.
        dc.DrawRectangle(Background, null, new Rect(0, 0, Math.Max(0, W), Math.Max(0, H)));
        if (!_has || W < 4 || H < 4) return;
        var mw = D(_m, "w"); var mh = D(_m, "h");
        // A model without a positive width and height draws only the background.
        if (!(mw > 0) || !(mh > 0)) return;
        var pad = Card ? 24.0 : Pad;
        // The fit scale is the smaller of the horizontal and vertical ratios. For W=400, H=300,
        // pad 1 and a 200×100 model, k = min(398/200, 298/100) = 1.99, ox = 1 and oy = 50.5.
        var k = Math.Min((W - 2 * pad) / mw, (H - 2 * pad) / mh);
        if (Card) k = Math.Min(k, MaxScale);
        // k is not positive when the element is no larger than twice the padding.
        if (!(k > 0)) return;
        var ox = (W - mw * k) / 2;
        var oy = Card ? Math.Max(pad, (H - mh * k) / 2) : (H - mh * k) / 2;
        var bx = D(_m, "x"); var by = D(_m, "y");
        // P subtracts the model origin (x, y), scales by k and adds the centering offset; every
        // layer and DrawSym position through it.
        Point P(double x, double y) => new(ox + (x - bx) * k, oy + (y - by) * k);

        // thẻ trang đổ bóng nhẹ
        if (Card)
        {
            // The sheet extends 10px beyond the drawing. Four rounded rectangles go from widest
            // (alpha 10) to narrowest (alpha 22), shifted 1.2px down, which darkens the shadow
            // toward the sheet edge.
            var sheet = new Rect(ox - 10, oy - 10, mw * k + 20, mh * k + 20);
            for (var bi = 4; bi >= 1; bi--)
            {
                var r = sheet; r.Inflate(bi * 1.6, bi * 1.6); r.Offset(0, 1.2);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb((byte)(10 + 4 * (4 - bi)), 0, 0, 0)), null, r, 3 + bi, 3 + bi);
            }
            dc.DrawRectangle(Brushes.White, null, sheet);
        }
        double dpi = 1;
        // The value is passed as pixelsPerDip to FormattedText; 1 is used when the DPI lookup
        // fails.
        try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { dpi = 1; }

        // ô tô / ô dữ liệu
        foreach (var r in A(_m, "rects"))
        {
            // Opacity defaults to 1. Push and Pop are guarded by the same test so the stack stays
            // balanced.
            var op = D(r, "op", 1);
            var x0 = D(r, "x"); var y0 = D(r, "y"); var w = D(r, "w"); var h = D(r, "h");
            var bq = new Rect(P(x0, y0), new Size(Math.Max(0, w * k), Math.Max(0, h * k)));
            if (op < 0.999) dc.PushOpacity(op);
            dc.DrawRectangle(BrushOf(S(r, "fill"), "#eeeeee"), null, bq);
            if (op < 0.999) dc.Pop();
        }
        // logo/ảnh
        foreach (var im in A(_m, "images"))
        {
            var img = ImageOf(S(im, "src"));
            // Images without a decodable source are skipped.
            if (img == null) continue;
            var x0 = D(im, "x"); var y0 = D(im, "y"); var w = D(im, "w"); var h = D(im, "h");
            dc.DrawImage(img, new Rect(P(x0, y0), new Size(Math.Max(0, w * k), Math.Max(0, h * k))));
        }
        var line = BrushOf("#111111", "#111111");
        // đường nét
        foreach (var ln in A(_m, "lines"))
        {
            // Each line is an array [x0, y0, x1, y1, width]; shorter or non-array entries are
            // skipped and extra values are ignored.
            var v = ln.ValueKind == JsonValueKind.Array ? ln.EnumerateArray().Select(N).ToArray() : Array.Empty<double>();
            if (v.Length < 5) continue;
            // Đường mỏng thu k quá nhỏ sẽ mất → giữ tối thiểu nét 1px và lệch nửa nét để snap xuống pixel vật lý.
            var pen = Math.Max(1, v[4] * k);
            var off = pen / 2;
            var p0 = P(v[0], v[1]); var p1 = P(v[2], v[3]);
            var guidelines = new GuidelineSet();
            guidelines.GuidelinesX.Add(p0.X + off); guidelines.GuidelinesX.Add(p1.X + off);
            guidelines.GuidelinesY.Add(p0.Y + off); guidelines.GuidelinesY.Add(p1.Y + off);
            dc.PushGuidelineSet(guidelines);
            dc.DrawLine(new Pen(line, pen), p0, p1);
            dc.Pop();
        }
        // ký hiệu
        foreach (var q in A(_m, "syms"))
            DrawSym(dc, q, P, k);
        // ghi chú (text): pt × k cao chữ; căn theo a; bỏ qua chữ rất nhỏ
        foreach (var tx in A(_m, "texts"))
        {
            // The font size is s × k, so text that scales below 1px, or empty text, is dropped.
            var s = D(tx, "s") * k;
            var t = S(tx, "t");
            if (s < 1 || t.Length == 0) continue;
            var bold = tx.TryGetProperty("b", out var bo) && bo.ValueKind == JsonValueKind.True;
            var ft = new FormattedText(t, CultureInfo.GetCultureInfo("vi-VN"), FlowDirection.LeftToRight,
                new Typeface(Arial, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), s, BrushOf(S(tx, "c")), dpi);
            var p = P(D(tx, "x"), D(tx, "y"));
            var aln = S(tx, "a");
            var wid = ft.WidthIncludingTrailingWhitespace;
            // "middle" centers the text on x, "end" right-aligns it, and any other value
            // left-aligns it.
            var x = aln == "middle" ? p.X - wid / 2 : aln == "end" ? p.X - wid : p.X;
            // The model y is the baseline, while DrawText takes the top-left corner, hence the
            // Baseline subtraction.
            dc.DrawText(ft, new Point(x, p.Y - ft.Baseline));
        }
        // tròn trục (stroke)
        foreach (var c in A(_m, "circles"))
        {
            // Circles are stroked only, with a width of at least 0.5px.
            var pen = new Pen(BrushOf(S(c, "c")), Math.Max(0.5, D(c, "w") * k));
            var rr = D(c, "r") * k;
            dc.DrawEllipse(null, pen, P(D(c, "x"), D(c, "y")), rr, rr);
        }
    }

    /// <summary>
    /// Dispatches on "t": "l" is a line, "c" a circle, "r" a rect and "p" a polyline or polygon;
    /// any other type draws nothing. Fill comes from "f" and fill opacity from "fo".
    /// </summary>
    static void DrawSym(DrawingContext dc, JsonElement q, Func<double, double, Point> P, double k)
    {
        var t = S(q, "t");
        // When "d" is absent the default element is not an array, so PenOf gives a solid pen.
        var dash = q.TryGetProperty("d", out var dd) ? dd : default;
        var c = S(q, "c");
        if (t == "l")
        {
            if (!q.TryGetProperty("a", out var a0) || !q.TryGetProperty("b", out var b0) || a0.ValueKind != JsonValueKind.Array || b0.ValueKind != JsonValueKind.Array || a0.GetArrayLength() < 2 || b0.GetArrayLength() < 2) return;
            var w = Math.Max(1, D(q, "w") * k);
            dc.DrawLine(PenOf(BrushOf(c), w, k, dash), P(N(a0[0]), N(a0[1])), P(N(b0[0]), N(b0[1])));
            return;
        }
        if (t == "c")
        {
            var ctr = P(D(q, "x"), D(q, "y")); var rr = D(q, "r") * k;
            // For circles, an "fo" of zero or below is treated as fully opaque. Rects and
            // polylines instead skip the fill in that case.
            if (Hcf(out var f)) { var fo = D(q, "fo", 1); if (fo <= 0) fo = 1; if (fo < 0.999) dc.PushOpacity(fo); dc.DrawEllipse(f!, null, ctr, rr, rr); if (fo < 0.999) dc.Pop(); }
            var w = D(q, "w");
            if (w > 0) dc.DrawEllipse(null, PenOf(BrushOf(c), Math.Max(0.5, w * k), k, dash), ctr, rr, rr);
            return;
        }
        if (t == "r")
        {
            var x = D(q, "x"); var y = D(q, "y"); var w = D(q, "w"); var h = D(q, "h");
            var rect = new Rect(P(x, y), new Size(Math.Max(0, w * k), Math.Max(0, h * k)));
            if (Hcf(out var f))
            {
                var fo = q.TryGetProperty("fo", out var fv) && fv.ValueKind == JsonValueKind.Number ? fv.GetDouble() : 1;
                if (fo > 0) { if (fo < 0.999) dc.PushOpacity(fo); dc.DrawRectangle(f, null, rect); if (fo < 0.999) dc.Pop(); }
            }
            // Rect outlines read their width from "lw", not "w".
            if (D(q, "lw") is var lw && lw > 0) dc.DrawRectangle(null, PenOf(BrushOf(c), Math.Max(0.5, lw * k), k, dash), rect);
            return;
        }
        if (t == "p")
        {
            // At least two entries are required; malformed points are skipped inside the loop.
            if (!q.TryGetProperty("pts", out var ptsEl) || ptsEl.ValueKind != JsonValueKind.Array || ptsEl.GetArrayLength() < 2) return;
            var closed = q.TryGetProperty("close", out var cl) && cl.ValueKind == JsonValueKind.True;
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                var first = true;
                foreach (var p in ptsEl.EnumerateArray())
                {
                    if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 2) continue;
                    var pt = P(N(p[0]), N(p[1]));
                    // Filled and closed both follow "close", so an open polyline gets no fill even
                    // when "f" is set.
                    if (first) { gc.BeginFigure(pt, closed, closed); first = false; }
                    else gc.LineTo(pt, true, false);
                }
            }
            geo.Freeze();
            if (Hcf(out var f))
            {
                var fo = q.TryGetProperty("fo", out var fv) && fv.ValueKind == JsonValueKind.Number ? fv.GetDouble() : 1;
                if (fo > 0) { if (fo < 0.999) dc.PushOpacity(fo); dc.DrawGeometry(f, null, geo); if (fo < 0.999) dc.Pop(); }
            }
            var w = D(q, "w");
            // Polyline strokes ignore "d" and are always solid.
            if (w > 0) dc.DrawGeometry(null, new Pen(BrushOf(c), Math.Max(0.5, w * k)) { LineJoin = PenLineJoin.Miter }, geo);
        }

        // Captures q. An empty "f" means no fill, and an unparsable "f" falls back to BrushOf's
        // default #111111.
        bool Hcf(out Brush? f)
        {
            var h = S(q, "f");
            f = h.Length > 0 ? BrushOf(h) : null;
            return f != null;
        }
    }
}
