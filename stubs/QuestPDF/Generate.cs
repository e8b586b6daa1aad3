// A stand-in for QuestPDF, which NuGet does not serve here: our own layout code drawing through
// SkiaSharp. This file paginates a document and writes it as a PDF or as PNG pages.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>
/// Composes the document's pages and splits each non-continuous page's content at the height left
/// between header and footer, repeating until nothing remains. It then draws every laid page, with
/// the page number and total set first, onto a PDF page or a scaled PNG surface.
/// </summary>
public static class GenerateExtensions
{
    private sealed class DocumentContainer : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = [];

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    private sealed record LaidPage(PageDescriptor Page, Element Content, SKSize Size);

    public static void GeneratePdf(this IDocument document, string filePath)
    {
        var pages = Layout(document);
        var info = document.GetMetadata();
        var metadata = SKDocumentPdfMetadata.Default;
        metadata.Title = info.Title;
        metadata.Author = info.Author;
        metadata.Creator = info.Creator;
        metadata.Creation = metadata.Modified = DateTime.Now;

        using var file = File.Create(filePath);
        using var pdf = SKDocument.CreatePdf(file, metadata);
        for (var i = 0; i < pages.Count; i++)
        {
            Draw(pdf.BeginPage(pages[i].Size.Width, pages[i].Size.Height), pages, i);
            pdf.EndPage();
        }
        pdf.Close();
    }

    /// <summary>One PNG a page, at RasterDpi pixels an inch.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
    {
        var pages = Layout(document);
        var scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        for (var i = 0; i < pages.Count; i++)
        {
            var size = pages[i].Size;
            using var surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            Draw(surface.Canvas, pages, i);
            using var image = surface.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(png.ToArray());
        }
        return images;
    }

    /// <summary>
    /// Composes the document and cuts each page's content into pages: the content is split at the
    /// height left between header and footer, and the rest goes on to the next page until none is
    /// left. A continuous page is as tall as its content.
    /// </summary>
    private static List<LaidPage> Layout(IDocument document)
    {
        if (Settings.License is null)
            throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");

        var container = new DocumentContainer();
        document.Compose(container);
        var pages = new List<LaidPage>();
        foreach (var page in container.Pages)
        {
            var style = page.Style(TextStyle.Default);
            page.HeaderSlot.Prepare(style);
            page.ContentSlot.Prepare(style);
            page.FooterSlot.Prepare(style);

            PageState.Number = pages.Count + 1;
            var width = page.Width - page.Left - page.Right;
            var bands = page.Top + page.Bottom + page.HeaderSlot.Measure(width).Height + page.FooterSlot.Measure(width).Height;
            if (page.Continuous)
            {
                pages.Add(new(page, page.ContentSlot, new(page.Width, bands + page.ContentSlot.Measure(width).Height)));
                continue;
            }
            for (Element? rest = page.ContentSlot; rest is not null;)
            {
                PageState.Number = pages.Count + 1;
                (var placed, rest) = rest.Split(width, page.Height - bands, force: true);
                pages.Add(new(page, placed!, new(page.Width, page.Height)));
            }
        }
        return pages;
    }

    private static void Draw(SKCanvas canvas, List<LaidPage> pages, int index)
    {
        var (page, content, size) = pages[index];
        PageState.Number = index + 1;
        PageState.Total = pages.Count;
        var width = size.Width - page.Left - page.Right;
        var header = page.HeaderSlot.Measure(width).Height;
        var footer = page.FooterSlot.Measure(width).Height;

        page.HeaderSlot.Draw(canvas, SKRect.Create(page.Left, page.Top, width, header));
        var body = SKRect.Create(page.Left, page.Top + header, width, size.Height - page.Top - page.Bottom - header - footer);
        canvas.Save();
        // In this stub, content taller than any page is placed anyway and clipped to the body area
        // here; QuestPDF instead throws a layout exception.
        canvas.ClipRect(body);
        content.Draw(canvas, body);
        canvas.Restore();
        page.FooterSlot.Draw(canvas, SKRect.Create(page.Left, size.Height - page.Bottom - footer, width, footer));
    }
}
