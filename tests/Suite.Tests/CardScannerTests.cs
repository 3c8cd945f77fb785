/*
 * Runs the TCGAutomate.Scanner entry point in-process against device folders that Devices writes
 * under a temporary root, and checks the JSON lines it prints. Each test adds devices first, then
 * calls Scan or RunMain. Scan always passes --device, --output, --dpi 100, --duplex, --deskew
 * false and --max-images, so a test only varies what it cares about. Every test instance gets a
 * fresh Devices and output folder, and Dispose deletes both. Events are told apart by their type
 * property, and the last event carries the page count or the error message.
 */
using System.Drawing;
using System.Text.Json;
using NAPS2.Images.Transforms;
using Xunit;

namespace Suite.Tests;

/// <summary>Program 002, TCGAutomate.Scanner, through its own Main.</summary>
public class CardScannerTests : IDisposable
{
    /// <summary>
    /// Created per test instance; its constructor points SCANNER_STANDIN_DEVICES at its root, and
    /// its Dispose clears that variable again.
    /// </summary>
    private readonly Devices _devices = new();
    /// <summary>
    /// Receives the JPEG output; two tests count the files here, so it must start empty for each
    /// test.
    /// </summary>
    private readonly string _output = Repo.TempDir();

    public void Dispose()
    {
        // Devices goes first, so the environment variable is already cleared if deleting the
        // output folder throws.
        _devices.Dispose();
        Directory.Delete(_output, true);
    }

    /// <summary>
    /// Appends more after the fixed pairs, so tests can add flags like --device-id or --native-ui;
    /// duplex is turned into text with ToString and arrives as "True" or "False".
    /// </summary>
    private (int Code, List<JsonElement> Events) Scan(string device, bool duplex = false, int maxImages = 10, TextReader? input = null,
        params string[] more) =>
        Devices.RunMain("TCGAutomate.Scanner", input, ["--device", device, "--output", _output, "--dpi", "100",
            "--duplex", duplex.ToString(), "--deskew", "false", "--max-images", maxImages.ToString(), .. more]);

    /// <summary>
    /// GetProperty throws KeyNotFoundException for an event without a type, which fails the test.
    /// </summary>
    private static string Type(JsonElement e) => e.GetProperty("type").GetString()!;

    /// <summary>
    /// Adds a twain device with feeder and duplex sources whose id is the name lower-cased with
    /// hyphens, e.g. "Card Feeder" becomes card-feeder; the feeder holds sheets drawn pages, none
    /// jammed.
    /// </summary>
    private void Feeder(string name, int sheets, double secondsPerPage = 0, string nativeUi = "scan") =>
        _devices.Add("twain", name.Replace(' ', '-').ToLowerInvariant(), name, ["feeder", "duplex"],
            feeder: Enumerable.Range(0, sheets).Select(_ => (Bitmap?)Devices.Page()).ToArray(), nativeUi: nativeUi,
            secondsPerPage: secondsPerPage);

    [Fact]
    public void ListsTwainDevices()
    {
        Feeder("Card Feeder", 1);
        // The wia device is added so that a single listed device shows only twain devices are
        // reported.
        _devices.Add("wia", "mfp", "Office MFP", ["flatbed"]);
        // Called directly because listing needs no device or output; the value "true" is needed
        // since arguments come in pairs.
        var (code, events) = Devices.RunMain("TCGAutomate.Scanner", null, "--list-devices", "true");
        Assert.Equal(0, code);
        var device = Assert.Single(Assert.Single(events).GetProperty("devices").EnumerateArray());
        Assert.Equal("card-feeder", device.GetProperty("id").GetString());
    }

    [Fact]
    public void FeederScanWritesNumberedJpegs()
    {
        Feeder("Card Feeder", 3);
        var (code, events) = Scan("Card Feeder");
        Assert.Equal(0, code);
        Assert.Equal(["status", "image", "image", "image", "completed"], events.Select(Type));
        // events[3] is the third image event, after status at index 0, so its file is numbered
        // 0003; numbering starts at 0001 with four digits.
        Assert.Equal(Path.Combine(_output, "card-scan-0003.jpg"), events[3].GetProperty("path").GetString());
        Assert.Equal(["card-scan-0001.jpg", "card-scan-0002.jpg", "card-scan-0003.jpg"],
            Directory.GetFiles(_output).Select(Path.GetFileName).Order());
        // Three sheets alone would give 3 pages, so the reported 4 shows duplex adds back sides
        // and --max-images stops the count at 4.
        Assert.Equal(4, Scan("Card Feeder", duplex: true, maxImages: 4).Events[^1].GetProperty("pages").GetInt32());
    }

    [Fact]
    public void FinishOnStandardInputStopsTheScan()
    {
        // Twenty sheets at 0.2 seconds each take about four seconds, leaving time for FinishLater
        // to answer after the first card is saved.
        Feeder("Slow Feeder", 20, secondsPerPage: 0.2);
        // "slow" is a case-insensitive substring of "Slow Feeder".
        var (code, events) = Scan("slow", input: new FinishLater(_output));
        Assert.Equal(0, code);
        var pages = events[^1].GetProperty("pages").GetInt32();
        // The range allows any count from the first saved card up to Scan's default cap of 10.
        Assert.InRange(pages, 1, 10);
        // Every reported page must have exactly one file on disk.
        Assert.Equal(pages, Directory.GetFiles(_output).Length);
    }

