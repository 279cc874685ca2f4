namespace PCOptimizer;

internal sealed class RegistryStartupStore : IStartupStore
{
    internal IEnumerable<string> Names() => throw new NotImplementedException();
    public StartupEntry Read(string name) => throw new NotImplementedException();
    public void Delete(string name) => throw new NotImplementedException();
    public void Write(StartupEntry entry) => throw new NotImplementedException();
}
