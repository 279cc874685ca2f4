namespace PCOptimizer;

internal static class GameIdentity
{
    internal static string Capture(string game) => throw new NotImplementedException();
}
