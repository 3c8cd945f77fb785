/*
 * Drives NAPS2 scanning from the command line and reports each result as a JSON line on standard
 * output. Main reads the first argument as the command ('list', 'scan' or 'capabilities') and
 * parses the remaining '--key value' tokens into a case-insensitive dictionary. Each command
 * creates and disposes its own ScanningContext and asks a ScanController for the devices on the
 * chosen driver. It then lists those devices, scans pages and exports them, or reports one
 * device's capabilities. Failures, including thrown exceptions, print an object with success false
 * and exit with 1, while success exits with 0.
 */
using System.Text.Json;
using NAPS2.Images;
using NAPS2.Pdf;
using NAPS2.Scan;

namespace Raldelor.Naps2ScanHelper;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            if (args.Length == 0)
            {
                return Fail("No command given. Use 'list', 'scan' or 'capabilities'.");
            }

            // The command is lowercased, so 'SCAN' works as well, and option parsing starts after
            // it at index 1.
            var command = args[0].ToLowerInvariant();
            var opts = ParseArgs(args, 1);

            return command switch
            {
                "list" => await ListDevices(opts),
                "scan" => await Scan(opts),
                "capabilities" => await Capabilities(opts),
                _ => Fail($"Unknown command: {command}")
            };
        }
        catch (Exception ex)
        {
            // Exceptions thrown by any command end up here, so the caller still gets a JSON error
            // and exit code 1 instead of an unhandled crash.
            return Fail(DescribeException(ex));
        }
    }

    /// <summary>
    /// Walks the InnerException chain from the outermost exception inward. For example, an
    /// InvalidOperationException "a" wrapping an IOException "b" gives "InvalidOperationException:
    /// a | IOException: b".
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        var messages = new List<string>();
        var current = ex;
        while (current != null)
        {
            messages.Add($"{current.GetType().Name}: {current.Message}");
            current = current.InnerException;
        }
        return string.Join(" | ", messages);
    }

    private static async Task<int> ListDevices(Dictionary<string, string> opts)
    {
        var driver = ParseDriver(opts.GetValueOrDefault("driver"));
        using var context = CreateScanningContext();
        var controller = new ScanController(context);
        var devices = await controller.GetDeviceList(driver);
        // The driver field is the name of the parsed enum value, so running without --driver
        // reports "Default" for every device.
        var payload = devices.Select(d => new DeviceInfo(d.ID, d.Name, driver.ToString())).ToList();
        WriteJson(new { success = true, devices = payload });
        return 0;
    }

    private static async Task<int> Scan(Dictionary<string, string> opts)
    {
        // A missing --output-dir throws here, and Main turns that into the JSON error.
        var outputDir = opts.GetValueOrDefault("output-dir")
            ?? throw new ArgumentException("--output-dir is required");
        var basename = opts.GetValueOrDefault("basename") ?? "scan";
        // Any format other than "pdf" or "png" falls through to JPEG output in the else branch
        // below.
        var format = opts.GetValueOrDefault("format")?.ToLowerInvariant() ?? "pdf";
        var driver = ParseDriver(opts.GetValueOrDefault("driver"));

        Directory.CreateDirectory(outputDir);

        using var context = CreateScanningContext();
        var controller = new ScanController(context);

        // Resolve the requested device (by id) or fall back to the first one listed.
        var devices = await controller.GetDeviceList(driver);
        if (devices.Count == 0)
        {
            return Fail("No scanner devices found for the selected driver.");
        }

        // Without --device-id the first listed device is used. With an id that matches nothing,
        // FirstOrDefault gives null and the command fails below.
        string? deviceId = opts.GetValueOrDefault("device-id");
        var device = deviceId != null
            ? devices.FirstOrDefault(d => d.ID == deviceId)
            : devices.First();
        if (device == null)
        {
            return Fail($"Scanner with id '{deviceId}' was not found.");
        }

        // Dpi falls back to 300 when the option is missing or not an integer. Native UI depends
        // only on the key being present, so even '--native-ui false' turns it on.
        var scanOptions = new ScanOptions
        {
            Device = device,
            Driver = driver,
            PaperSource = ParseSource(opts.GetValueOrDefault("source")),
            Dpi = ParseInt(opts.GetValueOrDefault("dpi"), 300),
            UseNativeUI = opts.ContainsKey("native-ui")
        };

        var colorValue = opts.GetValueOrDefault("color");
        // An unrecognised or missing colour value leaves BitDepth at whatever ScanOptions sets by
        // default.
        var bitDepth = ParseBitDepth(colorValue);
        if (bitDepth.HasValue)
        {
            scanOptions.BitDepth = bitDepth.Value;
        }

        var images = new List<ProcessedImage>();
        // All pages are collected before any file is written, so an exception during the scan
        // leaves no output files.
        await foreach (var image in controller.Scan(scanOptions))
        {
            images.Add(image);
        }

        if (images.Count == 0)
        {
            return Fail("Scanning produced no pages.");
        }

        var outputPaths = new List<string>();

        if (format == "pdf")
        {
            var pdfPath = Path.Combine(outputDir, $"{basename}.pdf");
            var exporter = new PdfExporter(context);
            await exporter.Export(pdfPath, images);
            outputPaths.Add(pdfPath);
        }
        else
        {
            var extension = format == "png" ? "png" : "jpg";
            var imageFormat = format == "png" ? ImageFileFormat.Png : ImageFileFormat.Jpeg;
            // -1 marks quality as not given. It is applied only to JPEG and only when it is zero
            // or more: '--format jpg --quality 85' passes 85, while '--format png --quality 85'
            // ignores it.
            int quality = ParseInt(opts.GetValueOrDefault("quality"), -1);
            ImageSaveOptions? saveOptions = format != "png" && quality >= 0
                ? new ImageSaveOptions { Quality = quality }
                : null;

            int pageIndex = 1;
            foreach (var image in images)
            {
                // Pages are numbered from 1, so a two-page JPEG scan with the default basename
                // gives scan-1.jpg and scan-2.jpg.
                var outputPath = Path.Combine(outputDir, $"{basename}-{pageIndex}.{extension}");
                if (saveOptions != null)
                {
                    image.Save(outputPath, imageFormat, saveOptions);
                }
                else
                {
                    image.Save(outputPath, imageFormat);
                }
                outputPaths.Add(outputPath);
                pageIndex++;
            }
        }

        WriteJson(new { success = true, files = outputPaths });
        return 0;
    }

    private static async Task<int> Capabilities(Dictionary<string, string> opts)
    {
        var driver = ParseDriver(opts.GetValueOrDefault("driver"));
        using var context = CreateScanningContext();
        var controller = new ScanController(context);
        var devices = await controller.GetDeviceList(driver);
        if (devices.Count == 0)
        {
            return Fail("No scanner devices found for the selected driver.");
        }

        string? deviceId = opts.GetValueOrDefault("device-id");
        var device = deviceId != null
            ? devices.FirstOrDefault(d => d.ID == deviceId)
            : devices.First();
        if (device == null)
        {
            return Fail($"Scanner with id '{deviceId}' was not found.");
        }

        var caps = await controller.GetCaps(device);
        WriteJson(new
        {
            success = true,
            device = new
            {
                id = device.ID,
                name = device.Name,
                driver = driver.ToString()
            },
            sources = new
            {
                flatbed = DescribeSource(caps.PaperSourceCaps?.SupportsFlatbed, caps.FlatbedCaps),
                feeder = DescribeSource(caps.PaperSourceCaps?.SupportsFeeder, caps.FeederCaps),
                duplex = DescribeSource(caps.PaperSourceCaps?.SupportsDuplex, caps.DuplexCaps)
            },
            metadata = caps.MetadataCaps == null ? null : new
            {
                manufacturer = caps.MetadataCaps.Manufacturer,
                model = caps.MetadataCaps.Model
            }
        });

        return 0;
    }

    /// <summary>
    /// Reports supported as false when the paper-source caps are missing. When that source's caps
    /// are missing, dpi and the three colour flags serialize as JSON null.
    /// </summary>
    private static object DescribeSource(bool? supported, PerSourceCaps? caps)
    {
        var dpiCaps = caps?.DpiCaps?.Values;
        return new
        {
            supported = supported ?? false,
            dpi = dpiCaps?.ToArray(),
            colors = caps?.BitDepthCaps?.SupportsColor,
            grayscale = caps?.BitDepthCaps?.SupportsGrayscale,
            blackAndWhite = caps?.BitDepthCaps?.SupportsBlackAndWhite
        };
    }

    private static ScanningContext CreateScanningContext()
    {
        // Every command builds its context this way, on the GDI image context with the Win32
        // worker set up before any device call.
        var context = new ScanningContext(new NAPS2.Images.Gdi.GdiImageContext());
        context.SetUpWin32Worker();
        return context;
    }

    /// <summary>
    /// Tokens without a leading '--' are skipped unless they are taken as a value. A key that is
    /// followed by another '--' token, or that comes last, gets "true". A repeated key keeps its
    /// last value, so '--dpi 600 --native-ui --dpi 200' gives dpi=200 and native-ui=true. A value
    /// like '-1' is still taken, because only '--' marks a key.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args, int start)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = start; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--"))
            {
                continue;
            }
            var key = args[i].Substring(2);
            string value = "true";
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
            {
                value = args[++i];
            }
            result[key] = value;
        }
        return result;
    }

    private static Driver ParseDriver(string? value)
    {
        // A missing or unknown driver name maps to Driver.Default, with no error.
        return value?.ToLowerInvariant() switch
        {
            "twain" => Driver.Twain,
            "wia" => Driver.Wia,
            "escl" => Driver.Escl,
            "sane" => Driver.Sane,
            "apple" => Driver.Apple,
            _ => Driver.Default
        };
    }

    private static PaperSource ParseSource(string? value)
    {
        // A missing or unknown source maps to PaperSource.Auto.
        return value?.ToLowerInvariant() switch
        {
            "feeder" => PaperSource.Feeder,
            "duplex" => PaperSource.Duplex,
            "flatbed" => PaperSource.Flatbed,
            _ => PaperSource.Auto
        };
    }

    private static BitDepth? ParseBitDepth(string? value)
    {
        // Several spellings map to each depth after lowercasing. Anything else returns null, so
        // the caller leaves the bit depth unset.
        return value?.ToLowerInvariant() switch
        {
            "rgb" or "color" or "kleur" or "colour" => BitDepth.Color,
            "grijs" or "gray" or "grey" or "grayscale" or "greyscale" => BitDepth.Grayscale,
            "bw" or "zw" or "blackwhite" or "black-white" => BitDepth.BlackAndWhite,
            _ => null
        };
    }

    private static int ParseInt(string? value, int fallback)
    {
        // int.TryParse returns false for null, so a missing option also yields the fallback.
        return int.TryParse(value, out var parsed) ? parsed : fallback;
    }

    private static void WriteJson(object payload)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(payload));
    }

    private static int Fail(string message)
    {
        // Prints the error object and returns exit code 1, so callers can return Fail(...)
        // directly.
        WriteJson(new { success = false, error = message });
        return 1;
    }

    /// <summary>
    /// The lowercase parameter names become the JSON keys id, name and driver, because the default
    /// serializer keeps property names as declared.
    /// </summary>
    private record DeviceInfo(string id, string name, string driver);
}
