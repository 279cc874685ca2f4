namespace PCOptimizer;

internal static class DiskMaintenance
{
    internal static string AnalyzeSystemVolume() => throw new NotImplementedException();
}
