using NAPS2.Images;
using NAPS2.Ocr;

namespace NAPS2.Scan;

public class ScanningContext(ImageContext imageContext) : IDisposable
{
    public ImageContext ImageContext { get; } = imageContext;

    /// <summary>Where the library keeps its temporary files.</summary>
    public string TempFolderPath { get; set; } = Path.GetTempPath();

    /// <summary>The engine PDF export runs OCR with.</summary>
    public TesseractOcrEngine? OcrEngine { get; set; }

    /// <summary>Whether TWAIN scans go through the 32-bit worker; handed on to the TWAIN session.</summary>
    internal bool Win32Worker { get; set; }

    public void Dispose()
    {
    }
}

public static class ScanningContextExtensions
{
    /// <summary>Lets TWAIN scans use the 32-bit worker process.</summary>
    public static void SetUpWin32Worker(this ScanningContext context) => context.Win32Worker = true;
}
