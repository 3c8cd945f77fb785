using System.Drawing;
using System.Runtime.CompilerServices;
using NAPS2.Images;
using NAPS2.Images.Transforms;
using ScannerStandIn;

namespace NAPS2.Scan;

/// <summary>Lists devices, reads their capabilities and scans, through the scanner stand-in's drivers.</summary>
public class ScanController(ScanningContext context)
{
    /// <summary>
    /// Default resolves to WIA on Windows, Apple on macOS and SANE elsewhere.
    /// </summary>
    private static Driver Resolve(Driver driver) => driver == Driver.Default
        ? OperatingSystem.IsWindows() ? Driver.Wia : OperatingSystem.IsMacOS() ? Driver.Apple : Driver.Sane
        : driver;

    /// <summary>
    /// The device folder is the lower-case driver name, such as "wia".
    /// </summary>
    private static string Folder(Driver driver) => Resolve(driver).ToString().ToLowerInvariant();

    /// <summary>The options' driver, or with the default one, the driver the chosen device was listed under.</summary>
    private static Driver DriverOf(ScanOptions options, ScanDevice device) =>
        Resolve(options.Driver == Driver.Default ? device.Driver : options.Driver);

    /// <summary>
    /// Devices carry the resolved driver, so a later Find looks in the same folder they were listed
    /// from.
    /// </summary>
    public Task<List<ScanDevice>> GetDeviceList(Driver driver) =>
        Task.Run(() => StandInDevice.List(Folder(driver)).Select(d => new ScanDevice(Resolve(driver), d.Id, d.Description.Name)).ToList());

    public Task<List<ScanDevice>> GetDeviceList(ScanOptions options) => GetDeviceList(options.Driver);

    public Task<ScanCaps> GetCaps(ScanDevice device) => GetCaps(new ScanOptions { Device = device, Driver = device.Driver });

    public Task<ScanCaps> GetCaps(ScanOptions options, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var description = Find(options).Description;
        // A source the device lacks gives null caps for that source. Colour names are matched
        // against BitDepth member names such as "Grayscale".
        PerSourceCaps? Caps(string source) => description.Sources.TryGetValue(source, out var s)
            ? new PerSourceCaps
            {
                DpiCaps = new DpiCaps { Values = s.Dpi },
                BitDepthCaps = new BitDepthCaps
                {
                    SupportsColor = s.Colors.Contains(nameof(BitDepth.Color)),
                    SupportsGrayscale = s.Colors.Contains(nameof(BitDepth.Grayscale)),
                    SupportsBlackAndWhite = s.Colors.Contains(nameof(BitDepth.BlackAndWhite))
                }
            }
            : null;
        return new ScanCaps
        {
            MetadataCaps = new MetadataCaps { Manufacturer = description.Maker, Model = description.Model },
            PaperSourceCaps = new PaperSourceCaps
            {
                SupportsFlatbed = description.Sources.ContainsKey("flatbed"),
                SupportsFeeder = description.Sources.ContainsKey("feeder"),
                SupportsDuplex = description.Sources.ContainsKey("duplex")
            },
            FlatbedCaps = Caps("flatbed"),
            FeederCaps = Caps("feeder"),
            DuplexCaps = Caps("duplex")
        };
    }, cancellationToken);

    /// <summary>
    /// Scans the pages one by one. A cancelled token stops the scan with OperationCanceledException; leaving the loop
    /// early stops the feeding.
    /// </summary>
    public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This throws ArgumentException when no device is chosen, so the Device! below is never
        // null.
        var device = Find(options);
        var driver = DriverOf(options, options.Device!);
        // Auto takes the flatbed when the device lists one, and otherwise "feeder" without
        // checking that the device has one.
        var source = options.PaperSource switch
        {
            PaperSource.Flatbed => "flatbed",
            PaperSource.Feeder => "feeder",
            PaperSource.Duplex => "duplex",
            _ => device.Description.Sources.ContainsKey("flatbed") ? "flatbed" : "feeder"
        };
        // The size is passed in inches, so A4 becomes 8.27 × 11.69. Null reads the whole paper.
        var area = options.PageSize is { } size ? new SizeF((float)size.WidthInInches, (float)size.HeightInInches) : (SizeF?)null;
        var request = new ScanRequest(source, options.Dpi, options.BitDepth.ToString(), area, options.UseNativeUI);
        // The TWAIN fields and the worker are set only for the TWAIN driver.
        if (driver == Driver.Twain)
        {
            request = request with
            {
                TwainDsm = options.TwainOptions.Dsm.ToString(),
                TwainTransferMode = options.TwainOptions.TransferMode.ToString(),
                TwainShowProgress = options.TwainOptions.ShowProgress,
                Win32Worker = context.Win32Worker
            };
        }
        // Getting the enumerator and each MoveNext run on the thread pool, so the device's
        // blocking calls never hold the caller's thread. Disposing the enumerator ends the
        // feeding.
        using var pages = await Task.Run(() => device.Scan(request, cancellationToken).GetEnumerator(), cancellationToken);
        while (await Task.Run(pages.MoveNext, cancellationToken))
        {
            var page = pages.Current;
            // The skewed page is disposed once its straightened copy replaces it. An angle of 0
            // keeps the original.
            if (options.AutoDeskew)
            {
                var angle = Deskewer.GetSkewAngle(page);
                if (angle != 0)
                {
                    var straight = new RotationTransform(-angle).Apply(page);
                    page.Dispose();
                    page = straight;
                }
            }
            // The page is disposed after the consumer resumes or leaves the loop.
            using (page)
            {
                yield return ProcessedImage.FromBitmap(context.ImageContext, page,
                    options.MaxQuality ? null : options.Quality, options.BarcodeDetectionOptions.DetectBarcodes);
            }
        }
        // If the device stops early on cancellation, this turns a short normal end into
        // OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static StandInDevice Find(ScanOptions options)
    {
        var device = options.Device ?? throw new ArgumentException("No device chosen.");
        return StandInDevice.Find(Folder(DriverOf(options, device)), device.ID);
    }
}
