using System.Drawing;
using System.Reflection;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Suite.Tests;

/// <summary>Makes stand-in scanner devices in a temporary folder and runs the programs' own Main on them.</summary>
internal sealed class Devices : IDisposable
{
    public readonly string Root = Repo.TempDir();

    public Devices() => Environment.SetEnvironmentVariable("SCANNER_STANDIN_DEVICES", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SCANNER_STANDIN_DEVICES", null);
        Directory.Delete(Root, true);
    }

    /// <summary>A device with the given sources; its flatbed and feeder hold the given pages (null: a jammed sheet).</summary>
    public string Add(string driver, string id, string name, string[] sources, Bitmap?[]? flatbed = null, Bitmap?[]? feeder = null,
        string nativeUi = "scan", double secondsPerPage = 0)
    {
        var folder = Path.Combine(Root, driver, id);
        Directory.CreateDirectory(folder);
        var description = new
        {
            name, maker = "Test", model = "Model " + id, nativeUi, secondsPerPage,
            sources = sources.ToDictionary(s => s, s => new { dpi = new[] { 100, 150, 200, 300 }, colors = new[] { "Color", "Grayscale" } })
        };
        File.WriteAllText(Path.Combine(folder, "device.json"), JsonSerializer.Serialize(description));
        foreach (var (tray, pages) in new[] { ("flatbed", flatbed), ("feeder", feeder) })
        {
            Directory.CreateDirectory(Path.Combine(folder, tray));
            for (var i = 0; i < (pages?.Length ?? 0); i++)
            {
                var file = Path.Combine(folder, tray, $"sheet-{i:D2}.png");
                if (pages![i] is { } page) page.Save(file);
                else File.WriteAllText(file, "crumpled");
            }
        }
        return folder;
    }

    /// <summary>A white page of 200 x 300 pixels at 100 dpi with a few black text-like lines, tilted by the given degrees.</summary>
    public static Bitmap Page(double tilt = 0, int lines = 6)
    {
        var page = new Bitmap(200, 300);
        page.SetResolution(100, 100);
        using var g = Graphics.FromImage(page);
        g.Clear(Color.White);
        g.TranslateTransform(100, 150);
        g.RotateTransform((float)tilt);
        for (var i = 0; i < lines; i++) g.FillRectangle(Brushes.Black, -80, -120 + i * 40, 160, 6);
        return page;
    }

    /// <summary>Runs a program's Main with the arguments and standard input; returns its exit code and output lines.</summary>
    public static (int Code, List<JsonElement> Lines) RunMain(string program, TextReader? input, params string[] args)
    {
        var output = new StringWriter();
        var (oldOut, oldIn) = (Console.Out, Console.In);
        Console.SetOut(output);
        Console.SetIn(input ?? new StringReader(""));
        try
        {
            var code = (int)Assembly.Load(program).EntryPoint!.Invoke(null, [args])!;
            return (code, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetIn(oldIn);
        }
    }
}
