namespace PCOptimizer;

internal sealed class WingetPackageManager : IPackageManager
{
    internal WingetPackageManager(InstallLedger ledger) => throw new NotImplementedException();
    public bool Available => throw new NotImplementedException();
    public IReadOnlySet<string> InstalledIds(CancellationToken token) => throw new NotImplementedException();
    public Task<int> InstallAsync(string wingetId, CancellationToken token) => throw new NotImplementedException();
    public Task<int> UninstallAsync(string wingetId, CancellationToken token) => throw new NotImplementedException();
    public IReadOnlyList<(string SubKey, string Name)> ArpEntries() => throw new NotImplementedException();
    public IReadOnlyList<ArpRecord> ArpRecords() => throw new NotImplementedException();
    public bool UninstallStillRunning => throw new NotImplementedException();
    public bool UninstallStateUnknown => throw new NotImplementedException();
    public bool ResetUninstallLock() => throw new NotImplementedException();
}
