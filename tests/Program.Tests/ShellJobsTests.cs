/*
 * Runs the main window's jobs through their core methods: RestoreSessionCore choosing and ordering
 * one plan's proofs, and PrivacyStore's redacted export. It also covers PerformanceReadiness
 * findings and the saved report, and ThemePalette checked against contrast thresholds. Proof fills
 * a PlanProof with before and after values derived from its id and with a shared random PlanId, so
 * each test varies only the time, state, kind or plan it needs. Contrast is computed from hex
 * colours with the sRGB relative-luminance formula of WCAG.
 */
using System.Text.Json;
using PCOptimizer.Presentation;
using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// What the main window's session restore, export and readiness-report commands run through,
/// and the two palettes against the window's contrast rules.
/// </summary>
public sealed class ShellJobsTests
{
    /// <summary>
    /// One random plan id per run; a fresh Guid marks a proof as belonging to another plan.
    /// </summary>
    private static readonly string PlanId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Only id, kind, state, created time and plan id vary; before-id and after-id are what the
    /// export must not leak.
    /// </summary>
    private static PlanProof Proof(string id, string created, string state = "AppliedVerified", string kind = "GameMode", string? planId = null) =>
        new(id, "machine", "sid", "General", "key-" + id, kind, "", "", "", state, "before-" + id, "1", "after-" + id, "", "", created, planId ?? PlanId);

    [Fact]
    public void SessionRestoresNewestFirstAndStopsAtTheFirstFailure()
    {
        // Only c, b and a count as this plan's applied GameMode proofs. The ShaderCache proof, the
        // Restored one and the other plan's proof are left out, and the rest run newest first.
        PlanProof[] history = [Proof("a", "2026-01-01T10:00:00Z"), Proof("c", "2026-01-01T12:00:00Z"), Proof("b", "2026-01-01T11:00:00Z"),
            Proof("shader", "2026-01-01T13:00:00Z", kind: "ShaderCache"), Proof("restored", "2026-01-01T14:00:00Z", state: "Restored"),
            Proof("other", "2026-01-01T15:00:00Z", planId: Guid.NewGuid().ToString("N"))];
        var order = new List<string>();
        Assert.True(OptimizationExecutor.RestoreSessionCore(PlanId, history, p => { order.Add(p.Id); return true; }));
        Assert.Equal(["c", "b", "a"], order);

        order.Clear();
        // The callback fails on b, so the run stops there, a is never tried, and the result is
        // false.
        Assert.False(OptimizationExecutor.RestoreSessionCore(PlanId, history, p => { order.Add(p.Id); return p.Id != "b"; }));
        Assert.Equal(["c", "b"], order);
    }

    [Fact]
    public void SessionRestoreRefusesABadIdAnEmptySessionAndAnUnfinishedOne()
    {
        // Any restore call fails the test, so each refusal must come before a proof is touched.
        Func<PlanProof, bool> never = _ => throw new InvalidOperationException("nothing may be restored");
        // A plan id that is not in the expected form is an InvalidDataException.
        Assert.Throws<InvalidDataException>(() => OptimizationExecutor.RestoreSessionCore("not-a-plan", [], never));
        // A history with no proof of this plan is an IOException.
        Assert.Throws<IOException>(() => OptimizationExecutor.RestoreSessionCore(PlanId, [Proof("x", "1", planId: Guid.NewGuid().ToString("N"))], never));
        // One proof in any of these unfinished states refuses the whole session, even beside an
        // applied one.
        foreach (var state in new[] { "Prepared", "Applying", "CriticalNeedsReview", "RollbackFailed" })
            Assert.Throws<IOException>(() => OptimizationExecutor.RestoreSessionCore(PlanId, [Proof("ok", "1"), Proof("open", "2", state)], never));
    }

    [Fact]
    public void ExportedSummaryMasksTheUsersFoldersAndCarriesOnlyHashesOfStates()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The snapshot embeds the profile path and the user name, which the export must mask.
        var device = DeviceSnapshot.Empty with
        {
            Cpu = "Test CPU " + Path.Combine(profile, "cpu.txt"),
            Disks = [new DiskFact("Disk of " + Environment.UserName, "SSD", "NVMe")],
        };
        var path = PrivacyStore.ExportSummary(device, [Proof("a", "2026-01-01T10:00:00Z")]);

