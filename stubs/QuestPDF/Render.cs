// Stand-in for QuestPDF: drawing through PdfSharpCore (fonts found on the machine, a present font standing
// in for one the code names but the machine lacks), a small SVG painter, and the page loop.
using System.Globalization;
using System.Xml.Linq;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp.PixelFormats;

namespace QuestPDF.Elements
{
    internal static class Render
    {
        static readonly object Gate = new();
        static bool ready;
        static XGraphics? measure;
        static readonly Dictionary<(string, float, XFontStyle), XFont> Fonts = new();
        static readonly Dictionary<(XFont, string), float> Widths = new();

        internal static void EnsureReady()
        {
            lock (Gate)
            {
                if (ready) return;
                if (GlobalFontSettings.FontResolver is not FallbackFontResolver)
                    GlobalFontSettings.FontResolver = new FallbackFontResolver();
                if (ImageSource.ImageSourceImpl == null) ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
                measure = XGraphics.CreateMeasureContext(new XSize(5000, 5000), XGraphicsUnit.Point, XPageDirection.Downwards);
                ready = true;
            }
        }

        public static XColor ToX(Color c) => XColor.FromArgb(c.A, c.R, c.G, c.B);

        static XFont Font(TextStyle st)
        {
            var style = (st.IsBold == true ? XFontStyle.Bold : 0) | (st.IsItalic == true ? XFontStyle.Italic : 0)
                        | (st.IsUnderline == true ? XFontStyle.Underline : 0);
            var key = (st.Family ?? "Arial", st.Size ?? 12, style);
            lock (Gate)
            {
                if (!Fonts.TryGetValue(key, out var f))
                    Fonts[key] = f = new XFont(key.Item1, key.Item2, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
                return f;
            }
        }

        public static float TextWidth(string text, TextStyle st)
        {
            EnsureReady();
            var f = Font(st);
            lock (Gate)
            {
                if (!Widths.TryGetValue((f, text), out var w))
                    Widths[(f, text)] = w = (float)measure!.MeasureString(text, f).Width;
                return w;
            }
        }

        public static void DrawText(XGraphics g, string text, TextStyle st, float x, float baseline)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var brush = new XSolidBrush(st.Color is { } c ? ToX(c) : XColors.Black);
            g.DrawString(Marks(text), Font(st), brush, x, baseline, XStringFormats.BaseLineLeft);
        }

        /// <summary>PdfSharpCore's font subset drops the inner parts of nested composite glyphs (lower-case
        /// Vietnamese letters with two marks), so those letters are drawn as base letter plus marks.</summary>
        static string Marks(string text)
        {
            if (!text.Any(ch => ch >= '\u1EA0' && ch <= '\u1EFF' && char.IsLower(ch))) return text;
            var sb = new System.Text.StringBuilder(text.Length + 8);
            foreach (var ch in text)
                if (ch >= '\u1EA0' && ch <= '\u1EFF' && char.IsLower(ch)) sb.Append(ch.ToString().Normalize(System.Text.NormalizationForm.FormD));
                else sb.Append(ch);
            return sb.ToString();
        }

        public static void DrawImage(XGraphics g, Image img, float x, float y, float w, float h)
        {
            using var xi = XImage.FromStream(() => new MemoryStream(img.Bytes));
            g.DrawImage(xi, x, y, w, h);
        }

        /// <summary>Lays the pages of one Page(...) block out and draws them (g null: counts them only).</summary>
        public static int Pages(PageDescriptor p, PdfDocument? doc, int firstPage, int total)
        {
            EnsureReady();
            var c = new Ctx { Page = firstPage, Total = total };
            var s = p.Style.Over(TextStyle.Default.FontSize(12).FontColor("#000000"));
            float pw = p.PageSize.Width, ph = p.PageSize.Height;
            float x = p.ML, y = p.MT, w = pw - p.ML - p.MR, h = ph - p.MT - p.MB;
            Node? rest = p.Content_;
            int count = 0;
            do
            {
                var hh = p.Header_.Measure(c, s, w, h, out _);
                var fh = p.Footer_.Measure(c, s, w, h, out _);
                var ch = Math.Max(0, h - hh - fh);
                var u = rest.Measure(c, s, w, ch, out var r);
                // When content makes no progress on an empty page, the next layout is forced to
                // place some of it, and the loop stops silently after 10000 pages; QuestPDF
                // instead throws a layout exception for content that can never fit.
                if (r == rest && u == 0) c.Force = true;
                if (doc != null)
                {
                    var page = doc.AddPage();
                    page.Width = XUnit.FromPoint(pw);
                    page.Height = XUnit.FromPoint(ph);
                    using var g = XGraphics.FromPdfPage(page);
                    c.G = g;
                    if (p.PageColor_ is { } bg) g.DrawRectangle(new XSolidBrush(ToX(bg)), 0, 0, pw, ph);
                    p.Background_.Layout(c, s, x, y, w, h, out _);
                    p.Header_.Layout(c, s, x, y, w, hh, out _);
                    rest.Layout(c, s, x, y + hh, w, ch, out r);
                    p.Footer_.Layout(c, s, x, y + h - fh, w, fh, out _);
                    p.Foreground_.Layout(c, s, x, y, w, h, out _);
                    c.G = null;
                }
                else rest.Layout(c, s, x, y + hh, w, ch, out r);
                c.Force = false;
                rest = r;
                c.Page++;
                count++;
            } while (rest != null && count < 10000);
            return count;
        }
    }

