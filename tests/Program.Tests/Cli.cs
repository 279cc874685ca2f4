/*
 * Starts stubs/run as a child process with HOME and XDG_DATA_HOME inside a per-instance folder
 * that the constructor creates and Dispose deletes. Run and RunIn quote each argument, gather
 * stdout and stderr into Output, and return the exit code.
 */
using System.Diagnostics;

namespace PCOptimizer.Tests;

/// <summary>
/// Runs the program the way a user runs it here: stubs/run as a child process, with HOME and
/// XDG_DATA_HOME in a fresh temporary folder so no real profile is touched.
/// </summary>
internal sealed class Cli : IDisposable
{
    /// <summary>
    /// Set once by the static initializer. If no ancestor folder holds stubs/run, type
    /// initialization throws, and every test that uses Cli fails.
    /// </summary>
    internal static readonly string Top = FindTop();
    /// <summary>
    /// A new GUID for each instance, so every test object gets its own folder.
    /// </summary>
    internal string Home { get; } = Path.Combine(Path.GetTempPath(), "pco-test-" + Guid.NewGuid().ToString("N"));

    internal Cli() => Directory.CreateDirectory(Home);

    internal string PathOf(string name) => Path.Combine(Home, name);

    internal int Run(params string[] args) => RunIn(null, args);

    internal int RunIn(string? lang, params string[] args)
    {
        // Each argument is wrapped in double quotes, with inner quotes escaped by a backslash. For
        // example, a b reaches the child as the single argument "a b".
        var start = new ProcessStartInfo(Path.Combine(Top, "stubs", "run"),
            string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "data");
        if (lang != null) start.EnvironmentVariables["LANG"] = lang;
        using var process = Process.Start(start)!;
        // Both pipes are drained asynchronously before the wait. A child that filled one unread
        // pipe would block and never exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After 120 seconds the child is killed, and the test fails with the arguments in the
        // exception message.
        if (!process.WaitForExit(120_000)) { process.Kill(); throw new TimeoutException(string.Join(" ", args)); }
        // stderr is appended after stdout, so lines from the two streams lose their relative
        // order.
        Output = output.Result + error.Result;
        return process.ExitCode;
    }

    internal string Output { get; private set; } = "";

    public void Dispose() => Directory.Delete(Home, true);

    private static string FindTop()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "run"))) return dir.FullName;
        throw new DirectoryNotFoundException("stubs/run");
    }
}
