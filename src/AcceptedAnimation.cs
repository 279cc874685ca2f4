namespace PCOptimizer;

internal static class AcceptedAnimation
{
    internal static PlanAction? Preview(OptimizationMode mode) => throw new NotImplementedException();
    internal static bool Restore(PlanProof proof) => throw new NotImplementedException();
}
