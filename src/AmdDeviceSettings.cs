namespace PCOptimizer;

internal sealed class AmdDeviceSettings : IGpuSettingBackend
{
    internal sealed record Card(string Pnp, string Name, string Type);

    internal AmdDeviceSettings(string pnp, string setting, PhysicalGpuTestConsent? consent = null) => throw new NotImplementedException();
    public string Identity => throw new NotImplementedException();
    public bool WriteAuthorized => throw new NotImplementedException();
    public GpuSettingState ReadFresh() => throw new NotImplementedException();
    public void ValidateDesired(GpuSettingState current, GpuSettingState desired) => throw new NotImplementedException();
    public void CompareWrite(GpuSettingState expected, GpuSettingState desired) => throw new NotImplementedException();
    internal static IReadOnlyList<Card> Discover() => throw new NotImplementedException();
    internal static IReadOnlyList<GpuFeature> InspectConflictSnapshots() => throw new NotImplementedException();
    internal static bool CompleteConflictSnapshot(string context) => throw new NotImplementedException();
}
