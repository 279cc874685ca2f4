namespace PCOptimizer;

internal static class ElevatedDriverJob
{
    internal static int Child(string request, string result) => throw new NotImplementedException();
    internal static Task<DriverInstallResult> LaunchAsync(IReadOnlyCollection<string> ids, CancellationToken token) => throw new NotImplementedException();
}
