/*
 * Drives each command-line mode end to end through a Cli that every test instance owns and
 * disposes, so each test starts from an empty home folder. Most modes take the path of a report
 * file as their last argument, and the test then parses that file as JSON or text. Exit codes
 * carry the verdict: 0 where the mode succeeds, and 1, 14 or 15 where it refuses.
 */
using System.Text.Json;
using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// The command-line modes, end to end through stubs/run.
/// </summary>
public sealed class CommandLineTests : IDisposable
{
    private readonly Cli cli = new();

    public void Dispose() => cli.Dispose();

    /// <summary>
    /// Writes the lines into the test's home folder and returns the full path, ready to pass as an
    /// argument.
    /// </summary>
    private string Csv(string name, IEnumerable<string> lines)
    {
        var path = cli.PathOf(name);
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void CheckCsvAcceptsTwentyFramesAndRefusesFive()
    {
        var header = new[] { "Application,ProcessID,SwapChainAddress,MsBetweenPresents" };
        // Twenty identical 16.6 ms frames pass with exit code 0. Five such frames are refused with
        // exit code 1.
        Assert.Equal(0, cli.Run("--check-csv", Csv("good.csv", header.Concat(Enumerable.Repeat("game.exe,100,0x1,16.6", 20)))));
        Assert.Equal(1, cli.Run("--check-csv", Csv("short.csv", header.Concat(Enumerable.Repeat("game.exe,100,0x1,16.6", 5)))));
    }

    [Fact]
    public void CsvInspectReportsEachProcessGroupAsEngineComputesIt()
    {
        // Sixty rows, alternating between two processes: game.exe cycles through 10, 11 and 12 ms,
        // while launcher.exe stays at 33.3 ms.
        var path = Csv("mixed.csv", new[] { "Application,ProcessID,MsBetweenPresents" }
            .Concat(Enumerable.Range(0, 30).SelectMany(i => new[] { "game.exe,100," + (10 + i % 3), "launcher.exe,200,33.3" })));
        var output = cli.PathOf("inspect.json");
        Assert.Equal(0, cli.Run("--csv-inspect", path, output));
        var written = JsonSerializer.Deserialize<FrameStats[]>(File.ReadAllText(output))!;
        // Parsing with no key throws CsvGroupChoiceException, which lists the groups. Each group
        // is then parsed in-process, and the results must equal the CLI's entries in the same
        // order.
        var groups = Assert.Throws<CsvGroupChoiceException>(() => Engine.ParseCsv(path)).Groups;
        Assert.Equal(groups.Select(g => Engine.ParseCsv(path, g.Key)), written);
        // A group label is made of Name=Value pairs joined by " | ".
        Assert.Equal(new[] { "Application=game.exe | ProcessID=100", "Application=launcher.exe | ProcessID=200" }, written.Select(w => w.Group).OrderBy(g => g));
    }

    [Fact]
    public void CsvInspectWritesAnErrorForAFileWithoutFrameTimes()
    {
        var output = cli.PathOf("inspect.txt");
        // The file has no column the parser takes as frame times, so the mode exits with 1 and
        // writes an ERROR line into the output file.
        Assert.Equal(1, cli.Run("--csv-inspect", Csv("none.csv", new[] { "Application,FrameTime", "game.exe,16" }), output));
        Assert.StartsWith("ERROR: ", File.ReadAllText(output));
    }

    [Fact]
    public void MainFormSmokePassesInTurkish()
    {
        var output = cli.PathOf("ui.txt");
        // RunIn sets LANG only for the child, so the main form is built under a Turkish locale.
        Assert.Equal(0, cli.RunIn("tr_TR.UTF-8", "--ui-smoke", output));
        Assert.StartsWith("PASS", File.ReadAllText(output));
    }

    [Fact]
    public void ProFormAuditSmokePasses()
    {
        var output = cli.PathOf("audit.txt");
        Assert.Equal(0, cli.Run("--audit-ui-smoke", output));
        // Every line the audit smoke test writes must begin with PASS.
        Assert.All(File.ReadAllLines(output), line => Assert.StartsWith("PASS", line));
    }

    [Fact]
    public void PolicyCheckReportsNoPackage()
    {
        var output = cli.PathOf("policy.json");
        // With no package identity, the report holds Restricted false and a JSON null Identity.
        Assert.Equal(0, cli.Run("--msix-policy-check", output));
        using var policy = JsonDocument.Parse(File.ReadAllText(output));
        Assert.False(policy.RootElement.GetProperty("Restricted").GetBoolean());
        Assert.Equal(JsonValueKind.Null, policy.RootElement.GetProperty("Identity").ValueKind);
    }

    [Fact]
    public void InventoryReportsMemoryAndCpuWithTheWmiFallback()
    {
        var output = cli.PathOf("inventory.txt");
        Assert.Equal(0, cli.Run("--inventory", output));
        var text = File.ReadAllText(output);
        // The patterns need a total RAM figure that does not start with 0 and a CPU figure from
        // the 500 ms sample. The processor line must show the text used when WMI is not available.
        Assert.Matches(@"RAM: [1-9][0-9.]* GB, boş: [0-9.]+ GB", text);
        Assert.Matches(@"CPU kullanımı \(500 ms sistem örneği\): [0-9.]+%", text);
        Assert.Contains("İşlemci: (WMI erişimi yok)", text);
    }

    [Fact]
    public void AcceptanceTestNeedsTheAgreement()
    {
        // In a fresh home folder, the acceptance test mode ends with exit code 14.
        Assert.Equal(14, cli.Run("--acceptance-test", cli.PathOf("acceptance.txt")));
    }

    [Fact]
    public void GpuJsonReportsEachVendorAsUnreadableHere()
    {
        var output = cli.PathOf("gpu.json");
        Assert.Equal(0, cli.Run("--gpu-json", output));
        var rows = JsonSerializer.Deserialize<GpuFeature[]>(File.ReadAllText(output))!;
        // Initialization must fail for all three vendors, in this order. With two more NotTested
        // rows and five rows in all, the report holds exactly these rows.
        Assert.Equal(new[] { "NVIDIA", "AMD", "Intel" }, rows.Where(r => r is { Feature: "Initialization", Stage: GpuStage.Failed }).Select(r => r.Vendor));
        Assert.Equal(2, rows.Count(r => r.Stage == GpuStage.NotTested));
        Assert.Equal(5, rows.Length);
    }

    [Fact]
    public void TelemetryReportsTheLibraryMissing()
    {
        var output = cli.PathOf("telemetry.txt");
        Assert.Equal(0, cli.Run("--telemetry-read", output));
        // The whole file must equal this message, with no trailing newline.
        Assert.Equal("NVIDIA NVML: İmzalı sürücü kitaplığı bulunamadı veya desteklenmiyor.", File.ReadAllText(output));
    }

    [Fact]
    public void PhysicalGpuDialogStartsWithEveryGateClosed()
    {
        var output = cli.PathOf("physical.txt");
        Assert.Equal(0, cli.Run("--physical-ui-smoke", output));
        // Exactly two lines start with PASS. Other lines in the file are allowed.
        Assert.Equal(2, File.ReadAllLines(output).Count(line => line.StartsWith("PASS")));
    }

    [Fact]
    public void DriverJobIsOffWhileRiskyFeaturesAreOff()
    {
        // The request file is never created, yet the mode must exit with 15 and leave no result
        // file.
        Assert.Equal(15, cli.Run("--setup-drivers", cli.PathOf("request.json"), cli.PathOf("result.json")));
        Assert.False(File.Exists(cli.PathOf("result.json")));
    }
}