    /// <summary>Finds fonts on the machine; a family that is missing (Arial, Consolas on Linux) is
    /// replaced by one that is there.</summary>
    internal sealed class FallbackFontResolver : IFontResolver
    {
        readonly FontResolver inner = new() { NullIfFontNotFound = true };
        static readonly string[] Sans = { "Arial", "Liberation Sans", "Arimo", "DejaVu Sans", "Noto Sans", "FreeSans" };
        static readonly string[] Mono = { "Consolas", "Courier New", "Liberation Mono", "DejaVu Sans Mono", "Noto Sans Mono", "FreeMono" };

        public string DefaultFontName => "Arial";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var r = inner.ResolveTypeface(familyName, isBold, isItalic);
            if (r != null) return r;
            var mono = familyName.Contains("mono", StringComparison.OrdinalIgnoreCase) || Mono.Contains(familyName, StringComparer.OrdinalIgnoreCase)
                       || familyName.StartsWith("Courier", StringComparison.OrdinalIgnoreCase);
            foreach (var name in (mono ? Mono.Concat(Sans) : Sans))
                if ((r = inner.ResolveTypeface(name, isBold, isItalic)) != null) return r;
            throw new InvalidOperationException($"No font for '{familyName}' and no stand-in font is installed (install DejaVu or Liberation fonts).");
        }

