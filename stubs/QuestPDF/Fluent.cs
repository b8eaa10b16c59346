// Stand-in for QuestPDF: the fluent calls (QuestPDF.Fluent) that build the document tree, and the
// document that lays it out into pages and writes the PDF.
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        readonly DocumentContainer pages = new();
        DocumentMetadata metadata = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var d = new Document();
            handler(d.pages);
            return d;
        }

        public Document WithMetadata(DocumentMetadata m) { metadata = m; return this; }

        public void GeneratePdf(Stream stream)
        {
            // first pass counts the pages so TotalPages is known while drawing
            int total = 0;
            foreach (var p in pages.Pages) total += Render.Pages(p, null, total + 1, 0);
            // The PDF is written through PdfSharpCore, with layout done by this stub's Render
            // rather than QuestPDF's own Skia-based engine, so page breaks and text metrics need
            // not match QuestPDF's.
            var doc = new PdfDocument();
            // Only these five metadata fields are copied. QuestPDF also writes the document's
            // creation and modification dates from its metadata.
            doc.Info.Title = metadata.Title ?? "";
            doc.Info.Author = metadata.Author ?? "";
            doc.Info.Subject = metadata.Subject ?? "";
            doc.Info.Keywords = metadata.Keywords ?? "";
            doc.Info.Creator = metadata.Creator ?? "";
            int page = 1;
            foreach (var p in pages.Pages) page += Render.Pages(p, doc, page, total);
            doc.Save(stream, false);
        }

        public void GeneratePdf(string filePath)
        {
            using var fs = File.Create(filePath);
            GeneratePdf(fs);
        }

        public byte[] GeneratePdf()
        {
            using var ms = new MemoryStream();
            GeneratePdf(ms);
            return ms.ToArray();
        }
    }

    internal sealed class DocumentContainer : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = new();
    }

    public static class DocumentContainerExtensions
    {
        public static IDocumentContainer Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var p = new PageDescriptor();
            handler(p);
            ((DocumentContainer)document).Pages.Add(p);
            return document;
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = QuestPDF.Helpers.PageSizes.A4;
        internal float ML, MT, MR, MB;
        internal Color? PageColor_;
        internal TextStyle Style = TextStyle.Default;
        internal readonly Container Header_ = new(), Content_ = new(), Footer_ = new(), Foreground_ = new(), Background_ = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float v) { ML = MT = MR = MB = v; }
        public void MarginHorizontal(float v) { ML = MR = v; }
        public void MarginVertical(float v) { MT = MB = v; }
        public void MarginLeft(float v) => ML = v;
        public void MarginRight(float v) => MR = v;
        public void MarginTop(float v) => MT = v;
        public void MarginBottom(float v) => MB = v;
        public void PageColor(Color c) => PageColor_ = c;
        public void DefaultTextStyle(TextStyle s) => Style = s;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> f) => Style = f(TextStyle.Default);
        public IContainer Header() => Header_;
        public IContainer Content() => Content_;
        public IContainer Footer() => Footer_;
        public IContainer Foreground() => Foreground_;
        public IContainer Background() => Background_;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Column Node = new();
        public void Spacing(float v) => Node.Spacing = v;
        public IContainer Item() { var c = new Container(); Node.Items.Add(c); return c; }
    }

    public sealed class RowDescriptor
    {
        internal readonly Row Node = new();
        public void Spacing(float v) => Node.Spacing = v;
        public IContainer RelativeItem(float size = 1) { var c = new Container(); Node.Items.Add((c, 0, size)); return c; }
        public IContainer ConstantItem(float size) { var c = new Container(); Node.Items.Add((c, size, 0)); return c; }
    }

    public sealed class LayersDescriptor
    {
        internal readonly Layers Node = new();
        public IContainer Layer() { var c = new Container(); Node.Items.Add((c, false)); return c; }
        public IContainer PrimaryLayer() { var c = new Container(); Node.Items.Add((c, true)); return c; }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly Table Node;
        internal TableColumnsDefinitionDescriptor(Table t) => Node = t;
        public void ConstantColumn(float width) => Node.Columns.Add((width, 0));
        public void RelativeColumn(float size = 1) => Node.Columns.Add((0, size));
    }

    public sealed class TableCellDescriptor
    {
        readonly List<TableCell> cells;
        internal TableCellDescriptor(List<TableCell> cells) => this.cells = cells;
        public ITableCellContainer Cell() { var c = new TableCell(); cells.Add(c); return c; }
    }

    public sealed class TableDescriptor
    {
        internal readonly Table Node = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Node));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Node.HeaderCells));
        public ITableCellContainer Cell() { var c = new TableCell(); Node.Cells.Add(c); return c; }
    }

    public static class TableCellExtensions
    {
        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint n) { ((TableCell)cell).ColSpan = (int)Math.Max(1, n); return cell; }
        public static ITableCellContainer RowSpan(this ITableCellContainer cell, uint n) { ((TableCell)cell).RowSpan = (int)Math.Max(1, n); return cell; }
        public static ITableCellContainer Row(this ITableCellContainer cell, uint n) { ((TableCell)cell).Row = (int)n - 1; return cell; }
        public static ITableCellContainer Column(this ITableCellContainer cell, uint n) { ((TableCell)cell).Col = (int)n - 1; return cell; }
    }

    public class TextSpanDescriptor
    {
        internal readonly Span Span;
        internal TextSpanDescriptor(Span span) => Span = span;
    }

    /// <summary>Returned by container.Text("..."): a one-span text block.</summary>
    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        internal readonly Text Block;
        internal TextBlockDescriptor(Text block, Span span) : base(span) => Block = block;
        public TextBlockDescriptor AlignLeft() { Block.Align = 0; return this; }
        public TextBlockDescriptor AlignCenter() { Block.Align = 0.5f; return this; }
        public TextBlockDescriptor AlignRight() { Block.Align = 1; return this; }
    }

    public static class TextSpanDescriptorExtensions
    {
        static T Set<T>(T d, Func<TextStyle, TextStyle> f) where T : TextSpanDescriptor { d.Span.Style = f(d.Span.Style); return d; }
        public static T Style<T>(this T d, TextStyle s) where T : TextSpanDescriptor => Set(d, x => s.Over(x));
        public static T FontSize<T>(this T d, float v) where T : TextSpanDescriptor => Set(d, x => x.FontSize(v));
        public static T FontFamily<T>(this T d, string v) where T : TextSpanDescriptor => Set(d, x => x.FontFamily(v));
        public static T FontColor<T>(this T d, Color v) where T : TextSpanDescriptor => Set(d, x => x.FontColor(v));
        public static T Bold<T>(this T d, bool v = true) where T : TextSpanDescriptor => Set(d, x => x.Bold(v));
        public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Set(d, x => x.SemiBold());
        public static T Italic<T>(this T d, bool v = true) where T : TextSpanDescriptor => Set(d, x => x.Italic(v));
        public static T Underline<T>(this T d, bool v = true) where T : TextSpanDescriptor => Set(d, x => x.Underline(v));
        public static T LineHeight<T>(this T d, float? v) where T : TextSpanDescriptor => Set(d, x => x.LineHeight(v));
    }

    /// <summary>Given to container.Text(text => ...): spans and page numbers in one block.</summary>
    public sealed class TextDescriptor
    {
        internal readonly Text Block = new();
        TextSpanDescriptor Add(string? text, int kind)
        {
            var s = new Span { Text = text ?? "", Kind = kind };
            Block.Spans.Add(s);
            return new TextSpanDescriptor(s);
        }
        public TextSpanDescriptor Span(string? text) => Add(text, 0);
        public TextSpanDescriptor Line(string? text) => Add((text ?? "") + "\n", 0);
        public TextSpanDescriptor CurrentPageNumber() => Add(null, 1);
        public TextSpanDescriptor TotalPages() => Add(null, 2);
        public void DefaultTextStyle(TextStyle s) => Block.Style = s;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> f) => Block.Style = f(TextStyle.Default);
        public void AlignLeft() => Block.Align = 0;
        public void AlignCenter() => Block.Align = 0.5f;
        public void AlignRight() => Block.Align = 1;
    }

    public sealed class ImageDescriptor
    {
        readonly Picture node;
        internal ImageDescriptor(Picture p) => node = p;
        public ImageDescriptor FitArea() { node.Fit = Fit.Area; return this; }
    }

    public sealed class LineDescriptor
    {
        readonly Line node;
        internal LineDescriptor(Line l) => node = l;
        public LineDescriptor LineColor(Color c) { node.Color = c; return this; }
    }

    public static class ContainerExtensions
    {
        static T Put<T>(IContainer c, T node) where T : Node
        {
            var slot = (Container)c;
            // A second element in one slot throws InvalidOperationException here, while QuestPDF
            // raises its DocumentComposeException for the same mistake, so a handler for that type
            // will not catch this.
            if (slot.Child != null) throw new InvalidOperationException("This container already holds an element.");
            slot.Child = node;
            return node;
        }

        static T Wrap<T>(IContainer c) where T : Container, new() => c as T ?? Put(c, new T());

        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> f) => f(c);
        public static void Element(this IContainer c, Action<IContainer> f) => f(c);

        public static IContainer Padding(this IContainer c, float v) { var p = Wrap<Padding>(c); p.L += v; p.T += v; p.R += v; p.B += v; return p; }
        public static IContainer PaddingHorizontal(this IContainer c, float v) { var p = Wrap<Padding>(c); p.L += v; p.R += v; return p; }
        public static IContainer PaddingVertical(this IContainer c, float v) { var p = Wrap<Padding>(c); p.T += v; p.B += v; return p; }
        public static IContainer PaddingLeft(this IContainer c, float v) { var p = Wrap<Padding>(c); p.L += v; return p; }
        public static IContainer PaddingRight(this IContainer c, float v) { var p = Wrap<Padding>(c); p.R += v; return p; }
        public static IContainer PaddingTop(this IContainer c, float v) { var p = Wrap<Padding>(c); p.T += v; return p; }
        public static IContainer PaddingBottom(this IContainer c, float v) { var p = Wrap<Padding>(c); p.B += v; return p; }

        public static IContainer Border(this IContainer c, float v) { var b = Wrap<Border>(c); b.L = b.T = b.R = b.B = v; return b; }
        public static IContainer BorderLeft(this IContainer c, float v) { var b = Wrap<Border>(c); b.L = v; return b; }
        public static IContainer BorderRight(this IContainer c, float v) { var b = Wrap<Border>(c); b.R = v; return b; }
        public static IContainer BorderTop(this IContainer c, float v) { var b = Wrap<Border>(c); b.T = v; return b; }
        public static IContainer BorderBottom(this IContainer c, float v) { var b = Wrap<Border>(c); b.B = v; return b; }
        public static IContainer BorderColor(this IContainer c, Color color) { var b = Wrap<Border>(c); b.Color = color; return b; }

        public static IContainer Background(this IContainer c, Color color) => Put(c, new Background { Color = color });

        public static IContainer DefaultTextStyle(this IContainer c, TextStyle s) => Put(c, new StyleScope { Style = x => s });
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> f) => Put(c, new StyleScope { Style = f });

        public static IContainer AlignLeft(this IContainer c) { var a = Wrap<Align>(c); a.H = 0; return a; }
        public static IContainer AlignCenter(this IContainer c) { var a = Wrap<Align>(c); a.H = 0.5f; return a; }
        public static IContainer AlignRight(this IContainer c) { var a = Wrap<Align>(c); a.H = 1; return a; }
        public static IContainer AlignTop(this IContainer c) { var a = Wrap<Align>(c); a.V = 0; return a; }
        public static IContainer AlignMiddle(this IContainer c) { var a = Wrap<Align>(c); a.V = 0.5f; return a; }
        public static IContainer AlignBottom(this IContainer c) { var a = Wrap<Align>(c); a.V = 1; return a; }

        public static IContainer Width(this IContainer c, float v) { var s = Wrap<Elements.Size>(c); s.W = v; return s; }
        public static IContainer Height(this IContainer c, float v) { var s = Wrap<Elements.Size>(c); s.H = v; return s; }
        public static IContainer MinHeight(this IContainer c, float v) { var s = Wrap<Elements.Size>(c); s.MinH = v; return s; }
        public static IContainer MaxHeight(this IContainer c, float v) { var s = Wrap<Elements.Size>(c); s.MaxH = v; return s; }

        public static IContainer ShowEntire(this IContainer c) => Put(c, new Entire());

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); handler(d); Put(c, d.Node); }
        public static void Row(this IContainer c, Action<RowDescriptor> handler) { var d = new RowDescriptor(); handler(d); Put(c, d.Node); }
        public static void Table(this IContainer c, Action<TableDescriptor> handler) { var d = new TableDescriptor(); handler(d); Put(c, d.Node); }
        public static void Layers(this IContainer c, Action<LayersDescriptor> handler) { var d = new LayersDescriptor(); handler(d); Put(c, d.Node); }

        public static TextBlockDescriptor Text(this IContainer c, string? text)
        {
            var block = Put(c, new Text());
            var span = new Span { Text = text ?? "" };
            block.Spans.Add(span);
            return new TextBlockDescriptor(block, span);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor();
            handler(d);
            Put(c, d.Block);
        }

        public static ImageDescriptor Image(this IContainer c, byte[] bytes) => c.Image(Infrastructure.Image.FromBinaryData(bytes));
        public static ImageDescriptor Image(this IContainer c, Image image) => new(Put(c, new Picture { Raster = image }));
        public static ImageDescriptor Svg(this IContainer c, string svg) => new(Put(c, new Picture { Vector = new Svg(svg) }));

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(Put(c, new Line { Thickness = thickness }));
    }
}
