namespace PCOptimizer;

internal static class CleanupAcceptance
{
    internal static object EnvironmentEvidence(string root) => throw new NotImplementedException();
    internal static int Run(string root, string sidecarJson) => throw new NotImplementedException();
}
