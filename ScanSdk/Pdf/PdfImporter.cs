using System.Runtime.CompilerServices;
using NAPS2.Images;
using NAPS2.ImportExport;
using NAPS2.Ocr;
using NAPS2.Scan;
using PDFtoImage;
using UglyToad.PdfPig;

namespace NAPS2.Pdf;

/// <summary>Imports each page of a PDF, rendered, with its own words placed in the rendered pixels.</summary>
public class PdfImporter(ScanningContext context)
{
    /// <summary>The resolution pages are rendered at.</summary>
    public const int RenderDpi = 300;

    public async IAsyncEnumerable<ProcessedImage> Import(string path, ImportParams importParams,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var pdf = await File.ReadAllBytesAsync(path, cancellationToken);
        // The page count comes from the renderer. PdfPig opens the same bytes separately to read
        // the words.
        var pageCount = Conversion.GetPageCount(pdf);
        using var document = PdfDocument.Open(pdf);
        for (var index = 0; index < pageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The task captures a per-iteration copy of the index.
            var pageIndex = index;
            // Rendering runs on the thread pool, and each page is awaited before the next starts,
            // so pages come out in order.
            yield return await Task.Run(() =>
            {
                using var png = new MemoryStream();
                Conversion.SavePng(png, pdf, pageIndex, options: new RenderOptions(Dpi: RenderDpi, WithAnnotations: true));
                using var bitmap = context.ImageContext.Load(png.ToArray());
                // The resolution is fixed at RenderDpi, whatever the PNG records.
                bitmap.SetResolution(RenderDpi, RenderDpi);
                // PdfPig numbers pages from 1.
                var page = document.GetPage(pageIndex + 1);
                // This gives pixels per page unit, measured from the actual bitmap, for example
                // 2480 px / 595 = 4.17.
                var (scaleX, scaleY) = (bitmap.Width / page.Width, bitmap.Height / page.Height);
                // The words keep the order in which the page holds their letters, as page.Text reads.
                var order = page.Letters.Select((letter, position) => (letter, position)).ToDictionary(l => l.letter, l => l.position);
                // PDF y rises from the bottom of the page while pixel y falls from the top, so a
                // word's top edge is flipped as page.Height - Top.
                var words = page.GetWords().OrderBy(w => order[w.Letters[0]]).Select(w => new OcrWord(w.Text,
                    (int)Math.Round(w.BoundingBox.Left * scaleX), (int)Math.Round((page.Height - w.BoundingBox.Top) * scaleY),
                    (int)Math.Round(w.BoundingBox.Width * scaleX), (int)Math.Round(w.BoundingBox.Height * scaleY))).ToList();
                return ProcessedImage.FromBitmap(context.ImageContext, bitmap, null, importParams.BarcodeDetectionOptions.DetectBarcodes,
                    words);
            }, cancellationToken);
        }
    }
}
