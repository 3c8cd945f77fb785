using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using NAPS2.Images;
using NAPS2.Scan;

namespace NAPS2.ImportExport;

public class ImportParams
{
    public BarcodeDetectionOptions BarcodeDetectionOptions { get; set; } = new();

    public int? ThumbnailSize { get; set; }
}

/// <summary>Imports the images of an image file: each frame of a multi-page TIFF, or the one image of another file.</summary>
public class ImageImporter(ScanningContext context)
{
    public async IAsyncEnumerable<ProcessedImage> Import(string path, ImportParams importParams,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var data = await File.ReadAllBytesAsync(path, cancellationToken);
        var detect = importParams.BarcodeDetectionOptions.DetectBarcodes;
        using var stream = new MemoryStream(data);
        using var image = Image.FromStream(stream);
        // JPEG and PNG files are passed on as their own bytes, so they are not re-encoded. Any
        // other format is read frame by frame.
        if (image.RawFormat.Guid == ImageFormat.Jpeg.Guid || image.RawFormat.Guid == ImageFormat.Png.Guid)
        {
            // Kept as the file holds it.
            yield return ProcessedImage.FromEncoded(context.ImageContext, data,
                image.RawFormat.Guid == ImageFormat.Jpeg.Guid ? ImageFileFormat.Jpeg : ImageFileFormat.Png, detect);
            yield break;
        }
        // A file with a single image gives one frame.
        var frames = image.GetFrameCount(FrameDimension.Page);
        for (var frame = 0; frame < frames; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            image.SelectActiveFrame(FrameDimension.Page, frame);
            // The bitmap is disposed once the consumer asks for the next image or stops, so
            // FromBitmap must not keep a reference to it.
            using var bitmap = new Bitmap(image);
            // This copies each frame's resolution from the file onto the new bitmap.
            bitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            yield return ProcessedImage.FromBitmap(context.ImageContext, bitmap, null, detect);
        }
    }
}