        Assert.Equal(DataPaths.Folder("Exports"), Path.GetDirectoryName(path));
        using var json = JsonDocument.Parse(File.ReadAllText(path));
        var summary = json.RootElement.GetProperty("summary");
        Assert.Equal("REDACTED_LOCAL_SUMMARY_NO_UPLOAD", summary.GetProperty("LocalOnly").GetString());
        // The profile prefix becomes %USERPROFILE%, and the user name in the disk name becomes an
        // ellipsis.
        Assert.Equal("Test CPU " + Path.Combine("%USERPROFILE%", "cpu.txt"), summary.GetProperty("Cpu").GetString());
        Assert.Equal("Disk of …", summary.GetProperty("Disks")[0].GetProperty("Name").GetString());
        var attempt = summary.GetProperty("Attempts")[0];
        // States travel only as OptimizationPlan.Hash of the value; neither raw before nor after
        // text appears.
        Assert.Equal(OptimizationPlan.Hash("before-a"), attempt.GetProperty("BeforeSha").GetString());
        Assert.DoesNotContain("before-a", summary.GetRawText());
        Assert.DoesNotContain("after-a", summary.GetRawText());
        Assert.Equal("NO-GO", summary.GetProperty("Rollback").GetString());
    }

    [Fact]
    public void ReadinessReportIsSavedWithItsFindings()
    {
        var text = new UiCatalog();
        // On AC with 1.5 of 16 available and 85 CPU, the power source is only OBSERVED and the
        // target plan SUITABLE, while CPU and memory need REVIEW.
        var device = DeviceSnapshot.Empty with { PowerCode = "Ac", TotalRam = 16, AvailableRam = 1.5, CpuUsage = 85, PowerPlan = AcceptedPowerPlan.Target.ToString() };
        // (true, 1) is the plan's GameMode value, which a later with-expression replaces.
        var plan = new OptimizationPlanBuilder.BuildResult([], 0, 0, 0, null, (true, 1), false, "");
        var states = PerformanceReadiness.Analyze(OptimizationMode.Gaming, device, plan, text).ToDictionary(f => f.Key, f => f.State);
        Assert.Equal("OBSERVED", states["PowerSource"]);
        Assert.Equal("SUITABLE", states["PowerPlan"]);
        Assert.Equal("REVIEW", states["CpuSample"]);
        Assert.Equal("REVIEW", states["MemorySample"]);
        Assert.Equal("SUITABLE", states["GameMode"]);

        // An empty snapshot, an impossible CPU of 120 and GameMode (false, 1) leave every finding
        // UNVERIFIED except the power plan, which is OBSERVED.
        var unknown = PerformanceReadiness.Analyze(OptimizationMode.General, DeviceSnapshot.Empty with { CpuUsage = 120 }, plan with { GameMode = (false, 1) }, text)
            .ToDictionary(f => f.Key, f => f.State);
        Assert.Equal(["UNVERIFIED", "OBSERVED", "UNVERIFIED", "UNVERIFIED", "UNVERIFIED"],
            new[] { "PowerSource", "PowerPlan", "CpuSample", "MemorySample", "GameMode" }.Select(k => unknown[k]).ToArray());

        // Writes the HTML report into the Reports folder, with a JSON file of the same name beside
        // it.
        var report = PerformanceReadiness.SaveReport(OptimizationMode.Gaming, device, plan, text);
        Assert.Equal(DataPaths.Folder("Reports"), Path.GetDirectoryName(report));
        var html = File.ReadAllText(report);
        // The HTML holds the encoded state label joined to the ReadinessBalanced text by a middle
        // dot.
        Assert.Contains(System.Net.WebUtility.HtmlEncode(text["ReadinessStateSUITABLE"] + " · " + text["ReadinessBalanced"]), html);
        Assert.True(File.Exists(Path.ChangeExtension(report, "json")));
    }

    [Theory]
    [InlineData("Dark")]
    [InlineData("Light")]
    public void PalettesMeetTheWindowsContrastAndFocusRules(string theme)
    {
        // Keys and values are parallel arrays; Zip pairs them by position.
        var values = theme == "Dark" ? ThemePalette.DarkValues : ThemePalette.LightValues;
        var palette = ThemePalette.Keys.Zip(values, (key, hex) => (key, hex)).ToDictionary(p => p.key, p => Luminance(p.hex));
        // Ratio (lighter + 0.05) / (darker + 0.05), from 1 up to 21; white (1.0) on black (0)
        // gives 1.05 / 0.05 = 21.
        double Contrast(string a, string b) => (Math.Max(palette[a], palette[b]) + .05) / (Math.Min(palette[a], palette[b]) + .05);

        foreach (var (fg, bg, min) in UiRedesignTests.ContrastPairs)
            Assert.True(Contrast(fg, bg) >= min, $"{theme} {fg} on {bg}: {Contrast(fg, bg):0.00}");
        // The ring passes on a background if either of its two colours reaches 3:1 there; its two
        // colours must also reach 3:1 against each other.
        foreach (var bg in new[] { "CanvasBrush", "SurfaceBrush", "RaisedBrush", "AccentFillBrush" })
            Assert.True(Math.Max(Contrast("FocusBrush", bg), Contrast("FocusInnerBrush", bg)) >= 3, $"{theme} focus ring on {bg}");
        Assert.True(Contrast("FocusBrush", "FocusInnerBrush") >= 3);
        // An unrecognised theme name normalises to Dark; System resolves through the given
        // light-mode check.
        Assert.Equal("Dark", ThemePalette.Normalize("Anthracite"));
        Assert.Equal(theme, ThemePalette.Resolve("System", () => theme == "Light"));
    }

    private static double Luminance(string hex)
    {
        // Converts an sRGB channel to linear: up to 0.04045 it is divided by 12.92, above that it
        // follows the 2.4 power curve.
        static double F(int v) { double x = v / 255.0; return x <= .04045 ? x / 12.92 : Math.Pow((x + .055) / 1.055, 2.4); }
        // Drops the leading # and reads six hex digits as one 24-bit number.
        var rgb = Convert.ToInt32(hex.Substring(1), 16);
        // Red is bits 16 to 23, green 8 to 15 and blue 0 to 7; the weights sum to 1. For #808080
        // each channel is 128/255 ≈ 0.502, linear ≈ 0.216, so the luminance ≈ 0.216.
        return .2126 * F(rgb >> 16 & 255) + .7152 * F(rgb >> 8 & 255) + .0722 * F(rgb & 255);
    }
}
