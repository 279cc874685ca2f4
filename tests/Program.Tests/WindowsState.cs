using Microsoft.Win32;
using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// Tests that share the agreement record and the (test host's own) registry run one at a time.
/// Each records the agreement through UserAgreement's own seam in a temporary folder.
/// </summary>
[CollectionDefinition(Name)]
public sealed class WindowsState : ICollectionFixture<WindowsState>, IDisposable
{
    internal const string Name = "Windows state";
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "pco-state-" + Guid.NewGuid().ToString("N"));

    public WindowsState()
    {
        Directory.CreateDirectory(Folder);
        UserAgreement.StorePathOverride = Path.Combine(Folder, "agreement.json");
        UserAgreement.Record(UserAgreement.CurrentAppVersion);
    }

    public void Dispose()
    {
        UserAgreement.StorePathOverride = null;
        Registry.CurrentUser.DeleteSubKeyTree(RunKey, false);
        Registry.CurrentUser.OpenSubKey(Engine.GameKey, true)?.DeleteValue("AutoGameModeEnabled", false);
        Directory.Delete(Folder, true);
    }
}
