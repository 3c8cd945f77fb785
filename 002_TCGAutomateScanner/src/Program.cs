/*
 * Drives a TWAIN scanner through NAPS2 and reports progress to the caller as one JSON object per
 * line on standard output. Main parses --name value pairs, then either lists the devices or finds
 * a device, builds the scan options and saves each scanned page as a numbered JPEG in the output
 * directory. Ctrl+C and a background reader on standard input share one cancellation source, and
 * the finishRequested flag tells a requested finish apart from other cancellation. Exit code 1
 * means an error and 2 a feeder run that produced no pages; other outcomes return 0.
 */
using System.Text.Json;
using NAPS2.Images;
using NAPS2.Images.Gdi;
using NAPS2.Scan;

namespace TCGAutomate.Scanner;

internal static class Program
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task<int> Main(string[] args)
    {
        try
        {
            var values = ParseArguments(args);
            using var scanningContext = new ScanningContext(new GdiImageContext());
            scanningContext.SetUpWin32Worker();
            var controller = new ScanController(scanningContext);

            if (GetBoolean(values, "list-devices"))
            {
                var devices = await controller.GetDeviceList(Driver.Twain);
                WriteEvent(new
                {
                    type = "devices",
                    devices = devices.Select(device => new
                    {
                        id = device.ID,
                        name = device.Name
                    }).ToArray()
                });
                return 0;
            }

            var options = GetScannerOptions(values);
            Directory.CreateDirectory(options.OutputDirectory);

            using var cancellation = new CancellationTokenSource();
            // An int rather than a bool so that Interlocked can read and write it from both the
            // input reader task and the catch filter below.
            var finishRequested = 0;
            Console.CancelKeyPress += (_, eventArgs) =>
            {
                // Setting Cancel keeps the process alive, so the scan ends through the token and a
                // canceled event is still written.
                eventArgs.Cancel = true;
                cancellation.Cancel();
            };
            // This reader is never awaited. A trimmed, case-insensitive "finish" line sets the
            // flag and cancels the scan, while the end of input stops the reader without
            // cancelling anything.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var line = await Console.In.ReadLineAsync();
                    if (line is null)
                    {
                        break;
                    }

                    if (!string.Equals(line.Trim(), "finish", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The flag is set before Cancel so it is already 1 when the cancellation
                    // exception reaches the catch filter.
                    Interlocked.Exchange(ref finishRequested, 1);
                    cancellation.Cancel();
                    break;
                }
            });

            ScanDevice device;
            if (!string.IsNullOrWhiteSpace(options.DeviceId))
            {
                device = new ScanDevice(Driver.Twain, options.DeviceId, options.DeviceName);
            }
            else
            {
                var devices = await controller.GetDeviceList(Driver.Twain);
                // The exact case-insensitive name match is tried first, then the first name that
                // contains the text. For example, "Scanner A" matches "Scanner A (USB)" only in
                // the second pass.
                device = devices.FirstOrDefault(candidate =>
                             string.Equals(candidate.Name, options.DeviceName, StringComparison.OrdinalIgnoreCase)) ??
                         devices.FirstOrDefault(candidate =>
                             candidate.Name?.Contains(options.DeviceName, StringComparison.OrdinalIgnoreCase) == true);

                if (device is null)
                {
                    throw new InvalidOperationException(
                        $"Scanner '{options.DeviceName}' was not found. Available scanners: {string.Join(", ", devices.Select(candidate => candidate.Name))}");
                }
            }

            var scanOptions = new ScanOptions
            {
                Device = device,
                Driver = Driver.Twain,
                PaperSource = options.Duplex ? PaperSource.Duplex : PaperSource.Feeder,
                Dpi = options.Dpi,
                BitDepth = BitDepth.Color,
                AutoDeskew = !options.NativeUi && options.Deskew,
                RotateDegrees = 0,
                FlipDuplexedPages = false,
                Quality = 95,
                MaxQuality = false,
                UseNativeUI = options.NativeUi,
                DialogParent = new IntPtr(options.ParentWindow),
                TwainOptions = new TwainOptions
                {
                    Dsm = TwainDsm.Default,
                    ShowProgress = false,
                    TransferMode = TwainTransferMode.Native
                }
            };

            WriteEvent(new
            {
                type = "status",
                message = options.NativeUi ? "Native scanner dialog open" : "Scanner feeder started"
            });

            var pageNumber = 0;
            // The catch below swallows cancellation only when finish was requested, so the run
            // still reports completed. Cancellation from Ctrl+C falls through to the outer handler
            // and reports canceled.
            try
            {
                await foreach (var image in controller.Scan(scanOptions, cancellation.Token))
                {
                    pageNumber += 1;
                    // D4 pads page 7 to card-scan-0007.jpg. Past page 9999 the name grows to five
                    // digits.
                    var finalPath = Path.Combine(options.OutputDirectory, $"card-scan-{pageNumber:D4}.jpg");
                    var partialPath = Path.Combine(options.OutputDirectory, $"card-scan-{pageNumber:D4}.partial.jpg");

                    try
                    {
                        // Saving under the partial name and then moving means the final name never
                        // points at a half-written file. The image is disposed even if the save
                        // fails.
                        image.Save(partialPath);
                    }
                    finally
                    {
                        image.Dispose();
                    }

                    // overwrite replaces a file left in the directory with the same page number.
                    File.Move(partialPath, finalPath, overwrite: true);

                    WriteEvent(new
                    {
                        type = "image",
                        path = finalPath,
                        page = pageNumber
                    });

                    // Cancel stops the feeder, and break leaves the loop without waiting for an
                    // exception. A MaxImages of zero or less still stops after the first page.
                    if (pageNumber >= options.MaxImages)
                    {
                        cancellation.Cancel();
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (Interlocked.CompareExchange(ref finishRequested, 0, 0) == 1)
            {
                // Finishing was requested on standard input.
            }

            // A native dialog that is closed without scanning counts as a user cancel, not a
            // failure.
            if (options.NativeUi && pageNumber == 0)
            {
                WriteEvent(new { type = "canceled" });
                return 0;
            }

            WriteEvent(new { type = "completed", pages = pageNumber });
            // A feeder run that produces no pages returns 2.
            return pageNumber > 0 ? 0 : 2;
        }
        catch (OperationCanceledException)
        {
            WriteEvent(new { type = "canceled" });
            return 0;
        }
        catch (Exception exception)
        {
            WriteEvent(new { type = "error", message = exception.Message });
            return 1;
        }
    }

    /// <summary>
    /// Arguments are read in pairs, so ["--dpi", "300"] gives dpi = 300. An odd count or a name
    /// without "--" throws. A repeated name keeps its last value, and names are compared ignoring
    /// case.
    /// </summary>
    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < args.Length; index += 2)
        {
            if (index + 1 >= args.Length || !args[index].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("Scanner helper arguments must be provided as --name value pairs.");
            }

            values[args[index][2..]] = args[index + 1];
        }

        return values;
    }

    /// <summary>
    /// A missing or unparseable value gives false.
    /// </summary>
    private static bool GetBoolean(IReadOnlyDictionary<string, string> values, string name) =>
        values.TryGetValue(name, out var value) && bool.TryParse(value, out var parsed) && parsed;

    /// <summary>
    /// A malformed number or boolean makes Parse throw, which Main reports as an error event with
    /// exit code 1. The output path is made absolute, and parent-window defaults to 0.
    /// </summary>
    private static ScannerOptions GetScannerOptions(IReadOnlyDictionary<string, string> values)
    {
        string Required(string name)
        {
            if (!values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"Missing required argument --{name}.");
            }

            return value;
        }

        return new ScannerOptions(
            Required("device"),
            values.GetValueOrDefault("device-id"),
            Path.GetFullPath(Required("output")),
            int.Parse(Required("dpi")),
            bool.Parse(Required("duplex")),
            bool.Parse(Required("deskew")),
            int.Parse(Required("max-images")),
            GetBoolean(values, "native-ui"),
            long.Parse(values.GetValueOrDefault("parent-window", "0")));
    }

    /// <summary>
    /// Flushing after each line lets a process reading the pipe see every event as soon as it is
    /// written.
    /// </summary>
    private static void WriteEvent(object value)
    {
        Console.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
        Console.Out.Flush();
    }

    private sealed record ScannerOptions(
        string DeviceName,
        string? DeviceId,
        string OutputDirectory,
        int Dpi,
        bool Duplex,
        bool Deskew,
        int MaxImages,
        bool NativeUi,
        long ParentWindow);
}
