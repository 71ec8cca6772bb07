// Stand-in for QuestPDF, which no registry serves here: only the namespaces, types and members
// that PdfReportExporter calls, written from those calls. It lays a header, column and table
// content and a footer onto A4 pages and writes a real PDF through PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// This stub only stores the value, and GeneratePdf never reads it; QuestPDF refuses to
        /// generate a document until a license has been set.
        /// </summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Centimetre, Millimetre, Inch }

    public sealed record PageSize(double Width, double Height);

    public interface IDocument
    {
        void GeneratePdf(string path);
    }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>A slot that receives exactly one element.</summary>
    public interface IContainer
    {
        void Set(Element element);
    }

    public sealed record TextStyle(double Size = 12, string Family = "Sans", bool Bold = false, string Color = "#000000", bool Centered = false)
    {
        public static TextStyle Default { get; } = new();
    }

    /// <summary>Page number and count, known once the content is paginated.</summary>
    public sealed record PageContext(int Number, int Total);

    /// <summary>One laid-out band of content: its height and how to draw it at a position.</summary>
    public sealed record Row(double Height, Action<XGraphics, double, double, PageContext> Draw);

    public abstract class Element
    {
        /// <summary>Rows stacked top to bottom for the given width; a page may break between rows.</summary>
        public abstract IEnumerable<Row> Layout(XGraphics measure, double width, TextStyle style);
    }

    /// <summary>The single-child slot behind every fluent call.</summary>
    public sealed class Slot : Element, IContainer
    {
        public Element? Child { get; private set; }

        /// <summary>
        /// A second Set silently replaces the first child here; QuestPDF throws when a single-child
        /// container is given a second child.
        /// </summary>
        public void Set(Element element) => Child = element;

        public override IEnumerable<Row> Layout(XGraphics measure, double width, TextStyle style) =>
            Child?.Layout(measure, width, style) ?? [];
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28, 841.89);
    }

    public static class Colors
    {
        public static class Grey
        {
            public const string Lighten1 = "#BDBDBD";
            public const string Darken1 = "#757575";
            public const string Darken2 = "#616161";
        }
    }
}

namespace QuestPDF.Fluent
{
    internal sealed class PaddingElement(double left, double top, double right, double bottom) : Element
    {
        public Slot Child { get; } = new();

        public override IEnumerable<Row> Layout(XGraphics measure, double width, TextStyle style)
        {
            if (top > 0) yield return new Row(top, (_, _, _, _) => { });
            foreach (var row in Child.Layout(measure, width - left - right, style))
            {
                yield return new Row(row.Height, (g, x, y, page) => row.Draw(g, x + left, y, page));
            }

            if (bottom > 0) yield return new Row(bottom, (_, _, _, _) => { });
        }
    }

    internal sealed class AlignElement : Element
    {
        public Slot Child { get; } = new();

        /// <summary>
        /// In this stub only text is centred, through the Centered style flag, so lines or tables
        /// inside stay left-aligned; QuestPDF's AlignCenter centres any child element horizontally.
        /// </summary>
        public override IEnumerable<Row> Layout(XGraphics measure, double width, TextStyle style) =>
            Child.Layout(measure, width, style with { Centered = true });
    }

    internal sealed class LineElement(double thickness) : Element
    {
        public string Color { get; set; } = "#000000";

        public override IEnumerable<Row> Layout(XGraphics measure, double width, TextStyle style)
        {
            yield return new Row(thickness, (g, x, y, _) =>
                g.DrawLine(new XPen(Pdf.ToColor(Color), thickness), x, y + thickness / 2, x + width, y + thickness / 2));
        }
    }

    public sealed class ColumnDescriptor : Element
    {
        private readonly List<Slot> _items = [];
        private double _spacing;

        public void Spacing(double value) => _spacing = value;

        public IContainer Item()
        {
            var slot = new Slot();
            _items.Add(slot);
            return slot;
        }

