namespace PCOptimizer;

internal static class GpuOperationStore
{
    internal static string Folder => throw new NotImplementedException();
    internal static int PendingCount() => throw new NotImplementedException();
    internal static string History() => throw new NotImplementedException();
}
