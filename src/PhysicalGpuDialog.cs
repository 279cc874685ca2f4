namespace PCOptimizer;

internal sealed class PhysicalGpuDialog : Form
{
    internal PhysicalGpuDialog() => throw new NotImplementedException();
    internal static string Smoke() => throw new NotImplementedException();
}
