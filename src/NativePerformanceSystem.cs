namespace PCOptimizer;

internal sealed class NativePerformanceSystem : IPerformanceSystem
{
    public string BlockReason => throw new NotImplementedException();
    public void RequireWritable() => throw new NotImplementedException();
    public (string, string)? GetValue(string subKey, string name) => throw new NotImplementedException();
    public void SetValue(string subKey, string name, string kind, string data) => throw new NotImplementedException();
    public void DeleteValue(string subKey, string name) => throw new NotImplementedException();
    public IGameStore Game => throw new NotImplementedException();
    public int ReadAnimation() => throw new NotImplementedException();
    public void SetAnimation(int value, bool persist) => throw new NotImplementedException();
    public (int, int, int) ReadMouse() => throw new NotImplementedException();
    public void SetMouse(int threshold1, int threshold2, int speed, bool persist) => throw new NotImplementedException();
    public Guid ActiveScheme() => throw new NotImplementedException();
    public uint ReadAcPower(Guid scheme, Guid subgroup, Guid setting) => throw new NotImplementedException();
    public void WriteAcPower(Guid scheme, Guid subgroup, Guid setting, uint value) => throw new NotImplementedException();
}