        public override IEnumerable<Row> Layout(XGraphics measure, double width, TextStyle style)
        {
            for (var i = 0; i < _items.Count; i++)
            {
                if (i > 0 && _spacing > 0) yield return new Row(_spacing, (_, _, _, _) => { });
                foreach (var row in _items[i].Layout(measure, width, style)) yield return row;
            }
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<double> Weights { get; } = [];

        public void RelativeColumn(double weight = 1) => Weights.Add(weight);
    }

    public sealed class TableDescriptor : Element
    {
        private readonly TableColumnsDefinitionDescriptor _columns = new();
        private readonly List<Slot> _cells = [];

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_columns);

        public IContainer Cell()
        {
            var slot = new Slot();
            _cells.Add(slot);
            return slot;
        }

        /// <summary>Cells fill the columns left to right; each table row is one unbreakable row.</summary>
        public override IEnumerable<Row> Layout(XGraphics measure, double width, TextStyle style)
        {
            var total = _columns.Weights.Sum();
            var widths = _columns.Weights.Select(w => width * w / total).ToArray();
            for (var start = 0; start < _cells.Count; start += widths.Length)
            {
                var cells = _cells.Skip(start).Take(widths.Length)
                    .Select((cell, i) => cell.Layout(measure, widths[i], style).ToArray()).ToArray();
                var height = cells.Max(rows => rows.Sum(r => r.Height));
                yield return new Row(height, (g, x, y, page) =>
                {
                    var left = x;
                    for (var i = 0; i < cells.Length; i++)
                    {
                        var top = y;
                        foreach (var row in cells[i])
                        {
                            row.Draw(g, left, top, page);
                            top += row.Height;
                        }

                        left += widths[i];
                    }
                });
            }
        }
    }

    public sealed class TextSpanDescriptor
    {
        internal Func<PageContext, string> Content { get; }
        internal Func<TextStyle, TextStyle> Style { get; private set; } = s => s;

        internal TextSpanDescriptor(Func<PageContext, string> content) => Content = content;

        public TextSpanDescriptor FontSize(double size) => Then(s => s with { Size = size });

        public TextSpanDescriptor SemiBold() => Then(s => s with { Bold = true });

        public TextSpanDescriptor FontColor(string color) => Then(s => s with { Color = color });

        private TextSpanDescriptor Then(Func<TextStyle, TextStyle> next)
        {
            var previous = Style;
            Style = s => next(previous(s));
            return this;
        }
    }

    public sealed class TextDescriptor : Element
    {
        private readonly List<TextSpanDescriptor> _spans = [];

        public TextSpanDescriptor Span(string text) => Add(_ => text);

        public TextSpanDescriptor CurrentPageNumber() => Add(page => page.Number.ToString());

        public TextSpanDescriptor TotalPages() => Add(page => page.Total.ToString());

        private TextSpanDescriptor Add(Func<PageContext, string> content)
        {
            var span = new TextSpanDescriptor(content);
            _spans.Add(span);
            return span;
        }

        /// <summary>
        /// Words wrap onto as many lines as the width needs. Page numbers are measured as "999" so
        /// the layout does not depend on them.
        /// </summary>
        public override IEnumerable<Row> Layout(XGraphics measure, double width, TextStyle style)
        {
            var sample = new PageContext(999, 999);
            var lines = new List<List<(TextSpanDescriptor Span, string Word, TextStyle Style, double Width)>> { new() };
            var lineWidth = 0.0;
            foreach (var span in _spans)
            {
                var spanStyle = span.Style(style);
                var font = Pdf.Font(spanStyle);
                foreach (var word in SplitKeepingSpaces(span.Content(sample)))
                {
                    var wordWidth = measure.MeasureString(word, font).Width;
                    if (lineWidth + wordWidth > width && lineWidth > 0 && word.Trim().Length > 0)
                    {
                        lines.Add([]);
                        lineWidth = 0;
                    }

                    lines[^1].Add((span, word, spanStyle, wordWidth));
                    lineWidth += wordWidth;
                }
            }

            foreach (var line in lines)
            {
                var height = line.Count == 0 ? style.Size * 1.2 : line.Max(w => w.Style.Size) * 1.2;
                yield return new Row(height, (g, x, y, page) =>
                {
                    var pieces = line.Select(w => (w.Style, Text: Resolve(w, page))).ToArray();
                    var total = pieces.Sum(p => g.MeasureString(p.Text, Pdf.Font(p.Style)).Width);
                    var left = style.Centered ? x + (width - total) / 2 : x;
                    foreach (var (pieceStyle, text) in pieces)
                    {
                        var font = Pdf.Font(pieceStyle);
                        g.DrawString(text, font, new XSolidBrush(Pdf.ToColor(pieceStyle.Color)), left, y + pieceStyle.Size, XStringFormats.BaseLineLeft);
                        left += g.MeasureString(text, font).Width;
                    }
                });
            }
        }

