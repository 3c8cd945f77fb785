using System.Runtime.CompilerServices;
using NAPS2.Images;
using NAPS2.ImportExport;
using NAPS2.Scan;
using PDFtoImage;

namespace NAPS2.Pdf;

/// <summary>Imports each page of a PDF, rendered.</summary>
public class PdfImporter(ScanningContext context)
{
    /// <summary>The resolution pages are rendered at.</summary>
    public const int RenderDpi = 300;

    public async IAsyncEnumerable<ProcessedImage> Import(string path, ImportParams importParams,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var pdf = await File.ReadAllBytesAsync(path, cancellationToken);
        var pageCount = Conversion.GetPageCount(pdf);
        for (var index = 0; index < pageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pageIndex = index;
            yield return await Task.Run(() =>
            {
                using var png = new MemoryStream();
                Conversion.SavePng(png, pdf, pageIndex, options: new RenderOptions(Dpi: RenderDpi, WithAnnotations: true));
                using var bitmap = context.ImageContext.Load(png.ToArray());
                bitmap.SetResolution(RenderDpi, RenderDpi);
                return ProcessedImage.FromBitmap(context.ImageContext, bitmap, null, importParams.BarcodeDetectionOptions.DetectBarcodes);
            }, cancellationToken);
        }
    }
}
