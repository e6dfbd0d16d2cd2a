// Stand-in for the QuestPDF package (not served here): only the members the program calls. A document
// is a list of pages, each an SVG drawn to fill the page inside its margin; GeneratePdf writes a real
// PDF with SkiaSharp's PDF backend, one PDF page per Page call, the SVG drawn through Svg.Skia.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Infrastructure
{
    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    public interface IContainer
    {
        void Svg(string svg);
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>A page size in points (1/72 inch).</summary>
    public class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;

        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize Letter => new(612, 792);
    }
}

namespace QuestPDF.Fluent
{
    public class PageDescriptor : IContainer
    {
        internal PageSize PageSize = PageSizes.Letter;
        internal float PageMargin;
        internal string? SvgContent;

        public void Size(PageSize pageSize) => PageSize = pageSize;

        public void Margin(float value) => PageMargin = value;

        public IContainer Content() => this;

        public void Svg(string svg) => SvgContent = svg;
    }

    public class Document : IDocumentContainer
    {
        readonly List<PageDescriptor> pages = new();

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
            pages.Add(page);
        }

        public byte[] GeneratePdf()
        {
            using var stream = new MemoryStream();
            using (var pdf = SKDocument.CreatePdf(stream))
            {
                foreach (var page in pages)
                {
                    var canvas = pdf.BeginPage(page.PageSize.Width, page.PageSize.Height);
                    if (!string.IsNullOrEmpty(page.SvgContent))
                    {
                        using var svg = new SKSvg();
                        var picture = svg.FromSvg(page.SvgContent);
                        if (picture != null && !picture.CullRect.IsEmpty)
                        {
                            // The SVG keeps its proportions and is scaled to fit the area inside the margin.
                            float m = page.PageMargin;
                            float scale = Math.Min((page.PageSize.Width - 2 * m) / picture.CullRect.Width,
                                (page.PageSize.Height - 2 * m) / picture.CullRect.Height);
                            canvas.Translate(m, m);
                            canvas.Scale(scale);
                            canvas.Translate(-picture.CullRect.Left, -picture.CullRect.Top);
                            canvas.DrawPicture(picture);
                        }
                    }
                    pdf.EndPage();
                }
                pdf.Close();
            }
            return stream.ToArray();
        }
    }
}
