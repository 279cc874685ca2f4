namespace PCOptimizer;

internal sealed class RegistryGameStore : IGameStore
{
    public (bool, int?) Read() => throw new NotImplementedException();
    public void Write(int value) => throw new NotImplementedException();
    public void Remove() => throw new NotImplementedException();
}
