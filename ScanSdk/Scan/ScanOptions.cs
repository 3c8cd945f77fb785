using NAPS2.Images;

namespace NAPS2.Scan;

public enum Driver
{
    /// <summary>This platform's usual driver: SANE on Linux, WIA on Windows, Apple on macOS.</summary>
    Default,
    Wia,
    Twain,
    Sane,
    Escl,
    Apple
}

public enum PaperSource
{
    /// <summary>The flatbed where the device has one, else the feeder.</summary>
    Auto,
    Flatbed,
    Feeder,
    Duplex
}

public enum TwainDsm
{
    Default,
    New,
    NewX64,
    Old
}

public enum TwainTransferMode
{
    Native,
    Memory
}

public class TwainOptions
{
    /// <summary>
    /// This and TransferMode are passed by name, only with the TWAIN driver.
    /// </summary>
    public TwainDsm Dsm { get; set; }
    public bool ShowProgress { get; set; }
    public TwainTransferMode TransferMode { get; set; }
}

public class BarcodeDetectionOptions
{
    public bool DetectBarcodes { get; set; }
}

/// <summary>
/// As a record, it compares equal by driver, ID and name.
/// </summary>
public record ScanDevice(Driver Driver, string ID, string Name);

public class ScanOptions
{
    public ScanDevice? Device { get; set; }
    /// <summary>
    /// With Default and a device set, the device's own driver is used.
    /// </summary>
    public Driver Driver { get; set; }
    public PaperSource PaperSource { get; set; }
    /// <summary>
    /// The value is passed to the device unchecked.
    /// </summary>
    public int Dpi { get; set; }
    /// <summary>
    /// The member name is passed to the device as a string and must match its colour names.
    /// </summary>
    public BitDepth BitDepth { get; set; }

    /// <summary>The scan area the device reads; null reads the whole paper.</summary>
    public PageSize? PageSize { get; set; }

    public bool AutoDeskew { get; set; }
    public int RotateDegrees { get; set; }
    public bool FlipDuplexedPages { get; set; }
    public bool ExcludeBlankPages { get; set; }

    /// <summary>The JPEG quality a page is kept at, unless MaxQuality keeps it lossless.</summary>
    public int Quality { get; set; } = ProcessedImage.DefaultJpegQuality;
    /// <summary>
    /// When true, no quality is passed, and it overrides Quality.
    /// </summary>
    public bool MaxQuality { get; set; }

    public bool UseNativeUI { get; set; }
    public IntPtr DialogParent { get; set; }
    public TwainOptions TwainOptions { get; set; } = new();
    public BarcodeDetectionOptions BarcodeDetectionOptions { get; set; } = new();
}

public class ScanCaps
{
    public MetadataCaps? MetadataCaps { get; init; }
    public PaperSourceCaps? PaperSourceCaps { get; init; }
    /// <summary>
    /// GetCaps leaves a source's caps null when the device lacks that source.
    /// </summary>
    public PerSourceCaps? FlatbedCaps { get; init; }
    public PerSourceCaps? FeederCaps { get; init; }
    public PerSourceCaps? DuplexCaps { get; init; }
}

public class MetadataCaps
{
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
}

public class PaperSourceCaps
{
    public bool SupportsFlatbed { get; init; }
    public bool SupportsFeeder { get; init; }
    public bool SupportsDuplex { get; init; }
}

public class PerSourceCaps
{
    public DpiCaps? DpiCaps { get; init; }
    public BitDepthCaps? BitDepthCaps { get; init; }
}

public class DpiCaps
{
    /// <summary>
    /// These are the resolutions the device lists for the source.
    /// </summary>
    public IReadOnlyList<int>? Values { get; init; }
}

public class BitDepthCaps
{
    public bool SupportsColor { get; init; }
    public bool SupportsGrayscale { get; init; }
    public bool SupportsBlackAndWhite { get; init; }
}
