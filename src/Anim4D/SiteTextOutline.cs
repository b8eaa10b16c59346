/*
 * Turns a text string into closed outline polygons in world metres for a 3D viewer, and caches
 * each result under all of its inputs. Get normalises the text, looks up the cache, and otherwise
 * calls Build. Build lays out the glyphs with WPF, flattens them into polygons, scales them so the
 * capital height equals capH, flips screen Y into an upward Z, and centres X. The file also holds
 * two WPF binding converters between hex strings and colours or brushes, and a plant-group record
 * that is cleaned up and then written out as viewer JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoFen.Anim4D;

/// <summary>
/// Biên dạng chữ thành đường bao khép kín, đơn vị thế giới (mét), để viewer dựng làm mesh.
/// </summary>
public static class SiteTextOutline
{
    public sealed class Result
    {
        /// <summary>
        /// Each array is a flat x0,z0,x1,z1… list. X is centred on the text's horizontal middle and
        /// z is measured up from the baseline, both rounded to 4 decimals.
        /// </summary>
        public List<double[]> Contours { get; init; } = new();
        public double Width { get; init; }
        public double Height { get; init; }
        /// <summary>Tổng diện tích các vòng (lỗ trừ đi), không âm.</summary>
        public double Area { get; init; }
        /// <summary>Tổng CHU VI các vòng (m).</summary>
        public double Perimeter { get; init; }
        public string FontUsed { get; init; } = "";
    }

    /// <summary>
    /// Glyphs are laid out at this em size in layout units, and Build's factor k converts those
    /// units to metres.
    /// </summary>
    const double Em = 100.0;
    /// <summary>
    /// Shared by all callers under lock(_cache). Failed builds are stored too, as empty Results.
    /// </summary>
    static readonly Dictionary<string, Result> _cache = new();

    public static Result Get(string text, string font, bool bold, bool italic, double capH)
    {
        // Form C makes precomposed and decomposed Vietnamese diacritics give the same key and the
        // same shaping.
        text = (text ?? "").Normalize(NormalizationForm.FormC);
        // capH uses round-trip "R" formatting with the invariant culture, so equal doubles give
        // the same key under any UI culture.
        string key = string.Join("\u0001", new[] { text, font, bold ? "1" : "0",
                                                    italic ? "1" : "0",
                                                    capH.ToString("R", CultureInfo.InvariantCulture) });
        // Build runs outside the lock, so two threads missing the same key may both build it, and
        // the later store replaces the earlier one.
        lock (_cache) { if (_cache.TryGetValue(key, out var r)) return r; }
        Result res;
        // Any exception becomes an empty Result that still reports the requested font name.
        try { res = Build(text, font, bold, italic, capH); }
        catch (Exception) { res = new Result { FontUsed = font }; }
        // Once there are more than 300 entries, the whole cache is dropped before storing, which
        // bounds memory at the cost of rebuilding later.
        lock (_cache) { if (_cache.Count > 300) _cache.Clear(); _cache[key] = res; }
        return res;
    }

    static Result Build(string text, string font, bool bold, bool italic, double capH)
    {
        // A blank font name falls back to Arial.
        var family = new FontFamily(string.IsNullOrWhiteSpace(font) ? "Arial" : font);
        var typeface = new Typeface(family,
            italic ? FontStyles.Italic : FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);

        var ft = new FormattedText(text,
            CultureInfo.GetCultureInfo("vi-VN"),   // dấu tiếng Việt
            FlowDirection.LeftToRight, typeface, Em, Brushes.Black, 1.0)
        {
            TextAlignment = TextAlignment.Center
        };

        // CapsHeight bất thường ở một số font → fallback 0.7 em.
        double capsRatio = typeface.CapsHeight > 0.05 && typeface.CapsHeight < 2.0
            ? typeface.CapsHeight : 0.7;
        // Example: with capH = 0.5 and capsRatio = 0.7, k = 0.5 / 70 ≈ 0.00714 m per unit, so a
        // 70-unit capital comes out 0.5 m tall.
        double k = capH / (capsRatio * Em);       // mét
        double baseline = ft.Baseline;

        // Biên thật của glyph; nếu không lấy được thì giữ hình học gốc.
        Geometry glyphs = ft.BuildGeometry(new Point(0, 0));
        Geometry geom = glyphs;
        try
        {
            // Outlining merges overlapping glyph figures into their outer boundary. If it throws
            // or yields no figures, the raw glyph geometry is kept.
            if (glyphs.GetOutlinedPathGeometry(0.25, ToleranceType.Absolute) is PathGeometry og
                && og.Figures.Count > 0)
                geom = og;
        }
        catch (Exception) { }

        // The tolerance is 0.25 layout units, which is 0.25·k in metres. After flattening, the
        // curve branches below take only each segment's listed end points.
        var flat = geom.GetFlattenedPathGeometry(0.25, ToleranceType.Absolute);
        var contours = new List<double[]>();
        double minX = double.MaxValue, maxX = double.MinValue;
        double minZ = double.MaxValue, maxZ = double.MinValue;
        double sum = 0, perim = 0;
        var areas = new List<double>();

        foreach (var fig in flat.Figures)
        {
            var pts = new List<Point> { fig.StartPoint };
            foreach (var seg in fig.Segments)
            {
                if (seg is PolyLineSegment pl) pts.AddRange(pl.Points);
                else if (seg is LineSegment l) pts.Add(l.Point);
                else if (seg is PolyBezierSegment pb) pts.AddRange(pb.Points);
                else if (seg is BezierSegment b3) pts.Add(b3.Point3);
                else if (seg is QuadraticBezierSegment q) pts.Add(q.Point2);
                else if (seg is PolyQuadraticBezierSegment pq) pts.AddRange(pq.Points);
                else if (seg is ArcSegment ar) pts.Add(ar.Point);
            }
            if (pts.Count < 3) continue;

            var v = new double[pts.Count * 2];
            double fa = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                // y màn hình đi xuống → lật quanh baseline thành z đi lên.
                double x = pts[i].X * k, z = (baseline - pts[i].Y) * k;
                v[2 * i] = x; v[2 * i + 1] = z;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
            }
            // DIỆN TÍCH signed TRƯỚC KHI dịch tâm — dịch không đổi diện tích.
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                // Trapezoid form of the shoelace formula. Its sign gives the ring's winding in the
                // flipped x,z frame.
                fa += (v[2 * j] - v[2 * i]) * (v[2 * j + 1] + v[2 * i + 1]) / 2.0;
                perim += Math.Sqrt(Math.Pow(v[2 * i] - v[2 * j], 2) + Math.Pow(v[2 * i + 1] - v[2 * j + 1], 2));
            }
            // Rings with a near-zero area, such as collapsed slivers, are skipped.
            if (Math.Abs(fa) < 1e-12) continue;
            areas.Add(fa);
            contours.Add(v);
        }
        // Empty or whitespace text ends here, with an empty Result naming the resolved family.
        if (contours.Count == 0) return new Result { FontUsed = family.Source };

        // Diện tích THỰC = lớn nhất + các vòng nhỏ NGƯỢC dấu (lỗ của B, o, e…).
        double big = areas.OrderByDescending(v => Math.Abs(v)).First();
        foreach (var a in areas)
            sum += Math.Sign(a) == Math.Sign(big) ? Math.Abs(a) : -Math.Abs(a);

        // Tâm = (xMin+xMax)/2 của biên thật. Z không dời: baseline giữ ở 0.
        double cx = (minX + maxX) / 2.0;
        foreach (var v in contours)
            for (int i = 0; i < v.Length; i += 2)
                v[i] = Math.Round(v[i] - cx, 4);
        foreach (var v in contours)
            for (int i = 1; i < v.Length; i += 2)
                v[i] = Math.Round(v[i], 4);

        return new Result
        {
            Contours = contours,
            Width = maxX - minX, Height = maxZ - minZ,
            Area = Math.Max(0.0, sum), Perimeter = perim,
            FontUsed = family.Source
        };
    }

    /// <summary>Chuyển contour thành mảng JSON cho viewer, mỗi giá trị nhân hệ số k.</summary>
    public static JsonArray ToJson(List<double[]> contours, double k)
    {
        // Every coordinate is multiplied by k again and rounded to 4 decimals. With k = 1, the
        // metre values pass through unchanged in the same flat x,z layout.
        var arr = new JsonArray();
        foreach (var c in contours)
        {
            var jc = new JsonArray();
            foreach (var v in c) jc.Add(Math.Round(v * k, 4));
            arr.Add(jc);
        }
        return arr;
    }

    /// <summary>Font có trên máy (đưa vào combo). Danh sách mặc định nếu không liệt kê được.</summary>
    static List<string>? _fonts;
    public static List<string> FontNames()
    {
        // The list is filled lazily without a lock. Every caller gets the same instance, so
        // changing it changes later results. If enumeration throws, a fixed four-name list is used
        // instead.
        if (_fonts != null) return _fonts;
        try
        {
            // Names are deduplicated ignoring case and sorted by the current culture.
            _fonts = Fonts.SystemFontFamilies
                .Select(f => f.Source)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch { _fonts = new List<string> { "Arial", "Times New Roman", "Tahoma", "Segoe UI" }; }
        return _fonts;
    }
}

/// <summary>
/// Converts a hex string into a frozen SolidColorBrush. Anything NormHex rejects or ColorConverter
/// cannot parse becomes Transparent, and ConvertBack leaves the source unchanged.
/// </summary>
public sealed class SiteHexBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            string? hex = SiteRouteBand.NormHex(value as string);
            if (hex != null)
            {
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                // A frozen brush is immutable and can be shared across threads.
                b.Freeze();
                return b;
            }
        }
        catch { }
        return Brushes.Transparent;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class SiteHexColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            string? hex = SiteRouteBand.NormHex(value as string);
            if (hex != null)
                return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch { }
        // A fixed fallback colour for input that is missing or cannot be parsed.
        return Color.FromRgb(0x8a, 0x93, 0x9b);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not Color c) return Binding.DoNothing;
        // Alpha is dropped and each channel becomes two lowercase hex digits, e.g. R=255, G=16,
        // B=0 gives "#ff1000".
        return "#" + c.R.ToString("x2", CultureInfo.InvariantCulture) +
               c.G.ToString("x2", CultureInfo.InvariantCulture) +
               c.B.ToString("x2", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Một nhóm cây/cỏ (hàng, vùng hoặc tuyến) gửi sang viewer.
/// </summary>
public sealed class SitePlantSet
{
    public string Group { get; set; } = "";
    public string Kind { get; set; } = "row";
    public List<double[]> Pts { get; set; } = new();
    public JsonElement? Opts { get; set; }

    /// <summary>
    /// A null Group becomes "" and is trimmed. Any Kind other than "area" or "line" becomes "row".
    /// A point is kept only if it has at least three finite leading values, and it is copied as
    /// exactly three: [1,2,3,9] becomes [1,2,3], and [1,NaN,3] is dropped.
    /// </summary>
    public void Normalize()
    {
        Group = (Group ?? "").Trim();
        Kind = Kind is "area" or "line" ? Kind : "row";
        Pts = (Pts ?? new List<double[]>())
            .Where(p => p != null && p.Length >= 3 && double.IsFinite(p[0]) &&
                        double.IsFinite(p[1]) && double.IsFinite(p[2]))
            .Select(p => new[] { p[0], p[1], p[2] })
            .ToList();
        // Opts không phải object thì bỏ.
        if (Opts is { ValueKind: not JsonValueKind.Object }) Opts = null;
    }

    /// <summary>
    /// Indexes p[0] to p[2] directly, so Normalize should run first on deserialised data. Opts is
    /// re-parsed from its raw text so that the JsonObject gets its own node tree.
    /// </summary>
    public JsonObject ToViewerJson()
    {
        var pts = new JsonArray();
        foreach (var p in Pts)
            pts.Add(new JsonArray(p[0], p[1], p[2]));
        var o = new JsonObject { ["group"] = Group, ["kind"] = Kind, ["pts"] = pts };
        if (Opts is { ValueKind: JsonValueKind.Object } opts)
            o["opts"] = JsonNode.Parse(opts.GetRawText());
        return o;
    }
}
