namespace PCOptimizer;

internal sealed class NativeWindowsSettings : IWindowsSettingsStore
{
    /// <summary>
    /// Like the GamingAcceptance flags, a build constant: the legacy Windows writes (Game Mode
    /// through Engine.Apply, startup entries through DisableVerified, the optional Windows rows)
    /// have no physical apply/readback/restore acceptance in this build, so they stay locked.
    /// </summary>
    public bool PhysicalAcceptance => false;
    public bool Supported(string key) => throw new NotImplementedException();
    public string Read(string key) => throw new NotImplementedException();
    public void Write(string key, string value) => throw new NotImplementedException();
}