    [Fact]
    public void DeskewStraightensATiltedCard()
    {
        _devices.Add("twain", "adf", "Feeder", ["feeder"], feeder: [Devices.Page(tilt: 3)]);
        // RunMain is used instead of Scan because Scan always passes --deskew false.
        Assert.Equal(0, Devices.RunMain("TCGAutomate.Scanner", null, "--device", "Feeder", "--output", _output, "--dpi", "100",
            "--duplex", "false", "--deskew", "true", "--max-images", "5").Code);
        using var tilted = Devices.Page(tilt: 3);
        using var scanned = new Bitmap(Path.Combine(_output, "card-scan-0001.jpg"));
        // A freshly drawn page with the same tilt gives the input's skew near 3 degrees, while the
        // saved scan must come out within 0.3 degrees of level.
        Assert.InRange(Deskewer.GetSkewAngle(tilted), 2.5, 3.5);
        Assert.InRange(Deskewer.GetSkewAngle(scanned), -0.3, 0.3);
    }

    [Fact]
    public void ChoosesTheDeviceByIdOrByNameExactBeforeSubstring()
    {
        // Both names contain "Card Feeder"; Pro holds 2 sheets and the other 1, so the page count
        // tells which device was opened.
        Feeder("Card Feeder Pro", 2);
        Feeder("Card Feeder", 1);
        // Matches the shorter name exactly, ignoring case, although it is also a substring of
        // "Card Feeder Pro".
        Assert.Equal(1, Scan("card feeder").Events[^1].GetProperty("pages").GetInt32());
        // "PRO" matches no name exactly, so the case-insensitive substring match picks Card Feeder
        // Pro.
        Assert.Equal(2, Scan("PRO").Events[^1].GetProperty("pages").GetInt32());
        // --device-id wins over a --device name that matches nothing.
        Assert.Equal(2, Scan("any", more: ["--device-id", "card-feeder-pro"]).Events[^1].GetProperty("pages").GetInt32());
        var (code, events) = Scan("Flatbed");
        Assert.Equal(1, code);
        // The list shows Card Feeder before Card Feeder Pro although Pro was added first.
        Assert.Equal("Scanner 'Flatbed' was not found. Available scanners: Card Feeder, Card Feeder Pro",
            events.Single().GetProperty("message").GetString());
    }

    [Fact]
    public void ArgumentsArStrictPairs()
    {
        // Expects exit code 1 with exactly one event and returns its message.
        string Error(params string[] args)
        {
            var (code, events) = Devices.RunMain("TCGAutomate.Scanner", null, args);
            Assert.Equal(1, code);
            return Assert.Single(events).GetProperty("message").GetString()!;
        }
        // A lone flag without a value breaks the pairing.
        Assert.Equal("Scanner helper arguments must be provided as --name value pairs.", Error("--list-devices"));
        // A name without the leading -- is refused even though the count is even.
        Assert.Equal("Scanner helper arguments must be provided as --name value pairs.", Error("list", "true"));
        Assert.Equal("Missing required argument --output.", Error("--device", "x"));
        // The message quotes the value that failed to parse, so "yes" is not accepted as a
        // boolean.
        Assert.Contains("'abc'", Error("--device", "x", "--output", _output, "--dpi", "abc", "--duplex", "false", "--deskew", "false",
            "--max-images", "1"));
        Assert.Contains("'yes'", Error("--device", "x", "--output", _output, "--dpi", "100", "--duplex", "yes", "--deskew", "false",
            "--max-images", "1"));
    }

    [Fact]
    public void EmptyFeederJamAndCancelledDialog()
    {
        Feeder("Empty", 0);
        // The null second sheet is written as sheet-01.png holding text rather than an image;
        // sheet-00.png scans normally.
        _devices.Add("twain", "jam", "Jammed", ["feeder"], feeder: [Devices.Page(), null]);
        Feeder("Dialog", 2, nativeUi: "cancel");
        var (code, events) = Scan("Empty");
        Assert.Equal(1, code);
        Assert.Equal("The feeder of Empty is empty.", events[^1].GetProperty("message").GetString());
        (code, events) = Scan("Jammed");
        // The sheet read before the jam is still reported as an image, and the message names the
        // unreadable file.
        Assert.Equal(["status", "image", "error"], events.Select(Type));
        Assert.Equal("Paper jam at sheet-01.png.", events[^1].GetProperty("message").GetString());
        (code, events) = Scan("Dialog", more: ["--native-ui", "true", "--parent-window", "1234"]);
        Assert.Equal(0, code);
        Assert.Equal(["status", "canceled"], events.Select(Type));
    }

    /// <summary>Standard input on which "finish" arrives once the first card is saved.</summary>
    private sealed class FinishLater(string folder) : TextReader
    {
        /// <summary>
        /// Makes the reader give one line, then null, which ends input for a caller reading line by
        /// line.
        /// </summary>
        private bool _said;

        public override string? ReadLine()
        {
            if (_said) return null;
            // Waits up to 10000 ms for the first card; if it never appears, the line is returned
            // anyway.
            SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "card-scan-0001.jpg")), 10000);
            _said = true;
            // Padded and capitalised, so finishing also relies on the command being trimmed and
            // matched ignoring case.
            return " Finish ";
        }
    }
}
