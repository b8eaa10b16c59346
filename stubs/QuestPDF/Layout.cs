// Stand-in for QuestPDF: the element tree and its layout. Each element lays itself out in a box
// (x, y, width, available height); what does not fit is handed back as the rest that goes on the next page.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>State of one layout pass: the canvas (null while measuring), page numbers, and whether the
    /// next element that does not fit must still be placed (it is alone at the top of a page).</summary>
    internal sealed class Ctx
    {
        public XGraphics? G;
        public int Page, Total;
        public bool Force;
    }

    internal abstract class Node
    {
        public const float Inf = 1e6f;
        public const float Eps = 0.01f;

        /// <summary>Lays out (and draws when c.G is set) in the box; returns the height used and the part
        /// that did not fit (null when all of it fit).</summary>
        public abstract float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest);

        /// <summary>The width the element takes when it may take up to w.</summary>
        public virtual float NaturalWidth(Ctx c, TextStyle s, float w, float h) => w;

        public float Measure(Ctx c, TextStyle s, float w, float h, out Node? rest)
        {
            var g = c.G; var force = c.Force;
            c.G = null;
            var used = Layout(c, s, 0, 0, w, h, out rest);
            c.G = g; c.Force = force;
            return used;
        }

        /// <summary>For an element that cannot be split: it fits whole, is forced onto the page, or waits.</summary>
        protected float Whole(Ctx c, float need, float h, out Node? rest)
        {
            rest = null;
            if (need <= h + Eps) return need;
            if (c.Force) { c.Force = false; return h; }
            rest = this;
            return 0;
        }
    }

    /// <summary>An element with one child slot (also the plain slot the fluent calls fill).</summary>
    internal class Container : Node, IContainer
    {
        public Node? Child;

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            rest = null;
            if (Child == null) return 0;
            var used = Child.Layout(c, s, x, y, w, h, out var r);
            if (r != null) rest = With(r);
            return used;
        }

        public override float NaturalWidth(Ctx c, TextStyle s, float w, float h) => Child?.NaturalWidth(c, s, w, h) ?? 0;

        /// <summary>A copy of this wrapper around the rest of its child.</summary>
        protected Container With(Node child)
        {
            var copy = (Container)MemberwiseClone();
            copy.Child = child;
            return copy;
        }
    }

    internal sealed class TableCell : Container, ITableCellContainer
    {
        public int Row = -1, Col = -1, RowSpan = 1, ColSpan = 1;
    }

    internal sealed class Padding : Container
    {
        public float L, T, R, B;

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            rest = null;
            if (Child == null) return Whole(c, T + B, h, out rest);
            var used = Child.Layout(c, s, x + L, y + T, Math.Max(0, w - L - R), Math.Max(0, h - T - B), out var r);
            if (r != null) rest = With(r);
            if (r == Child && used == 0) return 0;
            return used + T + B;
        }

        public override float NaturalWidth(Ctx c, TextStyle s, float w, float h) =>
            (Child?.NaturalWidth(c, s, Math.Max(0, w - L - R), Math.Max(0, h - T - B)) ?? 0) + L + R;
    }

    internal sealed class Border : Container
    {
        public float L, T, R, B;
        public Color Color = "#000000";

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            var used = base.Layout(c, s, x, y, w, h, out rest);
            if (c.G != null && used > 0)
            {
                // drawn around the box given (a table cell or row item is as tall as its row)
                var bh = rest == null ? Math.Max(used, h) : used;
                void Edge(float t, float x1, float y1, float x2, float y2)
                {
                    if (t > 0) c.G.DrawLine(new XPen(Render.ToX(Color), t), x1, y1, x2, y2);
                }
                Edge(T, x, y, x + w, y);
                Edge(B, x, y + bh, x + w, y + bh);
                Edge(L, x, y, x, y + bh);
                Edge(R, x + w, y, x + w, y + bh);
            }
            return used;
        }
    }

    internal sealed class Background : Container
    {
        public Color Color;

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            if (c.G != null)
            {
                var used = Measure(c, s, w, h, out var r);
                if (used > 0) c.G.DrawRectangle(new XSolidBrush(Render.ToX(Color)), x, y, w, r == null ? Math.Max(used, h) : used);
            }
            return base.Layout(c, s, x, y, w, h, out rest);
        }
    }

    internal sealed class StyleScope : Container
    {
        public Func<TextStyle, TextStyle> Style = s => s;

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest) =>
            base.Layout(c, Style(TextStyle.Default).Over(s), x, y, w, h, out rest);

        public override float NaturalWidth(Ctx c, TextStyle s, float w, float h) =>
            base.NaturalWidth(c, Style(TextStyle.Default).Over(s), w, h);
    }

    /// <summary>Places its child by its own size inside the box: 0 = start, 0.5 = centre, 1 = end.</summary>
    internal sealed class Align : Container
    {
        public float? H, V;

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            rest = null;
            if (Child == null) return 0;
            var cw = H.HasValue ? Math.Min(w, Child.NaturalWidth(c, s, w, h)) : w;
            var ch = Child.Measure(c, s, cw, h, out var r);
            if (r != null) rest = With(r);
            if (c.G != null && ch > 0)
            {
                var dx = (w - cw) * (H ?? 0);
                var dy = Math.Max(0, h - ch) * (V ?? 0);
                Child.Layout(c, s, x + dx, y + dy, cw, ch, out _);
            }
            return ch;
        }
    }

    /// <summary>Width, Height, MinHeight and MaxHeight.</summary>
    internal sealed class Size : Container
    {
        public float? W, H, MinH, MaxH;

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            rest = null;
            var cw = W.HasValue ? Math.Min(W.Value, w) : w;
            if (H.HasValue || MaxH.HasValue)
            {
                var box = H ?? Math.Min(MaxH!.Value, Child?.Measure(c, s, cw, Inf, out _) ?? 0);
                var used = Whole(c, box, h, out rest);
                if (rest == null && c.G != null) Child?.Layout(c, s, x, y, cw, box, out _);
                return used;
            }
            if (Child == null) return Whole(c, MinH ?? 0, h, out rest);
            var u = Child.Measure(c, s, cw, h, out var r);
            if (MinH > u && r == null)
            {
                var used = Whole(c, MinH.Value, h, out rest);
                if (rest == null && c.G != null) Child.Layout(c, s, x, y, cw, used, out _);
                return used;
            }
            if (r != null) rest = With(r);
            if (c.G != null) Child.Layout(c, s, x, y, cw, u, out _);
            return u;
        }

        public override float NaturalWidth(Ctx c, TextStyle s, float w, float h) => W.HasValue ? Math.Min(W.Value, w) : base.NaturalWidth(c, s, w, h);
    }

    /// <summary>Keeps its content on one page (ShowEntire).</summary>
    internal sealed class Entire : Container
    {
        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            var need = Child?.Measure(c, s, w, Inf, out _) ?? 0;
            var used = Whole(c, need, h, out rest);
            if (rest == null && c.G != null) Child?.Layout(c, s, x, y, w, used, out _);
            return used;
        }
    }

    internal sealed class Column : Node
    {
        public List<Container> Items = new();
        public float Spacing;

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            rest = null;
            float used = 0;
            bool any = false;
            for (int i = 0; i < Items.Count; i++)
            {
                var gap = any ? Spacing : 0;
                var avail = h - used - gap;
                Node? r = Items[i];
                var u = avail < 0 ? 0 : Items[i].Measure(c, s, w, avail, out r);
                if (u > 0 && c.G != null) Items[i].Layout(c, s, x, y + used + gap, w, u, out _);
                if (u > 0) { used += gap + u; any = true; c.Force = false; }
                if (r != null)
                {
                    var next = new Column { Spacing = Spacing };
                    next.Items.Add(r as Container ?? new Container { Child = r });
                    next.Items.AddRange(Items.Skip(i + 1));
                    rest = next;
                    break;
                }
            }
            return used;
        }

        public override float NaturalWidth(Ctx c, TextStyle s, float w, float h) =>
            Items.Count == 0 ? 0 : Items.Max(i => i.NaturalWidth(c, s, w, h));
    }

    internal sealed class Row : Node
    {
        public readonly List<(Container Slot, float Constant, float Relative)> Items = new();
        public float Spacing;

        float[] Widths(float w)
        {
            var gaps = Spacing * Math.Max(0, Items.Count - 1);
            var fixedW = Items.Sum(i => i.Constant);
            var rel = Items.Sum(i => i.Relative);
            var left = Math.Max(0, w - fixedW - gaps);
            return Items.Select(i => i.Relative > 0 ? left * i.Relative / rel : i.Constant).ToArray();
        }

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            var ws = Widths(w);
            float need = 0;
            for (int i = 0; i < Items.Count; i++) need = Math.Max(need, Items[i].Slot.Measure(c, s, ws[i], Inf, out _));
            var used = Whole(c, need, h, out rest);
            if (rest == null && c.G != null)
                for (int i = 0; i < Items.Count; i++)
                {
                    Items[i].Slot.Layout(c, s, x, y, ws[i], used, out _);
                    x += ws[i] + Spacing;
                }
            return used;
        }
    }

    internal sealed class Layers : Node
    {
        public readonly List<(Container Slot, bool Primary)> Items = new();

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            // With no layer marked primary, FirstOrDefault gives a null slot here, so the whole
            // stack takes a height of 0 and is still drawn. With more than one, only the first
            // counts. QuestPDF instead throws when a Layers element does not have exactly one
            // primary layer.
            var primary = Items.FirstOrDefault(i => i.Primary).Slot;
            var need = primary?.Measure(c, s, w, Inf, out _) ?? 0;
            var used = Whole(c, need, h, out rest);
            if (rest == null && c.G != null)
                foreach (var (slot, _) in Items) slot.Layout(c, s, x, y, w, used, out _);
            return used;
        }
    }

    internal sealed class Line : Node
    {
        public float Thickness;
        public Color Color = "#000000";

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            var used = Whole(c, Thickness, h, out rest);
            if (rest == null && c.G != null)
                c.G.DrawLine(new XPen(Render.ToX(Color), Thickness), x, y + Thickness / 2, x + w, y + Thickness / 2);
            return used;
        }
    }

    internal enum Fit { Width, Area }

    /// <summary>A raster image (Png, Jpeg) or an SVG drawing, scaled to its box keeping its aspect.</summary>
    internal sealed class Picture : Node
    {
        public Image? Raster;
        public Svg? Vector;
        public Fit Fit = Fit.Width;

        (float W, float H) Scaled(float w, float h)
        {
            float iw = Raster?.PixelWidth ?? Vector!.Width, ih = Raster?.PixelHeight ?? Vector!.Height;
            if (iw <= 0 || ih <= 0) return (0, 0);
            var k = Fit switch
            {
                Fit.Area => Math.Min(w / iw, (h >= Inf ? float.MaxValue : h) / ih),
                _ => w / iw,
            };
            return (iw * k, ih * k);
        }

        public override float NaturalWidth(Ctx c, TextStyle s, float w, float h) => Scaled(w, h).W;

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            var (sw, sh) = Scaled(w, h);
            var used = Whole(c, sh, h, out rest);
            if (rest == null && c.G != null && sw > 0 && sh > 0)
            {
                if (Raster != null) Render.DrawImage(c.G, Raster, x, y, sw, sh);
                else Vector!.Draw(c.G, x, y, sw, sh);
            }
            return used;
        }
    }

    /// <summary>A table: columns of constant or relative width, cells placed in order (or where given),
    /// spanning rows and columns, header rows repeated on each page.</summary>
    internal sealed class Table : Node
    {
        public readonly List<(float Constant, float Relative)> Columns = new();
        public readonly List<TableCell> HeaderCells = new();
        public readonly List<TableCell> Cells = new();
        int start;

        float[] ColumnWidths(float w)
        {
            var rel = Columns.Sum(k => k.Relative);
            var left = Math.Max(0, w - Columns.Sum(k => k.Constant));
            return Columns.Select(k => k.Relative > 0 ? left * k.Relative / rel : k.Constant).ToArray();
        }

        /// <summary>Gives each cell a grid place: the next free slot where its span fits.</summary>
        static int Place(List<TableCell> cells, int ncols)
        {
            var used = new HashSet<(int, int)>();
            int row = 0, col = 0, rows = 0;
            foreach (var cell in cells)
            {
                cell.ColSpan = Math.Clamp(cell.ColSpan, 1, ncols);
                if (cell.Row >= 0 && cell.Col >= 0) { row = cell.Row; col = cell.Col; }
                else
                    while (col + cell.ColSpan > ncols || Enumerable.Range(col, cell.ColSpan).Any(k => used.Contains((row, k))))
                        if (++col >= ncols) { col = 0; row++; }
                cell.Row = row; cell.Col = col;
                for (int r = row; r < row + cell.RowSpan; r++)
                    for (int k = col; k < col + cell.ColSpan; k++) used.Add((r, k));
                rows = Math.Max(rows, row + cell.RowSpan);
                col += cell.ColSpan;
            }
            return rows;
        }

        float[] RowHeights(Ctx c, TextStyle s, List<TableCell> cells, int rows, float[] cw)
        {
            var hs = new float[rows];
            float W(TableCell k) => cw.Skip(k.Col).Take(k.ColSpan).Sum();
            foreach (var k in cells.Where(k => k.RowSpan == 1))
                hs[k.Row] = Math.Max(hs[k.Row], k.Measure(c, s, W(k), Inf, out _));
            foreach (var k in cells.Where(k => k.RowSpan > 1))
            {
                var last = Math.Min(rows, k.Row + k.RowSpan) - 1;
                var have = hs.Skip(k.Row).Take(last - k.Row + 1).Sum();
                var need = k.Measure(c, s, W(k), Inf, out _);
                if (need > have) hs[last] += need - have;
            }
            return hs;
        }

        void Draw(Ctx c, TextStyle s, List<TableCell> cells, float[] cw, float[] rh, int from, int to, float x, float y)
        {
            foreach (var k in cells.Where(k => k.Row >= from && k.Row < to))
            {
                var cy = y + rh.Skip(from).Take(k.Row - from).Sum();
                var ch = rh.Skip(k.Row).Take(Math.Min(k.RowSpan, to - k.Row)).Sum();
                k.Layout(c, s, x + cw.Take(k.Col).Sum(), cy, cw.Skip(k.Col).Take(k.ColSpan).Sum(), ch, out _);
            }
        }

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            rest = null;
            if (Columns.Count == 0) return 0;
            var cw = ColumnWidths(w);
            int hrows = Place(HeaderCells, Columns.Count), rows = Place(Cells, Columns.Count);
            var hh = RowHeights(c, s, HeaderCells, hrows, cw);
            var rh = RowHeights(c, s, Cells, rows, cw);
            float headH = hh.Sum(), used = headH;
            int end = start;
            while (end < rows)
            {
                // rows joined by a row span move together
                int next = end + 1;
                foreach (var k in Cells) if (k.Row < next && k.Row + k.RowSpan > next) next = Math.Min(rows, k.Row + k.RowSpan);
                var gh = rh.Skip(end).Take(next - end).Sum();
                if (used + gh > h + Eps)
                {
                    if (end > start || !c.Force) break;
                    c.Force = false;
                }
                used += gh;
                end = next;
            }
            if (end == start && rows > start) { rest = this; return 0; }
            if (end < rows) { var more = (Table)MemberwiseClone(); more.start = end; rest = more; }
            if (c.G != null)
            {
                Draw(c, s, HeaderCells, cw, hh, 0, hrows, x, y);
                Draw(c, s, Cells, cw, rh, start, end, x, y + headH);
            }
            return Math.Min(used, h);
        }
    }
}
