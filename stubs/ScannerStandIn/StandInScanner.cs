// Stand-in for scanner devices and their drivers (WIA, TWAIN, SANE, eSCL, Apple), which these machines lack.
// Devices live in a folder (SCANNER_STANDIN_DEVICES, by default the scanner-devices folder beside this library):
// <root>/<driver>/<device id>/device.json describes a device, and its paper lies in flatbed/ and feeder/ as image
// files, read at the description's paperDpi (100 unless given); a feeder sheet's back side is named like its front
// with "-back". Scanning reads that paper at the requested dpi, colour mode and page size.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json;

namespace ScannerStandIn;

public class FeederEmptyException(string message) : Exception(message);

public class PaperJamException(string message, Exception inner) : Exception(message, inner);

public class DeviceBusyException(string message) : Exception(message);

public class DeviceNotFoundException(string message) : Exception(message);

/// <summary>A source's settings: the dpi values and colour modes (Color, Grayscale, BlackAndWhite) it offers.</summary>
public record SourceDescription(int[] Dpi, string[] Colors);

/// <summary>A device's description, as device.json holds it.</summary>
public record DeviceDescription(string Name, string Maker, string Model, Dictionary<string, SourceDescription> Sources)
{
    /// <summary>The answer of the device's own dialog: "scan" or "cancel".</summary>
    public string NativeUi { get; init; } = "scan";

    /// <summary>The resolution the paper's image files are read at.</summary>
    public float PaperDpi { get; init; } = 100;

    /// <summary>How long the device takes to feed one sheet.</summary>
    public double SecondsPerPage { get; init; }
}

/// <summary>What the driver asks of one scan. TWAIN settings are handed on as the driver gives them.</summary>
public record ScanRequest(string Source, int Dpi, string Color, SizeF? PageSizeInches, bool UseNativeUi)
{
    public string? TwainDsm { get; init; }
    public string? TwainTransferMode { get; init; }
    public bool TwainShowProgress { get; init; }
    public bool Win32Worker { get; init; }
}

public class StandInDevice
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static string Root => Environment.GetEnvironmentVariable("SCANNER_STANDIN_DEVICES") is { Length: > 0 } root
        ? root
        : Path.Combine(AppContext.BaseDirectory, "scanner-devices");

    private StandInDevice(string folder, string driver)
    {
        Folder = folder;
        Driver = driver;
        Description = JsonSerializer.Deserialize<DeviceDescription>(File.ReadAllText(Path.Combine(folder, "device.json")), Json)!;
    }

    public string Folder { get; }
    public string Id => Path.GetFileName(Folder);
    public string Driver { get; }
    public DeviceDescription Description { get; }

    /// <summary>The devices of a driver ("twain", "wia", "sane", "escl", "apple"), in id order.</summary>
    public static List<StandInDevice> List(string driver)
    {
        var dir = Path.Combine(Root, driver.ToLowerInvariant());
        return Directory.Exists(dir)
            ? Directory.GetDirectories(dir).Where(d => File.Exists(Path.Combine(d, "device.json"))).Order(StringComparer.Ordinal)
                .Select(d => new StandInDevice(d, driver.ToLowerInvariant())).ToList()
            : [];
    }

    public static StandInDevice Find(string driver, string id) =>
        List(driver).FirstOrDefault(d => d.Id == id) ?? throw new DeviceNotFoundException($"No {driver} device with id '{id}'.");

    /// <summary>
    /// Scans the paper of a source: the flatbed's page, or the feeder's sheets in name order (duplex: each front,
    /// then its back). Only one scan at a time may use a device.
    /// </summary>
    public IEnumerable<Bitmap> Scan(ScanRequest request, CancellationToken cancellationToken = default)
    {
        if (!Description.Sources.ContainsKey(request.Source))
            throw new NotSupportedException($"{Description.Name} has no {request.Source}.");
        FileStream busy;
        try
        {
            busy = new FileStream(Path.Combine(Folder, ".in-use"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new DeviceBusyException($"{Description.Name} is in use.");
        }
        using (busy)
        {
            if (request.UseNativeUi && Description.NativeUi == "cancel") yield break;
            var paper = Paper(request.Source);
            if (paper.Count == 0)
            {
                if (request.Source == "flatbed") throw new InvalidOperationException($"{Description.Name} has no page on the flatbed.");
                throw new FeederEmptyException($"The feeder of {Description.Name} is empty.");
            }
            foreach (var (sheet, blank) in paper)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Description.SecondsPerPage > 0)
                    Task.Delay(TimeSpan.FromSeconds(Description.SecondsPerPage), cancellationToken).Wait(cancellationToken);
                yield return Read(sheet, blank, request, Description.PaperDpi);
            }
        }
    }

    /// <summary>The sheets' sides to scan; a duplex sheet without a back side file has a blank back.</summary>
    private List<(string File, bool Blank)> Paper(string source)
    {
        var dir = Path.Combine(Folder, source == "flatbed" ? "flatbed" : "feeder");
        if (!Directory.Exists(dir)) return [];
        var fronts = Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).StartsWith('.')
            && !Path.GetFileNameWithoutExtension(f).EndsWith("-back")).Order(StringComparer.Ordinal).ToList();
        if (source == "flatbed") return fronts.Take(1).Select(f => (f, false)).ToList();
        if (source == "feeder") return fronts.Select(f => (f, false)).ToList();
        return fronts.SelectMany(f =>
        {
            var back = Path.Combine(dir, Path.GetFileNameWithoutExtension(f) + "-back" + Path.GetExtension(f));
            return new[] { (f, false), File.Exists(back) ? (back, false) : (f, true) };
        }).ToList();
    }

    private static Bitmap Read(string sheet, bool blank, ScanRequest request, float paperDpi)
    {
        Bitmap paper;
        try
        {
            paper = new Bitmap(sheet);
        }
        catch (Exception e)
        {
            throw new PaperJamException($"Paper jam at {Path.GetFileName(sheet)}.", e);
        }
        using (paper)
        {
            var area = request.PageSizeInches ?? new SizeF(paper.Width / paperDpi, paper.Height / paperDpi);
            var scan = new Bitmap(Math.Max(1, (int)Math.Round(area.Width * request.Dpi)),
                Math.Max(1, (int)Math.Round(area.Height * request.Dpi)), PixelFormat.Format24bppRgb);
            scan.SetResolution(request.Dpi, request.Dpi);
            using (var g = Graphics.FromImage(scan))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                var scale = (float)request.Dpi / paperDpi;
                if (!blank) g.DrawImage(paper, 0, 0, paper.Width * scale, paper.Height * scale);
            }
            if (request.Color != "Color") ToGray(scan, request.Color == "BlackAndWhite");
            return scan;
        }
    }

    private static void ToGray(Bitmap bitmap, bool blackAndWhite)
    {
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        var bytes = new byte[data.Stride * bitmap.Height];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        for (var y = 0; y < bitmap.Height; y++)
        for (var x = 0; x < bitmap.Width; x++)
        {
            var i = y * data.Stride + x * 3;
            var gray = (byte)((bytes[i] * 114 + bytes[i + 1] * 587 + bytes[i + 2] * 299) / 1000);
            if (blackAndWhite) gray = gray < 128 ? (byte)0 : (byte)255;
            bytes[i] = bytes[i + 1] = bytes[i + 2] = gray;
        }
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
        bitmap.UnlockBits(data);
    }
}
