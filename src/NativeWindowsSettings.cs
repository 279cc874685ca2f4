namespace PCOptimizer;

internal sealed class NativeWindowsSettings : IWindowsSettingsStore
{
    public bool PhysicalAcceptance => throw new NotImplementedException();
    public bool Supported(string key) => throw new NotImplementedException();
    public string Read(string key) => throw new NotImplementedException();
    public void Write(string key, string value) => throw new NotImplementedException();
}
