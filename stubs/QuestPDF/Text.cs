// Stand-in for QuestPDF: a text block of styled spans and page numbers, wrapped to its width and split
// between pages by lines.
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal sealed class Span
    {
        public string Text = "";
        public int Kind;              // 0 text, 1 current page number, 2 total pages
        public TextStyle Style = TextStyle.Default;
    }

    internal sealed class Text : Node
    {
        public readonly List<Span> Spans = new();
        public TextStyle Style = TextStyle.Default;
        public float Align;           // 0 left, 0.5 centre, 1 right
        int skip;

        sealed record Piece(string Text, TextStyle Style, float Width);
        sealed class TextLine { public readonly List<Piece> Pieces = new(); public float Width, Height, Size; }

        static readonly Regex Tokens = new(@"\n|[^\S\n]+|\S+", RegexOptions.Compiled);

        (float W, TextStyle S, int Page, int Total, List<TextLine> Lines)? last;

        /// <summary>The wrapped lines (kept for the last width, style and page numbers asked for).</summary>
        List<TextLine> Lines(Ctx c, TextStyle s, float w)
        {
            if (last is { } l && l.W == w && l.Page == c.Page && l.Total == c.Total && l.S.Equals(s)) return l.Lines;
            var lines = Wrap(c, s, w);
            last = (w, s, c.Page, c.Total, lines);
            return lines;
        }

        List<TextLine> Wrap(Ctx c, TextStyle s, float w)
        {
            var lines = new List<TextLine> { new() };
            var block = Style.Over(s);
            foreach (var span in Spans)
            {
                var st = span.Style.Over(block);
                var text = span.Kind switch { 1 => c.Page.ToString(), 2 => Math.Max(c.Total, c.Page).ToString(), _ => span.Text };
                foreach (Match m in Tokens.Matches(text.Replace("\r\n", "\n").Replace('\r', '\n')))
                {
                    var line = lines[^1];
                    if (m.Value == "\n") { Close(line, st); lines.Add(new TextLine()); continue; }
                    bool space = char.IsWhiteSpace(m.Value[0]);
                    if (space && line.Pieces.Count == 0 && lines.Count > 1) continue;
                    var tw = Render.TextWidth(m.Value, st);
                    if (!space && line.Width + tw > w + Node.Eps && line.Pieces.Count > 0)
                    {
                        while (line.Pieces.Count > 0 && string.IsNullOrWhiteSpace(line.Pieces[^1].Text))
                        { line.Width -= line.Pieces[^1].Width; line.Pieces.RemoveAt(line.Pieces.Count - 1); }
                        Close(line, st);
                        lines.Add(line = new TextLine());
                    }
                    if (!space && tw > w + Node.Eps) { BreakWord(lines, m.Value, st, w); continue; }
                    line.Pieces.Add(new Piece(m.Value, st, tw));
                    line.Width += tw;
                    Close(line, st);
                }
                Close(lines[^1], st);
            }
            if (lines[^1].Height == 0) Close(lines[^1], block);
            return lines;
        }

        static void Close(TextLine line, TextStyle st)
        {
            var size = st.Size ?? 12;
            line.Size = Math.Max(line.Size, size);
            line.Height = Math.Max(line.Height, size * (st.Height ?? 1.17f));
        }

        /// <summary>A word wider than the line goes on as many lines as it needs, cut between characters.</summary>
        static void BreakWord(List<TextLine> lines, string word, TextStyle st, float w)
        {
            var line = lines[^1];
            int from = 0;
            for (int i = 1; i <= word.Length; i++)
            {
                var part = word[from..i];
                if (Render.TextWidth(part, st) + line.Width > w && i - 1 > from)
                {
                    var keep = word[from..(i - 1)];
                    var kw = Render.TextWidth(keep, st);
                    line.Pieces.Add(new Piece(keep, st, kw)); line.Width += kw; Close(line, st);
                    lines.Add(line = new TextLine());
                    from = i - 1;
                }
            }
            var tail = word[from..];
            var tw = Render.TextWidth(tail, st);
            line.Pieces.Add(new Piece(tail, st, tw)); line.Width += tw; Close(line, st);
        }

        public override float NaturalWidth(Ctx c, TextStyle s, float w, float h) =>
            Math.Min(w, Lines(c, s, w).Skip(skip).Select(l => l.Width).DefaultIfEmpty(0).Max());

        public override float Layout(Ctx c, TextStyle s, float x, float y, float w, float h, out Node? rest)
        {
            rest = null;
            var lines = Lines(c, s, w);
            float used = 0;
            int i = skip;
            for (; i < lines.Count; i++)
            {
                if (used + lines[i].Height > h + Node.Eps)
                {
                    // A first line taller than the whole space is drawn anyway when the page loop
                    // forces it, where QuestPDF would raise a layout exception instead.
                    if (i > skip || !c.Force) break;
                    c.Force = false;
                }
                if (c.G != null)
                {
                    var lx = x + (w - lines[i].Width) * Align;
                    var baseline = y + used + (lines[i].Height - lines[i].Size * 1.17f) / 2 + lines[i].Size * 0.93f;
                    foreach (var p in lines[i].Pieces)
                    {
                        Render.DrawText(c.G, p.Text, p.Style, lx, baseline);
                        lx += p.Width;
                    }
                }
                used += lines[i].Height;
            }
            if (i < lines.Count)
            {
                if (i == skip) { rest = this; return 0; }
                var more = (Text)MemberwiseClone(); more.skip = i; rest = more;
            }
            return Math.Min(used, h);
        }
    }
}
