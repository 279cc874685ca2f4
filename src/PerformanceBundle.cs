namespace PCOptimizer;

internal static class PerformanceBundle
{
    internal static IEnumerable<string> PhysicalAliases(string key) => throw new NotImplementedException();
    internal static PlanRun RunEach(IReadOnlyList<PlanAction> actions, Func<PlanAction, PlanRun> run, CancellationToken token) => throw new NotImplementedException();
    internal static bool Restore(PlanProof proof, IPerformanceSystem? system) => throw new NotImplementedException();
    internal static string Describe(string value, bool tr, string? key) => throw new NotImplementedException();
    internal static IReadOnlyList<PerfRow> AddToGamingPlan(OptimizationMode mode, IPerformanceSystem system, ISet<string> ownedKeys, List<PlanAction> actions) => throw new NotImplementedException();
}
