namespace PCOptimizer;

internal static class CleanupExecutionContext
{
    internal static CleanupIssue? Check() => throw new NotImplementedException();
    internal static void RequireSupported() => throw new NotImplementedException();
}
