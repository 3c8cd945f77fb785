/*
 * Runs the built ScanJob.dll as a separate dotnet process, writes one JSON job to its standard
 * input and parses every line it prints as an event. Jobs are devices, caps, scan and process.
 * Process works on files in the per-test work folder: without groups it describes each page in
 * pages.json, with groups it builds numbered PDFs with optional OCR. Helpers draw the inputs: text
 * pages, CODE_128 barcodes, and small PDFs with an image strip and, optionally, a line of real
 * text. A failing job ends with an error event whose German message the tests compare exactly.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Suite.Tests;

/// <summary>Program 009, ScanJob, run as a process with one job line.</summary>
public class ScanJobTests : IDisposable
{
    /// <summary>
    /// Takes the first tessdata folder found anywhere under /usr/share/tesseract-ocr; if there is
    /// none, indexing the empty array throws and no test in the class can run.
    /// </summary>
    private static readonly string Tessdata = Directory.GetDirectories("/usr/share/tesseract-ocr", "tessdata", SearchOption.AllDirectories)[0];
    /// <summary>
    /// Null members are left out of the job JSON, so a process job without groups sends no groups
    /// key at all.
    /// </summary>
    private static readonly JsonSerializerOptions SkipNulls = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private readonly Devices _devices = new();
    private readonly string _work = Repo.TempDir();

    public void Dispose()
    {
        _devices.Dispose();
        Directory.Delete(_work, true);
    }

    private List<JsonElement> Job(object job)
    {
        // Points at the built ScanJob.dll for Repo.Configuration under 009_part and net10.0.
        var dll = Path.Combine(Repo.Root, "009_part", "bin", Repo.Configuration, "net10.0", "ScanJob.dll");
        // The job is one line ending in a newline; the child gets the device root explicitly, and
        // OMP_THREAD_LIMIT=1 limits OpenMP to one thread.
        var (_, output) = Repo.Run("dotnet", $"\"{dll}\"", JsonSerializer.Serialize(job, SkipNulls) + "\n", new Dictionary<string, string>
        {
            ["SCANNER_STANDIN_DEVICES"] = _devices.Root, ["OMP_THREAD_LIMIT"] = "1"
        });
        // Each non-empty line is parsed and cloned so the element outlives its JsonDocument; the
        // exit code is ignored.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();
    }

    private string Error(object job)
    {
        // The last event must be an error; the event's kind is in a property named event_.
        var last = Job(job)[^1];
        Assert.Equal("error", last.GetProperty("event_").GetString());
        return last.GetProperty("message").GetString()!;
    }

    /// <summary>
    /// languageDirectory is always Tessdata and languages defaults to deu+eng; groups stays null
    /// unless given, so SkipNulls drops it.
    /// </summary>
    private object Process(string[] files, object[]? groups = null, bool ocr = false, string languages = "deu+eng") =>
        new { action = "process", directory = _work, files, groups, ocr, languages, languageDirectory = Tessdata };

    private string Save(string name, Bitmap bitmap)
    {
        // Disposes the bitmap after saving, so callers hand it over, and returns the name relative
        // to the work folder.
        using (bitmap) bitmap.Save(Path.Combine(_work, name), ImageFormat.Png);
        return name;
    }

    private static Bitmap Text(params string[] lines)
    {
        // 160 pixels of margin plus 100 per line, e.g. one line gives 1200 x 260; Text() with no
        // lines is a blank 1200 x 160 page.
        var page = new Bitmap(1200, 160 + 100 * lines.Length);
        using var g = Graphics.FromImage(page);
        g.Clear(Color.White);
        using var font = new Font("DejaVu Sans", 40, GraphicsUnit.Pixel);
        // Lines are drawn 100 pixels apart, starting at (80, 80).
        for (var i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 80, 80 + 100 * i);
        return page;
    }

    private static Bitmap Barcode(string text)
    {
        // Asks for 600 x 200 with a margin of 40; the real size is read back from pixels.
        var pixels = new ZXing.BarcodeWriterPixelData
        {
            Format = ZXing.BarcodeFormat.CODE_128, Options = new ZXing.Common.EncodingOptions { Width = 600, Height = 200, Margin = 40 }
        }.Write(text);
        var bitmap = new Bitmap(pixels.Width, pixels.Height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, pixels.Width, pixels.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // At 32 bits per pixel each row is width times 4 bytes, so one flat copy fills the locked
        // bitmap.
        System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, data.Scan0, pixels.Pixels.Length);
        bitmap.UnlockBits(data);
        return bitmap;
    }

    private string Pdf(string name, bool withText)
    {
        var builder = new PdfDocumentBuilder();
        // A landscape page of 300 x 200 points.
        var page = builder.AddPage(300, 200);
        if (withText)
        {
            // One line as the program's documents hold it: each word at its own box's bottom, the first a little lower.
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            // Baselines 148 and 150 differ by two points and are expected to read as one line,
            // "Lieferschein 42".
            page.AddText("Lieferschein ", 14, new PdfPoint(20, 148), font);
            page.AddText("42", 14, new PdfPoint(110, 150), font);
        }
        using (var png = new MemoryStream())
        {
            using (var scan = Text("Rechnung 4711")) scan.Save(png, ImageFormat.Png);
            // The rendered "Rechnung 4711" fills the bottom 60 points across the full width, text
            // that only OCR can read.
            page.AddPng(png.ToArray(), new PdfRectangle(0, 0, 300, 60));
        }
        File.WriteAllBytes(Path.Combine(_work, name), builder.Build());
        return name;
    }

    /// <summary>
    /// One flatbed page plus the given feeder sheets; a null sheet is a jam.
    /// </summary>
    private void Mfp(params Bitmap?[] feeder) => _devices.Add("wia", "mfp", "Office MFP", ["flatbed", "feeder"],
        flatbed: [Devices.Page()], feeder: feeder);

    [Fact]
    public void DevicesAndCaps()
    {
        Mfp();
        _devices.Add("twain", "adf", "Card Feeder", ["feeder"]);
        var devices = Job(new { action = "devices" })[0].GetProperty("devices");
        // Only the wia device is listed by default, though a twain device exists.
        Assert.Equal("mfp", Assert.Single(devices.EnumerateArray()).GetProperty("id").GetString());
        // Twain64 is accepted and reported as Twain.
        Assert.Equal("Twain", Job(new { action = "devices", driver = "Twain64" })[0].GetProperty("devices")[0].GetProperty("driver").GetString());
        var caps = Job(new { action = "caps", deviceId = "mfp" })[0].GetProperty("caps");
        Assert.True(caps.GetProperty("paperSourceCaps").GetProperty("supportsFeeder").GetBoolean());
        // values[3] is 300, the fourth of the dpi values Devices writes.
        Assert.Equal(300, caps.GetProperty("flatbedCaps").GetProperty("dpiCaps").GetProperty("values")[3].GetInt32());
        // The device has no duplex source, so duplexCaps is present but null.
        Assert.Equal(JsonValueKind.Null, caps.GetProperty("duplexCaps").ValueKind);
    }

    [Fact]
    public void ScanWritesNumberedOriginals()
    {
        Mfp(Devices.Page(), Devices.Page(), Devices.Page());
        var events = Job(new { action = "scan", deviceId = "mfp", directory = _work, source = "feeder", dpi = 200, color = "Grayscale", offset = 7 });
        Assert.Equal([7, 8, 9], events.Take(3).Select(e => e.GetProperty("offset").GetInt32()));
        // pages reports 10, the offset 7 plus the 3 scanned pages.
        Assert.Equal(10, events[^1].GetProperty("pages").GetInt32());
        // File names pad the offset to five digits.
        Assert.Equal(["original-00007.png", "original-00008.png", "original-00009.png"],
            Directory.GetFiles(_work, "original-*").Select(Path.GetFileName).Order());
        // The scan area is A4: 8.27 inches at 200 dpi.
        using (var page = new Bitmap(Path.Combine(_work, "original-00007.png"))) Assert.Equal(1654, page.Width);
        // The page keeps its resolution: its document page is A4.
        Job(Process(["original-00007.png"], [new { pages = new[] { new { index = 0, rotation = 0 } } }]));
        // 595.3 points is A4's 8.27 inches times 72.
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(_work, "document-0000.pdf")))
            Assert.Equal(595.3, pdf.GetPage(1).Width, 0.5);
        // Counting stops at 500, from the given offset.
        Assert.Single(Job(new { action = "scan", deviceId = "mfp", directory = _work, source = "feeder", dpi = 100, offset = 499 }),
            e => e.GetProperty("event_").GetString() == "page");
    }

    [Fact]
    public void ScanRules()
    {
        // The feeder holds a good sheet then a jam; the flatbed holds one page.
        Mfp(Devices.Page(), null);
        _devices.Add("wia", "empty", "Empty", ["feeder"], feeder: []);
        var scan = new { action = "scan", deviceId = "mfp", directory = _work, source = "Flatbed", dpi = 300, color = "Color" };
        // Only WIA and TWAIN are allowed, so Sane is refused even for listing.
        Assert.Equal("Nur WIA und TWAIN sind auf diesem Gerät freigegeben.", Error(new { action = "devices", driver = "Sane" }));
        // Each rule changes one property of a valid scan job through a with expression on the
        // anonymous type.
        Assert.Equal("Der ausgewählte Scanner ist nicht angeschlossen oder nicht verfügbar.", Error(scan with { deviceId = "x" }));
        Assert.Equal("Diese Papierquelle wird vom Scanner nicht unterstützt.", Error(scan with { source = "Duplex" }));
        // 250 is not in the device's dpi list and 1600 lies beyond it; both give the same message.
        Assert.Equal("Die gewählte Auflösung wird nicht unterstützt.", Error(scan with { dpi = 250 }));
        Assert.Equal("Die gewählte Auflösung wird nicht unterstützt.", Error(scan with { dpi = 1600 }));
        // The device lists only Color and Grayscale.
        Assert.Equal("Der gewählte Farbmodus wird nicht unterstützt.", Error(scan with { color = "BlackAndWhite" }));
        // The jam comes after one good sheet; the message says pages already captured are kept.
        Assert.Equal("Papierstau. Papier prüfen; bereits erfasste Seiten bleiben erhalten.", Error(scan with { source = "Feeder" }));
        Assert.Equal("Der Einzug ist leer. Bereits erfasste Seiten bleiben erhalten.", Error(scan with { deviceId = "empty", source = "Feeder" }));
        // Holding the device's .in-use file open without sharing makes the scanner busy for this
        // attempt.
        using (File.Open(Path.Combine(_devices.Root, "wia", "mfp", ".in-use"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal("Der Scanner wird bereits verwendet. Bitte den anderen Scanvorgang beenden.", Error(scan));
    }

    [Fact]
    public void ProcessWithoutGroupsDescribesThePages()
    {
        // A text page, a blank page, a PATCHT barcode, another barcode and a PDF with real text;
        // the expected arrays below follow this order.
        var files = new[] { Save("text.png", Text("Hallo")), Save("blank.png", Text()), Save("patch.png", Barcode("PATCHT")),
            Save("code.png", Barcode("INV-2024")), Pdf("delivery.pdf", true) };
        var events = Job(Process(files));
        // pageCount is in the last event and pages in the one before it, which must equal
        // pages.json.
        Assert.Equal(5, events[^1].GetProperty("pageCount").GetInt32());
        var pages = JsonDocument.Parse(File.ReadAllText(Path.Combine(_work, "pages.json"))).RootElement;
        Assert.Equal(pages.ToString(), events[^2].GetProperty("pages").ToString());
        // Only the Text() page is blank; barcode is null where none is read, and barcodeIsT is
        // true only for PATCHT.
        Assert.Equal([false, true, false, false, false], pages.EnumerateArray().Select(p => p.GetProperty("blank").GetBoolean()));
        Assert.Equal([null, null, "PATCHT", "INV-2024", null], pages.EnumerateArray().Select(p => p.GetProperty("barcode").GetString()));
        Assert.Equal([false, false, true, false, false], pages.EnumerateArray().Select(p => p.GetProperty("barcodeIsT").GetBoolean()));
        var thumbnail = pages[0].GetProperty("thumbnail").GetString()!;
        // The prefix of the JPEG data URI is cut off before Base64 decoding; 120 x 26 is a tenth
        // of the 1200 x 260 page.
        using (var small = new Bitmap(new MemoryStream(Convert.FromBase64String(thumbnail["data:image/jpeg;base64,".Length..]))))
            Assert.Equal(new Size(120, 26), small.Size);
        Assert.Equal(1200, pages[0].GetProperty("width").GetInt32());
        // 1250 pixels is the 300-point page, 4.17 inches, at 300 dpi.
        Assert.Equal(1250, pages[4].GetProperty("width").GetInt32());
        Assert.True(pages[4].GetProperty("sourceTextAvailable").GetBoolean());
        // The PDF page is also written as page-00004.jpg, numbered by its index.
        Assert.True(File.Exists(Path.Combine(_work, "page-00004.jpg")));
        // Only the PDF page carries source text, and its two words come out as one line.
        Assert.Equal("\n\n\n\n\n\n\n\nLieferschein 42", File.ReadAllText(Path.Combine(_work, "source-text.txt")));
    }

    [Fact]
    public void ProcessWithGroupsWritesPdfsWithOcr()
    {
        // The umlaut and ß words check that OCR with deu+eng keeps German letters.
        var files = new[] { Save("brief.png", Text("Prüfung der Rechnung für Müller", "Größe und Übergabe")), Pdf("scan.pdf", false),
            Pdf("delivery.pdf", true) };
        // The letter gets index 1 turned by 90; the empty group writes no document; the third
        // group puts the text PDF turned by 180 before the image-only PDF again.
        var events = Job(Process(files, [
            new { pages = new[] { new { index = 0, rotation = 0 }, new { index = 1, rotation = 90 } } },
            new { pages = Array.Empty<object>() },
            new { pages = new[] { new { index = 2, rotation = 180 }, new { index = 1, rotation = 0 } } }], ocr: true));
        var documents = events[^1].GetProperty("documents");
        Assert.Equal(2, documents.GetArrayLength());
        // OCR text is written beside each PDF as .pdf.txt; 4711 can only come from reading the
        // image strip of scan.pdf.
        var text = File.ReadAllText(Path.Combine(_work, "document-0000.pdf.txt"));
        foreach (var word in new[] { "Prüfung", "Rechnung", "Müller", "Größe", "Übergabe", "4711" }) Assert.Contains(word, text);
        // Turned by 90 degrees, the 300 x 200 landscape page stands upright.
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(_work, "document-0000.pdf")))
            Assert.True(pdf.GetPage(2).Height > pdf.GetPage(2).Width);
        // An imported page keeps its own text, turned with it, and gets no OCR; the page without text beside it does.
        Assert.StartsWith("Lieferschein 42", File.ReadAllText(Path.Combine(_work, "document-0001.pdf.txt")));
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(_work, "document-0001.pdf")))
        {
            // Single requires the word to be found exactly once on the turned page.
            var turned = pdf.GetPage(1).GetWords().Single(w => w.Text == "Lieferschein");
            // It stood at the top left (20, 150 of 300 x 200 points); turned, it lies at the bottom right.
            Assert.InRange(turned.BoundingBox.Left, 150, 280);
            Assert.InRange(turned.BoundingBox.Top, 30, 60);
            // The image strip is not OCRed on the page that has its own text, but it is on page 2,
            // the image-only PDF.
            Assert.DoesNotContain("4711", pdf.GetPage(1).Text);
            Assert.Contains("4711", pdf.GetPage(2).Text);
        }
    }

    [Fact]
    public void ProcessRules()
    {
        // A valid page, so each case fails only on the rule under test.
        var page = Save("page.png", Devices.Page());
        // A path leading out of the work folder is refused.
        Assert.Equal("Ungültiger Dateipfad.", Error(Process(["../page.png"])));
        // A two-letter code and a list of five languages are both refused, even with OCR off.
        Assert.Equal("Ungültige OCR-Sprachen.", Error(Process([page], languages: "de")));
        Assert.Equal("Ungültige OCR-Sprachen.", Error(Process([page], languages: "deu+eng+fra+ita+spa")));
        // With OCR on, a language missing from Tessdata is named in the message.
        Assert.Equal("OCR-Sprachpaket fehlt: fra", Error(Process([page], ocr: true, languages: "deu+fra")));
        // Index 1 lies past the only file, and a rotation of 45 is refused.
        Assert.Equal("Ungültige Seitenzuordnung.", Error(Process([page], [new { pages = new[] { new { index = 1, rotation = 0 } } }])));
        Assert.Equal("Ungültige Seitenzuordnung.", Error(Process([page], [new { pages = new[] { new { index = 0, rotation = 45 } } }])));
        // 201 groups exceed the limit of 200, even though empty groups write no document.
        Assert.Equal("Höchstens 200 Dokumente pro Auftrag.",
            Error(Process([page], Enumerable.Repeat<object>(new { pages = Array.Empty<object>() }, 201).ToArray())));
        // An unknown action ends in the generic error.
        Assert.Equal("Unbekannte Dokumentaktion.", Error(new { action = "print" }));
    }
}
