/*
 * Locates the repository root, makes unique temporary folders and runs external programs for the
 * tests. The root is found once, by walking up from the test output folder to the first folder
 * holding the solution file.
 */
using System.Diagnostics;

namespace Suite.Tests;

internal static class Repo
{
    public static readonly string Root = FindRoot();

    // The build configuration the tests run in (Debug or Release), read from their own output path.
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    private static string FindRoot()
    {
        // If no ancestor holds the solution file, Parent eventually becomes null and the loop
        // throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Enterprise.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static string TempDir()
    {
        // A fresh GUID in "N" form keeps each folder name unique across tests and runs.
        var dir = Path.Combine(Path.GetTempPath(), "suite-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs a program with the given standard input and returns its exit code and standard output.</summary>
    public static (int Code, string Output) Run(string file, string args, string input, IDictionary<string, string>? env = null)
    {
        var info = new ProcessStartInfo(file, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var (key, value) in env ?? new Dictionary<string, string>()) info.Environment[key] = value;
        using var process = Process.Start(info)!;
        // Standard error is drained in the background so a child that fills that pipe cannot stall
        // while standard output is being read.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        // Closing input signals end of file to a program that reads until input ends.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Waits for the error drain to finish; its text is discarded.
        _ = error.Result;
        return (process.ExitCode, output);
    }
}
