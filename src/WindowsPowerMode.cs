namespace PCOptimizer;

internal static class WindowsPowerMode
{
    internal static PowerModeDecision Analyze(OptimizationMode mode, IPowerModeStore store) => throw new NotImplementedException();
    internal static PlanAction ActionFor(PowerModeDecision decision, IPowerModeStore store) => throw new NotImplementedException();
    internal static bool Restore(PlanProof proof, IPowerModeStore store) => throw new NotImplementedException();
    internal static string Label(Guid overlay, bool tr) => throw new NotImplementedException();
    internal static PowerModeState? Decode(string json) => throw new NotImplementedException();
    internal static string Describe(PowerModeDecision decision, bool tr) => throw new NotImplementedException();
}