        public byte[] GetFont(string faceName) => inner.GetFont(faceName);
    }

    /// <summary>The SVG the program writes: svg/g/rect/line/polyline/polygon/path (M L H V Z)/circle,
    /// fill, stroke, stroke-width, stroke-dasharray, opacity.</summary>
    internal sealed class Svg
    {
        readonly XElement root;
        public readonly float Width, Height;
        readonly float vx, vy, vw, vh;

        public Svg(string text)
        {
            root = XElement.Parse(text);
            var vb = Nums(Attr(root, "viewBox"));
            Width = Num(Attr(root, "width")) ?? (vb.Count == 4 ? vb[2] : 100);
            Height = Num(Attr(root, "height")) ?? (vb.Count == 4 ? vb[3] : 100);
            (vx, vy, vw, vh) = vb.Count == 4 ? (vb[0], vb[1], vb[2], vb[3]) : (0, 0, Width, Height);
        }

        static string? Attr(XElement e, string n) => e.Attribute(n)?.Value;

        static float? Num(string? s) =>
            s != null && float.TryParse(s.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

        static List<float> Nums(string? s) => (s ?? "").Split(new[] { ' ', ',', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => Num(t) ?? 0).ToList();

        public void Draw(XGraphics g, float x, float y, float w, float h)
        {
            var state = g.Save();
            g.TranslateTransform(x, y);
            g.ScaleTransform(w / Math.Max(vw, 1e-3f), h / Math.Max(vh, 1e-3f));
            g.TranslateTransform(-vx, -vy);
            Paint(g, root, new Dictionary<string, string> { ["fill"] = "#000000", ["stroke"] = "none", ["stroke-width"] = "1" });
            g.Restore(state);
        }

        static readonly string[] Inherited = { "fill", "stroke", "stroke-width", "stroke-dasharray", "fill-opacity", "stroke-opacity", "opacity" };

        void Paint(XGraphics g, XElement e, Dictionary<string, string> parent)
        {
            var st = new Dictionary<string, string>(parent);
            foreach (var n in Inherited) if (Attr(e, n) is { } v) st[n] = v;
            foreach (var decl in (Attr(e, "style") ?? "").Split(';'))
                if (decl.Split(':') is [var k, var v2]) st[k.Trim()] = v2.Trim();
            float A(string n) => Num(Attr(e, n)) ?? 0;
            // Only the elements listed below are drawn; any other element, such as text or
            // gradients, draws nothing here, where QuestPDF renders it through its SVG engine.
            switch (e.Name.LocalName)
            {
                case "svg": case "g":
                    foreach (var child in e.Elements()) Paint(g, child, st);
                    break;
                case "rect":
                    var rx = A("rx");
                    var path = new XGraphicsPath();
                    if (rx > 0) path.AddRoundedRectangle(A("x"), A("y"), A("width"), A("height"), rx * 2, (Num(Attr(e, "ry")) ?? rx) * 2);
                    else path.AddRectangle(A("x"), A("y"), A("width"), A("height"));
                    Fill(g, path, st);
                    break;
                case "circle":
                    var cp = new XGraphicsPath();
                    cp.AddEllipse(A("cx") - A("r"), A("cy") - A("r"), 2 * A("r"), 2 * A("r"));
                    Fill(g, cp, st);
                    break;
                case "line":
                    if (Pen(st) is { } pen) g.DrawLine(pen, A("x1"), A("y1"), A("x2"), A("y2"));
                    break;
                case "polyline": case "polygon":
                    var pts = Nums(Attr(e, "points"));
                    var pp = new XGraphicsPath();
                    var xs = Enumerable.Range(0, pts.Count / 2).Select(i => new XPoint(pts[2 * i], pts[2 * i + 1])).ToArray();
                    if (xs.Length > 1) pp.AddLines(xs);
                    if (e.Name.LocalName == "polygon") pp.CloseFigure();
                    Fill(g, pp, st);
                    break;
                case "path":
                    Fill(g, PathOf(Attr(e, "d") ?? ""), st);
                    break;
            }
        }

        static XGraphicsPath PathOf(string d)
        {
            var path = new XGraphicsPath();
            // Only the M, L, H, V and Z path commands are read; curves and arcs, which QuestPDF's
            // SVG rendering draws, are not drawn by this painter.
            var tokens = System.Text.RegularExpressions.Regex.Matches(d, @"[MLHVZmlhvz]|-?[\d.]+(?:e-?\d+)?").Select(m => m.Value).ToList();
            double cx = 0, cy = 0, sx = 0, sy = 0;
            char cmd = 'M';
            int i = 0;
            double Next() => double.Parse(tokens[i++], CultureInfo.InvariantCulture);
            while (i < tokens.Count)
            {
                if (char.IsLetter(tokens[i][0])) cmd = tokens[i++][0];
                double nx = cx, ny = cy;
                bool rel = char.IsLower(cmd);
                switch (char.ToUpper(cmd))
                {
                    case 'M': nx = Next() + (rel ? cx : 0); ny = Next() + (rel ? cy : 0); path.StartFigure(); sx = nx; sy = ny; cmd = rel ? 'l' : 'L'; break;
                    case 'L': nx = Next() + (rel ? cx : 0); ny = Next() + (rel ? cy : 0); path.AddLine(cx, cy, nx, ny); break;
                    case 'H': nx = Next() + (rel ? cx : 0); path.AddLine(cx, cy, nx, ny); break;
                    case 'V': ny = Next() + (rel ? cy : 0); path.AddLine(cx, cy, nx, ny); break;
                    case 'Z': path.CloseFigure(); nx = sx; ny = sy; break;
                }
                cx = nx; cy = ny;
            }
            return path;
        }

        static XColor? Paint(Dictionary<string, string> st, string key, string opacityKey)
        {
            if (!st.TryGetValue(key, out var v) || v == "none" || v == "transparent") return null;
            Color c;
            try { c = v; } catch (ArgumentException) { return null; }
            var op = (Num(st.GetValueOrDefault(opacityKey)) ?? 1) * (Num(st.GetValueOrDefault("opacity")) ?? 1);
            return XColor.FromArgb((int)Math.Clamp(c.A * op, 0, 255), c.R, c.G, c.B);
        }

        static XPen? Pen(Dictionary<string, string> st)
        {
            if (Paint(st, "stroke", "stroke-opacity") is not { } col) return null;
            var width = Num(st.GetValueOrDefault("stroke-width")) ?? 1;
            var pen = new XPen(col, width);
            var dash = Nums(st.GetValueOrDefault("stroke-dasharray"));
            if (dash.Count > 0 && dash.Any(v => v > 0) && width > 0) pen.DashPattern = dash.Select(v => (double)(v / width)).ToArray();
            return pen;
        }

        static void Fill(XGraphics g, XGraphicsPath path, Dictionary<string, string> st)
        {
            var fill = Paint(st, "fill", "fill-opacity");
            var pen = Pen(st);
            if (fill is { } f && pen != null) g.DrawPath(pen, new XSolidBrush(f), path);
            else if (fill is { } f2) g.DrawPath(new XSolidBrush(f2), path);
            else if (pen != null) g.DrawPath(pen, path);
        }
    }
}
