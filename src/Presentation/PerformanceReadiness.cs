/*
 * Builds a readiness check from the mode, a device snapshot and a built plan. Analyze turns each
 * area into a finding with a state label and a localized message, in a fixed order. Render joins
 * the findings, and SaveReport wraps them with the mode name, the NVIDIA review and closing notes
 * for Engine.Report.
 */
namespace PCOptimizer.Presentation;

internal static class PerformanceReadiness {
  /// <summary>
  /// Custom gets its own heading here, while Analyze gives it the General scope text.
  /// </summary>
  internal static string SaveReport(OptimizationMode mode, DeviceSnapshot device, OptimizationPlanBuilder.BuildResult plan, UiCatalog text) {
    var findings = Analyze(mode, device, plan, text);
    return Engine.Report(
      text["ReadinessTitle"],
      (mode == OptimizationMode.Gaming ? text["Gaming"] : mode == OptimizationMode.Custom ? text["CustomProfile"] : text["General"])
        + "\n\n" + Render(findings, text)
        + "\n\n" + text["UnifiedNvidia"] + "\n" + NvidiaReview.Render(mode, device, text)
        + "\n\n" + text["ObservationNotBackup"]
        + "\n" + text["PerformanceNote"]);
  }

  internal static ReadinessFinding[] Analyze(OptimizationMode mode, DeviceSnapshot device, OptimizationPlanBuilder.BuildResult plan, UiCatalog text) {
    var rows = new List<ReadinessFinding>();
    Add("Scope", "OBSERVED", text[mode == OptimizationMode.Gaming ? "ReadinessGaming" : "ReadinessGeneral"]);
    Add("PowerSource", device.PowerCode == "Unknown" ? "UNVERIFIED" : "OBSERVED",
      text[device.PowerCode switch { "Ac" => "ReadinessAc", "Battery" => "ReadinessBattery", _ => "ReadinessPowerUnknown" }]);
    // Only a plan GUID that parses and equals AcceptedPowerPlan.Target is SUITABLE; otherwise a
    // pending PowerPlan action makes it OPTIONAL.
    var balanced = Guid.TryParse(device.PowerPlan, out var activePlan) && activePlan == AcceptedPowerPlan.Target;
    Add("PowerPlan", balanced ? "SUITABLE" : plan.Actions.Any(a => a.Kind == "PowerPlan") ? "OPTIONAL" : "OBSERVED",
      text[balanced ? "ReadinessBalanced" : plan.Actions.Any(a => a.Kind == "PowerPlan") ? "ReadinessPowerOptional" : "ReadinessPowerRetained"]);
    var cpuOk = device.CpuUsage is >= 0 and <= 100;
    // Usage outside 0 to 100 is UNVERIFIED; 80 or more is REVIEW, so 85 gives ReadinessCpuBusy
    // with 85.
    Add("CpuSample", cpuOk ? device.CpuUsage >= 80 ? "REVIEW" : "OBSERVED" : "UNVERIFIED", cpuOk ? text.Get(device.CpuUsage >= 80 ? "ReadinessCpuBusy" : "ReadinessCpuObserved", device.CpuUsage) : text["ReadinessCpuUnknown"]);
    // Both values must be finite, the total positive and the available amount within it before
    // dividing. Under 10% free is REVIEW, so 1.5 of 16 (9.4%) counts as low.
    var ramOk = double.IsFinite(device.TotalRam) && double.IsFinite(device.AvailableRam) && device.TotalRam > 0 && device.AvailableRam >= 0 && device.AvailableRam <= device.TotalRam;
    Add("MemorySample", !ramOk ? "UNVERIFIED" : device.AvailableRam / device.TotalRam < .1 ? "REVIEW" : "OBSERVED", !ramOk ? text["ReadinessRamUnknown"] : text.Get(device.AvailableRam / device.TotalRam < .1 ? "ReadinessRamLow" : "ReadinessRamObserved", device.AvailableRam, device.TotalRam));
    var enabled = plan.Actions.Count(a => a.Kind == "VerifiedStartup");
    Add("Startup", enabled > 0 ? "OPTIONAL" : "OBSERVED",
      text.Get("ReadinessStartup", enabled));
    var cleanupCount = plan.Actions.Count(a => a.Kind == "Cleanup");
    Add(
      "Cleanup",
      plan.WorkloadRunning ? "DEFERRED" : plan.ScanIssue != null ? "UNVERIFIED" : cleanupCount > 0 ? "OPTIONAL" : "OBSERVED",
      plan.WorkloadRunning ? text["ReadinessWorkload"] : plan.ScanIssue?.Describe(text.Turkish) ?? text.Get("ReadinessCleanup", cleanupCount));
    Add("GameMode", plan.GameMode is (true, 1) ? "SUITABLE" : "UNVERIFIED",
      text[plan.GameMode is (true, 1) ? "GameModeEnabled" : "ReadinessGameModeUnknown"]);
    Add("DriverAndSensors", "READ_ONLY", text["ReadinessDrivers"]);
    return rows.ToArray();
    void Add(string key, string state, string message) => rows.Add(new ReadinessFinding(key, state, message));
  }

  /// <summary>
  /// Blank lines separate the findings, and each one is prefixed by its state's catalog label.
  /// </summary>
  internal static string Render(IEnumerable<ReadinessFinding> findings, UiCatalog text) => string.Join(Environment.NewLine + Environment.NewLine, findings.Select(row => text["ReadinessState" + row.State] + " · " + row.Message));
}
