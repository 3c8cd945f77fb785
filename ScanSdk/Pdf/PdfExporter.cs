using NAPS2.Images;
using NAPS2.Ocr;
using NAPS2.Scan;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Operations.TextState;
using UglyToad.PdfPig.Writer;

namespace NAPS2.Pdf;

/// <summary>Writes pages to a PDF, one page per image.</summary>
public class PdfExporter(ScanningContext context)
{
    /// <summary>The TrueType font of the invisible OCR text, which can write German letters.</summary>
    public static string OcrFontPath { get; set; } = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>
    /// Each page is the image's size at its resolution, or, with a layout, the layout's page size with the image fitted
    /// inside the margin. JPEG pages go in as JPEG, lossless ones losslessly. A page's own words, or else, with OCR
    /// parameters and an OCR engine, the recognized ones, lie on it as invisible text at their places.
    /// </summary>
    public async Task<bool> Export(string path, IEnumerable<ProcessedImage> images, PdfImagePageLayout? layout = null,
        OcrParams? ocrParams = null, CancellationToken cancellationToken = default)
    {
        var builder = new PdfDocumentBuilder();
        PdfDocumentBuilder.AddedFont? font = null;
        foreach (var image in images)
        {
            using var bitmap = image.Render();
            var dpi = bitmap.HorizontalResolution > 1 ? bitmap.HorizontalResolution : 72;
            var imageWidth = bitmap.Width * 72.0 / dpi;
            var imageHeight = bitmap.Height * 72.0 / dpi;
            var pageWidth = layout == null ? imageWidth : layout.PageSize.WidthInInches * 72;
            var pageHeight = layout == null ? imageHeight : layout.PageSize.HeightInInches * 72;
            var scale = layout == null ? 1
                : Math.Min((pageWidth - 2 * layout.MarginPoints) / imageWidth, (pageHeight - 2 * layout.MarginPoints) / imageHeight);
            var place = new PdfRectangle((pageWidth - imageWidth * scale) / 2, (pageHeight - imageHeight * scale) / 2,
                (pageWidth + imageWidth * scale) / 2, (pageHeight + imageHeight * scale) / 2);
            var page = builder.AddPage(pageWidth, pageHeight);
            if (image.StoredAs == ImageFileFormat.Jpeg) page.AddJpeg(image.Data, place);
            else page.AddPng(image.Data, place);

            var words = image.Words;
            if (words.Count == 0 && ocrParams != null && context.OcrEngine != null)
            {
                var imagePath = Path.Combine(context.TempFolderPath, $"ocr-{Guid.NewGuid():N}.png");
                try
                {
                    bitmap.Save(imagePath, System.Drawing.Imaging.ImageFormat.Png);
                    words = await context.OcrEngine.ProcessImage(imagePath, ocrParams, cancellationToken);
                }
                finally
                {
                    File.Delete(imagePath);
                }
            }
            if (words.Count == 0) continue;
            font ??= builder.AddTrueTypeFont(await File.ReadAllBytesAsync(OcrFontPath, cancellationToken));
            var pixel = (place.Right - place.Left) / bitmap.Width;
            page.SetTextRenderingMode(TextRenderingMode.Neither);
            foreach (var word in words)
            {
                page.AddText(word.Text + " ", Math.Max(1, word.Height * pixel), new PdfPoint(place.Left + word.Left * pixel,
                    place.Top - (word.Top + word.Height) * pixel), font);
            }
        }
        await File.WriteAllBytesAsync(path, builder.Build(), cancellationToken);
        return true;
    }
}
