namespace PCOptimizer;

internal static class Hardware
{
    internal static string Describe() => throw new NotImplementedException();
}
