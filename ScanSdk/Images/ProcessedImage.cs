using System.Drawing;
using NAPS2.Images.Transforms;
using NAPS2.Ocr;
using NAPS2.Util;

namespace NAPS2.Images;

/// <summary>
/// A page the library produced: kept encoded, as JPEG or losslessly as PNG, with its resolution.
/// </summary>
public sealed class ProcessedImage : IDisposable
{
    /// <summary>The JPEG quality used when a page has to be encoded as JPEG and no quality is given.</summary>
    public const int DefaultJpegQuality = 75;

    private readonly ImageContext _context;
    private byte[]? _data;

    private ProcessedImage(ImageContext context, byte[] data, ImageFileFormat storedAs, float dpi, PostProcessingData postProcessingData,
        IReadOnlyList<OcrWord>? words = null)
    {
        _context = context;
        _data = data;
        StoredAs = storedAs;
        Dpi = dpi;
        PostProcessingData = postProcessingData;
        Words = words ?? [];
    }

    /// <summary>
    /// Keeps a bitmap as JPEG at the given quality, or losslessly as PNG when quality is null, with the page's own words.
    /// </summary>
    internal static ProcessedImage FromBitmap(ImageContext context, Bitmap bitmap, int? jpegQuality, bool detectBarcodes,
        IReadOnlyList<OcrWord>? words = null)
    {
        var format = jpegQuality.HasValue ? ImageFileFormat.Jpeg : ImageFileFormat.Png;
        return new ProcessedImage(context, context.Encode(bitmap, format, jpegQuality ?? 0), format,
            bitmap.HorizontalResolution, PostProcess(bitmap, detectBarcodes), words);
    }

    /// <summary>Keeps an already encoded JPEG or PNG as it is.</summary>
    internal static ProcessedImage FromEncoded(ImageContext context, byte[] data, ImageFileFormat format, bool detectBarcodes)
    {
        using var bitmap = context.Load(data);
        return new ProcessedImage(context, data, format, bitmap.HorizontalResolution, PostProcess(bitmap, detectBarcodes));
    }

    private static PostProcessingData PostProcess(Bitmap bitmap, bool detectBarcodes) =>
        new() { Barcode = detectBarcodes ? BarcodeDetector.Detect(bitmap) : new BarcodeDetection() };

    public PostProcessingData PostProcessingData { get; }

    internal ImageFileFormat StoredAs { get; }

    internal float Dpi { get; }

    /// <summary>The text the page brought with it (such as an imported PDF page's), in the page's pixels.</summary>
    internal IReadOnlyList<OcrWord> Words { get; }

    internal byte[] Data => _data ?? throw new ObjectDisposedException(nameof(ProcessedImage));

    /// <summary>Decodes the page, with its resolution.</summary>
    internal Bitmap Render()
    {
        var bitmap = _context.Load(Data);
        if (Dpi > 0) bitmap.SetResolution(Dpi, Dpi);
        return bitmap;
    }

    /// <summary>
    /// Saves the page; without a format, the path's extension decides it. A page is written as kept when the format
    /// matches and no other quality is asked for.
    /// </summary>
    public void Save(string path, ImageFileFormat fileFormat = ImageFileFormat.Unspecified, ImageSaveOptions? options = null)
    {
        if (fileFormat == ImageFileFormat.Unspecified)
        {
            fileFormat = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => ImageFileFormat.Jpeg,
                ".png" => ImageFileFormat.Png,
                var other => throw new ArgumentException($"Unknown image file extension '{other}'.")
            };
        }
        var quality = options?.Quality ?? -1;
        if (fileFormat == StoredAs && (fileFormat == ImageFileFormat.Png || quality < 0))
        {
            File.WriteAllBytes(path, Data);
            return;
        }
        using var bitmap = Render();
        File.WriteAllBytes(path, _context.Encode(bitmap, fileFormat, quality < 0 ? DefaultJpegQuality : quality));
    }

    public ProcessedImage Clone() => new(_context, Data, StoredAs, Dpi, PostProcessingData, Words);

    /// <summary>A new page with the transform applied, kept losslessly; its words move with the pixels.</summary>
    public ProcessedImage WithTransform(Transform transform, bool disposeSelf = false)
    {
        using var bitmap = Render();
        using var result = transform.Apply(bitmap);
        var transformed = new ProcessedImage(_context, _context.Encode(result, ImageFileFormat.Png, 0), ImageFileFormat.Png, Dpi,
            PostProcessingData, [.. Words.Select(word => transform.Apply(word, bitmap.Width, bitmap.Height))]);
        if (disposeSelf) Dispose();
        return transformed;
    }

    public void Dispose() => _data = null;
}

public class PostProcessingData
{
    public BarcodeDetection Barcode { get; init; } = new();
}

public class BarcodeDetection
{
    public bool IsDetected { get; init; }

    public string? DetectedText { get; init; }

    /// <summary>A separator sheet: its code reads PATCHT.</summary>
    public bool IsPatchT => IsDetected && DetectedText == "PATCHT";
}
