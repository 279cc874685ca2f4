namespace PCOptimizer;

internal static class DocumentedWindowsSettings
{
    internal static IReadOnlyList<WindowsSettingRow> Analyze(OptimizationMode mode, WindowsHost host, IWindowsSettingsStore store) => throw new NotImplementedException();
    internal static string Explain(WindowsSettingRow row) => throw new NotImplementedException();
    internal static bool IsReferencePowerPlan(string? plan) => throw new NotImplementedException();
    internal static bool Restore(PlanProof proof, IWindowsSettingsStore store) => throw new NotImplementedException();
}
