/*
 * Runs as a one-shot command-line worker. It reads a single JSON request line from standard input,
 * performs one action, and reports progress and results as JSON lines on standard output,
 * returning 0 on success and 1 after an error event. The devices, caps and scan actions go through
 * a NAPS2 ScanController to list scanners, query a device's capabilities, or capture pages as PNG
 * files. The process action imports image or PDF files from a workspace and saves each page as a
 * JPEG with thumbnail, blank and barcode data. When groups are given, it also exports each group
 * as a PDF with an extracted text file. Paths built from request names pass through Within, and a
 * shared cancellation source lets Ctrl+C stop a running scan.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NAPS2.Images;
using NAPS2.Images.Gdi;
using NAPS2.ImportExport;
using NAPS2.Pdf;
using NAPS2.Ocr;
using NAPS2.Scan;
using NAPS2.Util;

static class Program
{
    /// <summary>
    /// Shared by Emit and the pages.json writer: property names become camelCase, and enums are
    /// written as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Signalled by the Ctrl+C handler in Main; its token is passed to the capability query and to
    /// the scan loop.
    /// </summary>
    private static readonly CancellationTokenSource Cancel = new();

    /// <summary>
    /// Writes one JSON object per line, and the flush makes each event visible to a reading process
    /// at once rather than when the buffer fills.
    /// </summary>
    private static void Emit(object value)
    {
        Console.WriteLine(JsonSerializer.Serialize(value, Json));
        Console.Out.Flush();
    }

    /// <summary>
    /// Returns the fallback when the key is missing or holds a non-string value, so a JSON null or
    /// number for a text field counts as absent.
    /// </summary>
    private static string Str(JsonElement e, string key, string fallback = "") =>
        e.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : fallback;

    /// <summary>
    /// A present key yields true only for a JSON true, while a present false, string or number
    /// yields false. The fallback applies only when the key is absent, so ocr and deskew default to
    /// on but turn off for any non-true value.
    /// </summary>
    private static bool Flag(JsonElement e, string key, bool fallback = false) =>
        e.TryGetProperty(key, out var p) ? p.ValueKind == JsonValueKind.True : fallback;

    /// <summary>
    /// Returns the fallback when the key is absent or the number does not fit a 32-bit integer, as
    /// with 3.5.
    /// </summary>
    private static int Number(JsonElement e, string key, int fallback = 0) =>
        e.TryGetProperty(key, out var p) && p.TryGetInt32(out var n) ? n : fallback;

    /// <summary>
    /// Resolves name against root and requires the result to lie strictly below root, compared
    /// case-insensitively. With root C:\w, the name temp gives C:\w\temp. The name ..\x resolves to
    /// C:\x and an empty name to C:\w itself; both lack the C:\w\ prefix and throw.
    /// </summary>
    private static string Within(string root, string name)
    {
        var path = Path.GetFullPath(Path.Combine(root, name));
        if (!path.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            throw new Exception("Ungültiger Dateipfad.");
        return path;
    }

    private static async Task<int> Main()
    {
        // Setting e.Cancel keeps the process alive after Ctrl+C, so the cancelled token can end
        // the scan and the catch block can still emit an error event and exit code.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            Cancel.Cancel();
        };
        string? line = null;
        JsonElement request = default;
        try
        {
            // Only the first input line is read, and closed input or a line longer than 1,048,576
            // characters is rejected before parsing.
            line = await Console.In.ReadLineAsync();
            if (line is null || line.Length > 1_048_576)
                throw new Exception("Ungültiger Auftrag.");
            request = JsonDocument.Parse(line).RootElement;
            var action = Str(request, "action");
            using var context = new ScanningContext(new GdiImageContext());
            if (action is "devices" or "caps" or "scan")
            {
                // Twain64 is not an enum name: it maps to the Twain driver with the 64-bit DSM and
                // no Win32 worker, while plain Twain gets the worker and the default DSM. A
                // missing driver means Wia, and an unknown name makes Enum.Parse throw, which ends
                // in an error event.
                var driverName = Str(request, "driver") == "Twain64" ? "Twain"
                    : Str(request, "driver", "Wia");
                var driver = Enum.Parse<Driver>(driverName, true);
                if (driver is not (Driver.Wia or Driver.Twain))
                    throw new Exception("Nur WIA und TWAIN sind auf diesem Gerät freigegeben.");
                if (driver == Driver.Twain && Str(request, "driver") != "Twain64")
                    context.SetUpWin32Worker();
                var options = new ScanOptions { Driver = driver };
                options.TwainOptions = new TwainOptions { Dsm = Str(request, "driver") == "Twain64" ? TwainDsm.NewX64 : TwainDsm.New };
                var controller = new ScanController(context);
                // The device list is fetched for every scanner action, because caps and scan look
                // up the requested deviceId in it by exact ID.
                var devices = await controller.GetDeviceList(options);
                if (action == "devices")
                {
                    Emit(new
                    {
                        event_ = "result",
                        devices = devices.Select(d => new { id = d.ID, name = d.Name, driver = d.Driver.ToString() })
                    });
                    return 0;
                }
                var device = devices.FirstOrDefault(d => d.ID == Str(request, "deviceId"))
                    ?? throw new Exception("Der ausgewählte Scanner ist nicht angeschlossen oder nicht verfügbar.");
                options.Device = device;
                var caps = await controller.GetCaps(options, Cancel.Token);
                if (action == "caps")
                {
                    Emit(new { event_ = "result", caps });
                    return 0;
                }
                // The scan directory is whatever full path the request names; only the file names
                // inside it go through Within.
                var directory = Path.GetFullPath(Str(request, "directory"));
                Directory.CreateDirectory(directory);
                var source = Enum.Parse<PaperSource>(Str(request, "source", "Flatbed"), true);
                // The source must have a capability entry, so a source whose caps are null is
                // refused before scanning.
                var sourceCaps = source switch
                {
                    PaperSource.Flatbed => caps.FlatbedCaps,
                    PaperSource.Feeder => caps.FeederCaps,
                    PaperSource.Duplex => caps.DuplexCaps,
                    _ => null
                } ?? throw new Exception("Diese Papierquelle wird vom Scanner nicht unterstützt.");
                var dpi = Number(request, "dpi", 300);
                // The DPI must lie in 75..1200, and when the device reports a list of values it
                // must also be one of them. Against a list of 150, 300 and 600, 300 passes and 400
                // fails; without a list, any in-range value is accepted.
                if (dpi is < 75 or > 1200 || sourceCaps.DpiCaps?.Values is { } dpiValues && !dpiValues.Contains(dpi))
                    throw new Exception("Die gewählte Auflösung wird nicht unterstützt.");
                var scanOptions = new ScanOptions
                {
                    Device = device,
                    PaperSource = source,
                    Dpi = dpi,
                    BitDepth = Enum.Parse<BitDepth>(Str(request, "color", "Color"), true),
                    PageSize = PageSize.A4,
                    MaxQuality = true,
                    AutoDeskew = false,
                    ExcludeBlankPages = false,
                    BarcodeDetectionOptions = new() { DetectBarcodes = true },
                    TwainOptions = options.TwainOptions
                };
                // The colour mode is checked only when the source reports bit-depth capabilities,
                // and then the requested mode must be flagged as supported.
                if (sourceCaps.BitDepthCaps is { } depthCaps &&
                    scanOptions.BitDepth switch
                    {
                        BitDepth.Color => !depthCaps.SupportsColor,
                        BitDepth.Grayscale => !depthCaps.SupportsGrayscale,
                        BitDepth.BlackAndWhite => !depthCaps.SupportsBlackAndWhite,
                        _ => false
                    })
                    throw new Exception("Der gewählte Farbmodus wird nicht unterstützt.");
                // offset lets a follow-up scan continue numbering after earlier pages, and the
                // result's pages value is the final counter, not the number captured in this call.
                var offset = Number(request, "offset", 0);
                await foreach (var image in controller.Scan(scanOptions, Cancel.Token))
                {
                    using var final = image;
                    var name = $"original-{offset++:D5}.png";
                    // Saving under a unique temporary name and then renaming means an
                    // original-NNNNN.png file appears only once complete. Because offset is
                    // post-incremented, the page event reports offset - 1.
                    var temporary = "capture-" + Guid.NewGuid() + ".png";
                    final.Save(Within(directory, temporary));
                    File.Move(Within(directory, temporary), Within(directory, name));
                    Emit(new { event_ = "page", offset = offset - 1, name });
                    // Starting at 498, pages 498 and 499 are saved, the counter reaches 500 and
                    // the loop stops.
                    if (offset >= 500) break;
                }
                Emit(new { event_ = "result", pages = offset });
                return 0;
            }
            // Everything below handles the process action.
            if (action != "process") throw new Exception("Unbekannte Dokumentaktion.");
            var workspace = Path.GetFullPath(Str(request, "directory"));
            Directory.CreateDirectory(workspace);
            context.TempFolderPath = Within(workspace, "temp");
            Directory.CreateDirectory(context.TempFolderPath);
            var ocrLanguages = Str(request, "languages", "deu+eng");
            // Accepts one to four three-letter lowercase codes joined by +, such as deu+eng.
            if (!System.Text.RegularExpressions.Regex.IsMatch(ocrLanguages, "^[a-z]{3}(\\+[a-z]{3}){0,3}$"))
                throw new Exception("Ungültige OCR-Sprachen.");
            var ocrDirectory = Str(request, "languageDirectory");
            var ocrEnabled = Flag(request, "ocr", true);
            // Each language needs a .traineddata file in the language directory before the bundled
            // Tesseract engine is set. With ocr off, the check is skipped and no engine is set.
            if (ocrEnabled)
            {
                foreach (var language in ocrLanguages.Split('+'))
                {
                    if (!File.Exists(Path.Combine(ocrDirectory, $"{language}.traineddata")))
                        throw new Exception("OCR-Sprachpaket fehlt: " + language);
                }
                context.OcrEngine = TesseractOcrEngine.Bundled(ocrDirectory);
            }
            var images = new List<ProcessedImage>();
            var texts = new List<string>();
            foreach (var item in request.GetProperty("files").EnumerateArray())
            {
                var input = Within(workspace, item.GetString()!);
                var importParams = new ImportParams
                {
                    BarcodeDetectionOptions = new() { DetectBarcodes = true },
                    ThumbnailSize = 160
                };
                var imported = Path.GetExtension(input).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                    ? new PdfImporter(context).Import(input, importParams)
                    : new ImageImporter(context).Import(input, importParams);
                // PDF pages also have their embedded text read with PdfPig, one string per page,
                // paired by position with the imported images. Pages beyond that list and all
                // non-PDF images get empty text, which later marks their document for OCR.
                var sourcePages = Array.Empty<string>();
                if (Path.GetExtension(input).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    using var document = UglyToad.PdfPig.PdfDocument.Open(input);
                    sourcePages = [.. document.GetPages().Select(p => p.Text)];
                }
                var sourceIndex = 0;
                await foreach (var image in imported)
                {
                    images.Add(image);
                    texts.Add(sourceIndex < sourcePages.Length ? sourcePages[sourceIndex] : "");
                    sourceIndex++;
                    // The check follows the add, so the 501st page across all files aborts the
                    // whole request.
                    if (images.Count > 500) throw new Exception("Höchstens 500 Seiten pro Auftrag.");
                }
            }
            var pageData = new List<object>();
            for (var index = 0; index < images.Count; index++)
            {
                // Pages are numbered across all files and read back from disk, so the thumbnail,
                // size and blank check use the saved JPEG. The thumbnail is 120 pixels wide with
                // proportional height: a 2480x3508 page gives 120*3508/2480 = 169 after integer
                // division, and never less than 1.
                var fileName = $"page-{index:D5}.jpg";
                images[index].Save(Within(workspace, fileName));
                using var bitmap = new System.Drawing.Bitmap(Within(workspace, fileName));
                using var thumbnail = new System.Drawing.Bitmap(bitmap, new System.Drawing.Size(120,
                    Math.Max(1, 120 * bitmap.Height / bitmap.Width)));
                using var buffer = new MemoryStream();
                thumbnail.Save(buffer, System.Drawing.Imaging.ImageFormat.Jpeg);
                var barcode = images[index].PostProcessingData.Barcode;
                var blank = IsBlank(bitmap);
                pageData.Add(new
                {
                    index,
                    fileName,
                    thumbnail = "data:image/jpeg;base64," + Convert.ToBase64String(buffer.ToArray()),
                    blank,
                    barcode = barcode.IsDetected ? barcode.DetectedText : null,
                    barcodeIsT = barcode.IsPatchT,
                    width = bitmap.Width,
                    height = bitmap.Height,
                    sourceTextAvailable = !string.IsNullOrWhiteSpace(texts[index])
                });
                Emit(new { event_ = "progress", phase = "pages", done = index + 1, total = images.Count });
            }
            await File.WriteAllTextAsync(Within(workspace, "pages.json"),
                JsonSerializer.Serialize(pageData, Json));
            Emit(new { event_ = "pages", pages = pageData });
            // Without groups, only the joined source text is written and no PDFs are made.
            var groups = request.TryGetProperty("groups", out var g) ? g.EnumerateArray().ToArray()
                : Array.Empty<JsonElement>();
            if (groups.Length == 0)
            {
                await File.WriteAllTextAsync(Within(workspace, "source-text.txt"),
                    string.Join("\n\n", texts));
                Emit(new { event_ = "result", pageCount = images.Count, ocr = false, sourceText = "source-text.txt" });
                return 0;
            }
            if (groups.Length > 200) throw new Exception("Höchstens 200 Dokumente pro Auftrag.");
            var documents = new List<object>();
            var sequence = 0;
            foreach (var group in groups)
            {
                var selectedPages = new List<ProcessedImage>();
                var noSourceText = false;
                foreach (var page in group.GetProperty("pages").EnumerateArray())
                {
                    // Each entry needs an index within the imported pages and a rotation that is a
                    // multiple of 90, so -90 and 180 pass and 45 fails. The page is cloned, so
                    // disposing the group's pages after export leaves the entries in images
                    // untouched for later groups.
                    var index = Number(page, "index", -1);
                    var rotation = Number(page, "rotation");
                    if (index < 0 || index >= images.Count || rotation % 90 != 0)
                        throw new Exception("Ungültige Seitenzuordnung.");
                    var image = images[index].Clone();
                    // Deskew measures the saved page JPEG, not the clone, and corrects only angles
                    // above 0.2 degrees by rotating the opposite way. The requested rotation is
                    // applied afterwards.
                    if (Flag(request, "deskew", true))
                    {
                        using var current = new System.Drawing.Bitmap(Within(workspace,
                            $"page-{index:D5}.jpg"));
                        var angle = SkewAngle(current);
                        if (Math.Abs(angle) > 0.2)
                            image = image.WithTransform(new NAPS2.Images.Transforms.RotationTransform(-angle), true);
                    }
                    if (rotation != 0)
                        image = image.WithTransform(new NAPS2.Images.Transforms.RotationTransform(rotation), true);
                    selectedPages.Add(image);
                    // One page without source text is enough to OCR the whole document.
                    noSourceText |= string.IsNullOrWhiteSpace(texts[index]);
                }
                // An empty group is skipped without using a sequence number, so document names
                // stay consecutive.
                if (selectedPages.Count == 0) continue;
                var output = $"document-{sequence++:D4}.pdf";
                var exporter = new PdfExporter(context);
                await exporter.Export(Within(workspace, output), selectedPages, null,
                    ocrEnabled && noSourceText
                        ? new OcrParams(ocrLanguages, OcrMode.Fast, 0) : null);
                foreach (var image in selectedPages) image.Dispose();
                // The text file is taken from the exported PDF, so it holds whatever text that PDF
                // carries.
                using var pdf = UglyToad.PdfPig.PdfDocument.Open(Within(workspace, output));
                var text = string.Join("\n\n", pdf.GetPages().Select(p => p.Text));
                var textName = output + ".txt";
                await File.WriteAllTextAsync(Within(workspace, textName), text);
                documents.Add(new { file = output, text = textName, pages = pdf.NumberOfPages });
                Emit(new { event_ = "progress", phase = "ocr", done = sequence, total = groups.Length });
            }
            // Originals are disposed only after all groups, since each group clones from them.
            foreach (var image in images) image.Dispose();
            Emit(new { event_ = "result", documents });
            return 0;
        }
        catch (Exception ex)
        {
            // Known scanner failures are recognised by exception type name and given fixed
            // messages, with the name still reported in type. Other exceptions pass their own
            // message through.
            var name = ex.GetType().Name;
            var message = name.Contains("PaperJam") ? "Papierstau. Papier prüfen; bereits erfasste Seiten bleiben erhalten."
                : name.Contains("FeederEmpty") ? "Der Einzug ist leer. Bereits erfasste Seiten bleiben erhalten."
                : name.Contains("DeviceBusy") ? "Der Scanner wird bereits verwendet. Bitte den anderen Scanvorgang beenden."
                : name.Contains("Cancelled") || name.Contains("Canceled") ? "Scan abgebrochen. Bereits erfasste Seiten bleiben erhalten."
                : ex.Message;
            Emit(new { event_ = "error", type = name, message });
            return 1;
        }
    }

    /// <summary>
    /// Samples a grid of about 200 rows by 150 columns, skipping a margin of 1/30 of each dimension
    /// on every side. A sample is dark when its mean channel value is below 210, and the page is
    /// blank when under 0.3% of samples are dark: of 30,000 samples, at most 89 may be dark. An
    /// image too small to yield samples is not blank.
    /// </summary>
    private static bool IsBlank(System.Drawing.Bitmap image)
    {
        var dark = 0;
        var total = 0;
        for (var y = image.Height / 30; y < image.Height - image.Height / 30; y += Math.Max(1, image.Height / 200))
        for (var x = image.Width / 30; x < image.Width - image.Width / 30; x += Math.Max(1, image.Width / 150))
        {
            total++;
            var color = image.GetPixel(x, y);
            if ((color.R + color.G + color.B) / 3 < 210) dark++;
        }
        return total > 0 && (double)dark / total < 0.003;
    }

    /// <summary>
    /// Estimates skew in degrees from the bottom edges of dark marks. The page is shrunk to fit
    /// 600x850 without enlarging. Inside a 10-pixel border, a pixel is kept when it is dark (mean
    /// at most 150) and the one below is light (mean above 200). Fewer than 100 such points, or
    /// more than an eighth of the area, returns 0.
    /// </summary>
    private static double SkewAngle(System.Drawing.Bitmap original)
    {
        var scale = Math.Min(1.0, Math.Min(600.0 / original.Width, 850.0 / original.Height));
        using var image = new System.Drawing.Bitmap(original,
            new System.Drawing.Size(Math.Max(1, (int)(original.Width * scale)),
                Math.Max(1, (int)(original.Height * scale))));
        var dark = new List<(int X, int Y)>();
        for (var y = 10; y < image.Height - 10; y++)
        for (var x = 10; x < image.Width - 10; x++)
        {
            var color = image.GetPixel(x, y);
            if ((color.R + color.G + color.B) / 3 > 150) continue;
            var below = image.GetPixel(x, y + 1);
            if ((below.R + below.G + below.B) / 3 > 200) dark.Add((x, y));
        }
        if (dark.Count < 100 || dark.Count > image.Width * image.Height / 8) return 0;
        var best = 0.0;
        var bestAngle = 0.0;
        var flat = 0.0;
        // Tries 41 angles from -5 to +5 in 0.25-degree steps, shifting each point by its slope
        // distance from the horizontal centre and counting it in a row bucket. The +100 offset and
        // 200 extra buckets leave room for shifts past either edge. Squaring counts rewards angles
        // that pile points into few rows: three points in one row score 9, but spread over three
        // rows only 3.
        for (var step = -20; step <= 20; step++)
        {
            var angle = step * 0.25;
            var slope = Math.Tan(angle * Math.PI / 180);
            var buckets = new int[image.Height + 200];
            foreach (var p in dark)
            {
                var y = (int)Math.Round(p.Y - slope * (p.X - image.Width / 2.0)) + 100;
                if (y >= 0 && y < buckets.Length) buckets[y]++;
            }
            var score = buckets.Sum(n => (double)n * n);
            if (step == 0) flat = score;
            if (score > best) (best, bestAngle) = (score, angle);
        }
        // A candidate is trusted only when it beats the unrotated score by more than 25%. The ±5
        // ends are also rejected, so the result lies strictly between them.
        return best > flat * 1.25 && Math.Abs(bestAngle) < 5 ? bestAngle : 0;
    }
}