        /// <summary>Page-number spans are filled in at drawing time; plain words stay as laid out.</summary>
        private static string Resolve((TextSpanDescriptor Span, string Word, TextStyle Style, double Width) word, PageContext page)
        {
            var sample = word.Span.Content(new PageContext(999, 999));
            return sample == "999" ? word.Span.Content(page) : word.Word;
        }

        private static IEnumerable<string> SplitKeepingSpaces(string text)
        {
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ')
                {
                    yield return text[start..(i + 1)];
                    start = i + 1;
                }
            }

            if (start < text.Length) yield return text[start..];
        }
    }

    public static class ContainerExtensions
    {
        public static T Element<T>(this IContainer container, T element) where T : Element
        {
            container.Set(element);
            return element;
        }

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
            handler(container.Element(new ColumnDescriptor()));

        public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
            handler(container.Element(new TableDescriptor()));

        public static TextSpanDescriptor Text(this IContainer container, string text)
        {
            var descriptor = container.Element(new TextDescriptor());
            return descriptor.Span(text);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler) =>
            handler(container.Element(new TextDescriptor()));

        public static IContainer PaddingTop(this IContainer container, double value) =>
            container.Element(new PaddingElement(0, value, 0, 0)).Child;

        public static IContainer PaddingVertical(this IContainer container, double value) =>
            container.Element(new PaddingElement(0, value, 0, value)).Child;

        public static IContainer AlignCenter(this IContainer container) =>
            container.Element(new AlignElement()).Child;

        public static LineDescriptor LineHorizontal(this IContainer container, double thickness) =>
            new(container.Element(new LineElement(thickness)));
    }

    public sealed class LineDescriptor
    {
        private readonly LineElement _line;

        internal LineDescriptor(LineElement line) => _line = line;

        public LineDescriptor LineColor(string color)
        {
            _line.Color = color;
            return this;
        }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, double size) => style with { Size = size };

        /// <summary>
        /// The family is stored but never used for drawing, because Pdf.Font ignores it; in
        /// QuestPDF, FontFamily selects the typeface.
        /// </summary>
        public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal double MarginPoints { get; private set; }
        internal TextStyle TextStyle { get; private set; } = TextStyle.Default;
        internal Slot HeaderSlot { get; } = new();
        internal Slot ContentSlot { get; } = new();
        internal Slot FooterSlot { get; } = new();

        public void Size(PageSize size) => PageSize = size;

        public void Margin(double value, Unit unit = Unit.Point) => MarginPoints = value * unit switch
        {
            Unit.Centimetre => 72 / 2.54,
            Unit.Millimetre => 72 / 25.4,
            Unit.Inch => 72,
            _ => 1,
        };

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);

        public IContainer Header() => HeaderSlot;

        public IContainer Content() => ContentSlot;

        public IContainer Footer() => FooterSlot;
    }

    public sealed class Document : IDocument, IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = [];

        private Document()
        {
        }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        /// <summary>
        /// Content rows fill each page between header and footer; a row that does not fit starts a
        /// new page. Footers are drawn last, once the page count is known.
        /// </summary>
        public void GeneratePdf(string path)
        {
            Pdf.EnsureFonts();
            using var pdf = new PdfDocument();
            var drawn = new List<(PdfPage Page, PageDescriptor Descriptor, Row[] Header, Row[] Footer)>();
            foreach (var descriptor in _pages)
            {
                var width = descriptor.PageSize.Width - 2 * descriptor.MarginPoints;
                using var measure = XGraphics.CreateMeasureContext(
                    new XSize(descriptor.PageSize.Width, descriptor.PageSize.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
                var header = descriptor.HeaderSlot.Layout(measure, width, descriptor.TextStyle).ToArray();
                var footer = descriptor.FooterSlot.Layout(measure, width, descriptor.TextStyle).ToArray();
                var content = descriptor.ContentSlot.Layout(measure, width, descriptor.TextStyle).ToArray();
                var top = descriptor.MarginPoints + header.Sum(r => r.Height);
                var bottom = descriptor.PageSize.Height - descriptor.MarginPoints - footer.Sum(r => r.Height);

                var index = 0;
                do
                {
                    var page = pdf.AddPage();
                    page.Width = XUnit.FromPoint(descriptor.PageSize.Width);
                    page.Height = XUnit.FromPoint(descriptor.PageSize.Height);
                    drawn.Add((page, descriptor, header, footer));
                    using var graphics = XGraphics.FromPdfPage(page);
                    var y = top;
                    // At least one row per page, so a row taller than the page cannot loop forever.
                    var first = true;
                    while (index < content.Length && (first || y + content[index].Height <= bottom))
                    {
                        // Content rows get page number 0 and total 0, so CurrentPageNumber or
                        // TotalPages placed in the page content print "0" in this stub, while
                        // QuestPDF prints the real values. Only the header and footer get real
                        // numbers.
                        content[index].Draw(graphics, descriptor.MarginPoints, y, new PageContext(0, 0));
                        y += content[index].Height;
                        index++;
                        first = false;
                    }
                }
                while (index < content.Length);
            }

            for (var i = 0; i < drawn.Count; i++)
            {
                var (page, descriptor, header, footer) = drawn[i];
                var context = new PageContext(i + 1, drawn.Count);
                using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                var y = descriptor.MarginPoints;
                foreach (var row in header)
                {
                    row.Draw(graphics, descriptor.MarginPoints, y, context);
                    y += row.Height;
                }

                y = descriptor.PageSize.Height - descriptor.MarginPoints - footer.Sum(r => r.Height);
                foreach (var row in footer)
                {
                    row.Draw(graphics, descriptor.MarginPoints, y, context);
                    y += row.Height;
                }
            }

            pdf.Save(path);
        }
    }

    /// <summary>PDFsharp helpers: fonts from the machine's DejaVu (or Windows' Arial) files, and colours.</summary>
    internal static class Pdf
    {
        private static readonly object Gate = new();

        /// <summary>
        /// Every style resolves to the same two faces, regular or bold, regardless of Family; there
        /// is no italic.
        /// </summary>
        public static XFont Font(TextStyle style) =>
            new("Report", style.Size, style.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

        public static XColor ToColor(string hex) =>
            XColor.FromArgb(
                Convert.ToInt32(hex.Substring(1, 2), 16),
                Convert.ToInt32(hex.Substring(3, 2), 16),
                Convert.ToInt32(hex.Substring(5, 2), 16));

        public static void EnsureFonts()
        {
            lock (Gate)
            {
                GlobalFontSettings.FontResolver ??= new FileFontResolver();
            }
        }

        private sealed class FileFontResolver : IFontResolver
        {
            private static readonly string[][] Candidates =
            [
                ["/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"],
                [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"),
                 Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arialbd.ttf")],
            ];

            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
                new(bold ? "bold" : "regular");

            public byte[] GetFont(string faceName)
            {
                var pair = Candidates.FirstOrDefault(c => File.Exists(c[0]))
                    ?? throw new FileNotFoundException("Aucune police DejaVu ni Arial n'est installée.");
                return File.ReadAllBytes(faceName == "bold" && File.Exists(pair[1]) ? pair[1] : pair[0]);
            }
        }
    }
}
