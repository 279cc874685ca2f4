namespace PCOptimizer;

/// <summary>
/// The decisions SafeCleanup.Execute records.
/// </summary>
internal static class SafeCleanupDecision
{
    internal const string Removed = "Removed";
    internal const string Skipped = "Skipped";
}
