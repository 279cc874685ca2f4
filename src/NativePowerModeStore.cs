namespace PCOptimizer;

internal sealed class NativePowerModeStore : IPowerModeStore
{
    internal NativePowerModeStore(bool authorizedTest = false) => throw new NotImplementedException();
    public bool PhysicalAcceptance => throw new NotImplementedException();
    public bool Supported => throw new NotImplementedException();
    public bool OnAc => throw new NotImplementedException();
    public PowerModeState Read() => throw new NotImplementedException();
    public void WriteAc(Guid value) => throw new NotImplementedException();
}
