namespace PCOptimizer;

internal static class CleanupDiagnostics
{
    internal static CleanupIssue Native(string stage, int error) => throw new NotImplementedException();
    internal static CleanupIssue FromException(string stage, Exception exception, string fallbackCode = "IO_FAILURE") => throw new NotImplementedException();
}
