/*
 * Runs Raldelor.Naps2ScanHelper's Main in-process against device folders written by Devices and
 * expects exactly one JSON line per run, which Run unwraps. The list, capabilities and scan
 * commands are checked for their output, for argument fallbacks and for error reporting. Error
 * requires exit code 1 with success false and returns the error text. Files always adds the scan
 * command and the per-test output folder ahead of the caller's arguments and reads back the files
 * array. Dispose removes the device root and output folder, so each test starts with no devices.
 */
using System.Drawing;
using System.Text.Json;
using Xunit;

namespace Suite.Tests;

/// <summary>Program 001, Raldelor.Naps2ScanHelper, through its own Main.</summary>
public class ScanHelperTests : IDisposable
{
    private readonly Devices _devices = new();
    private readonly string _output = Repo.TempDir();

    public void Dispose()
    {
        _devices.Dispose();
        Directory.Delete(_output, true);
    }

    private static (int Code, JsonElement Json) Run(params string[] args)
    {
        var (code, lines) = Devices.RunMain("Raldelor.Naps2ScanHelper", null, args);
        // Assert.Single fails the test if Main prints no line or several.
        return (code, Assert.Single(lines));
    }

    private static string Error(params string[] args)
    {
        var (code, json) = Run(args);
        Assert.Equal(1, code);
        Assert.False(json.GetProperty("success").GetBoolean());
        return json.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// The caller's arguments come last, which matters because the last occurrence of a flag wins.
    /// </summary>
    private string[] Files(params string[] args) =>
        Run(["scan", "--output-dir", _output, .. args]).Json.GetProperty("files").EnumerateArray().Select(f => f.GetString()!).ToArray();

    [Fact]
    public void ListsTheDevicesOfADriver()
    {
        _devices.Add("wia", "mfp", "Office MFP", ["flatbed"]);
        _devices.Add("sane", "flat", "Flatbed", ["flatbed"]);
        // The driver is matched ignoring case: "WIA" selects the wia device, which is reported
        // with the driver spelled Wia.
        var (code, json) = Run("list", "--driver", "WIA");
        Assert.Equal(0, code);
        var device = Assert.Single(json.GetProperty("devices").EnumerateArray());
        Assert.Equal("mfp", device.GetProperty("id").GetString());
        Assert.Equal("Office MFP", device.GetProperty("name").GetString());
        Assert.Equal("Wia", device.GetProperty("driver").GetString());
        // An unknown driver falls back to the default, SANE on Linux.
        Assert.Equal("flat", Run("list", "--driver", "scsi").Json.GetProperty("devices")[0].GetProperty("id").GetString());
    }

    [Fact]
    public void ScansToAPdfWithAPagePerSheet()
    {
        _devices.Add("twain", "adf", "Feeder", ["feeder", "duplex"], feeder: [Devices.Page(), Devices.Page()]);
        // Two feeder sheets must end up in a single PDF named after --basename.
        var pdf = Assert.Single(Files("--driver", "twain", "--source", "feeder", "--dpi", "150", "--basename", "brief"));
        Assert.Equal(Path.Combine(_output, "brief.pdf"), pdf);
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        Assert.Equal(2, document.NumberOfPages);
        // 200 x 300 pixels at 100 dpi are 2 x 3 inches, whatever the scan's dpi.
        Assert.Equal(144, document.GetPage(1).Width, 1);
        Assert.Equal(216, document.GetPage(1).Height, 1);
    }

    [Fact]
    public void ScansToImagesWithJpegQuality()
    {
        // Page(3) draws the page tilted by 3 degrees.
        _devices.Add("wia", "mfp", "Office MFP", ["flatbed"], flatbed: [Devices.Page(3)]);
        var png = Assert.Single(Files("--driver", "wia", "--format", "png", "--dpi", "200"));
        // Without --basename the file is named scan-1.
        Assert.EndsWith("scan-1.png", png);
        // At 200 dpi the 2-inch-wide page is 400 pixels wide.
        using (var bitmap = new Bitmap(png)) Assert.Equal(400, bitmap.Width);
        // Both runs scan the same page; quality 5 must give the smaller file, and the upper-case
        // JPG format name is accepted too.
        var low = new FileInfo(Assert.Single(Files("--driver", "wia", "--format", "jpg", "--quality", "5", "--basename", "low"))).Length;
        var high = new FileInfo(Assert.Single(Files("--driver", "wia", "--format", "JPG", "--quality", "95", "--basename", "high"))).Length;
        Assert.True(low < high, $"{low} < {high}");
    }

    [Fact]
    public void DescribesCapabilities()
    {
        // Has flatbed and feeder sources but no duplex source.
        _devices.Add("escl", "net", "Network Scanner", ["flatbed", "feeder"]);
        var (code, json) = Run("capabilities", "--driver", "escl", "--device-id", "net");
        Assert.Equal(0, code);
        var sources = json.GetProperty("sources");
        Assert.True(sources.GetProperty("feeder").GetProperty("supported").GetBoolean());
        // A missing source is still reported, with supported set to false.
        Assert.False(sources.GetProperty("duplex").GetProperty("supported").GetBoolean());
        // The dpi list is the four values Devices writes, and grayscale is true because the device
        // lists only Color and Grayscale.
        Assert.Equal([100, 150, 200, 300], sources.GetProperty("flatbed").GetProperty("dpi").EnumerateArray().Select(d => d.GetInt32()));
        Assert.True(sources.GetProperty("flatbed").GetProperty("grayscale").GetBoolean());
        Assert.False(sources.GetProperty("flatbed").GetProperty("blackAndWhite").GetBoolean());
        // Devices writes the model as "Model " plus the id.
        Assert.Equal("Model net", json.GetProperty("metadata").GetProperty("model").GetString());
    }

    [Fact]
    public void ArgumentsFallBackAndTheLastFlagWins()
    {
        // The feeder is empty and the flatbed holds one page, so the single expected png can only
        // come from the flatbed after the unknown source falls back.
        _devices.Add("sane", "flat", "Flatbed", ["flatbed", "feeder"], flatbed: [Devices.Page()], feeder: []);
        // The last --dpi wins, a flag without a value is "true", and an unknown source, colour and driver fall back.
        var png = Assert.Single(Files("--format", "png", "--dpi", "100", "--native-ui", "--dpi", "150", "--source", "tray",
            "--color", "purple", "--driver", "usb"));
        using var bitmap = new Bitmap(png);
        // 300 pixels is 2 inches at 150 dpi, the last --dpi given.
        Assert.Equal(300, bitmap.Width);
        // The command is lower-cased, so the message shows fax for FAX.
        Assert.Equal("Unknown command: fax", Error("FAX"));
        // A missing --output-dir surfaces as an ArgumentException, with the type name before the
        // message.
        Assert.Equal("ArgumentException: --output-dir is required", Error("scan"));
    }

    [Fact]
    public void DeviceErrors()
    {
        // Runs before any device is added, so the default driver finds none.
        Assert.Equal("No scanner devices found for the selected driver.", Error("scan", "--output-dir", _output));
        // The feeder holds a good sheet then a jam, and the native UI cancels; folder is kept for
        // locking its .in-use file below.
        var folder = _devices.Add("sane", "flat", "Flatbed", ["flatbed", "feeder"], flatbed: [Devices.Page()],
            feeder: [Devices.Page(), null], nativeUi: "cancel");
        _devices.Add("sane", "empty", "Empty", ["feeder"], feeder: []);
        Assert.Equal("Scanner with id 'nope' was not found.", Error("capabilities", "--device-id", "nope"));
        // Device failures are reported with the exception type name first.
        Assert.StartsWith("FeederEmptyException", Error("scan", "--output-dir", _output, "--device-id", "empty"));
        Assert.StartsWith("PaperJamException", Error("scan", "--output-dir", _output, "--device-id", "flat", "--source", "feeder"));
        // Although the first feeder sheet was read, the jam leaves no file in the output folder.
        Assert.Empty(Directory.GetFiles(_output));
        // A cancelled native dialog gives no pages, which the helper reports as an error.
        Assert.Equal("Scanning produced no pages.", Error("scan", "--output-dir", _output, "--device-id", "flat", "--native-ui"));
        // Opening .in-use with FileShare.None makes the device busy for the scan attempt; the
        // using block releases it afterwards.
        using (File.Open(Path.Combine(folder, ".in-use"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            Assert.StartsWith("DeviceBusyException", Error("scan", "--output-dir", _output, "--device-id", "flat"));
    }
}
