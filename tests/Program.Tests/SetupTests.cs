/*
 * Exercises the software-setup layer against fakes and against the test host itself. It checks the
 * view model as the main window builds it, and SoftwareSetup's planning, install and removal,
 * which turn package-manager exit codes into SetupState rows. It also checks catalog matching
 * against installed-program records, the winget manager's id and cancellation guards, the
 * file-based uninstall lock, and the driver flow's order of restore point and install. FakeManager
 * answers each call with the exit code its dictionary holds for that id, so every outcome below
 * can be traced from the codes table. The class is in the WindowsState collection, so it runs
 * alone and shares that fixture's temporary folder.
 */
using System.Text.Json;
using PCOptimizer.Presentation;
using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// Software setup and driver install: the production page as the main window creates it, the
/// install and removal outcomes, the uninstall lock, and the driver flow's restore-point rule.
/// </summary>
[Collection(WindowsState.Name)]
public sealed class SetupTests(WindowsState state)
{
    [Fact]
    public async Task SetupPageReportsWingetMissingHere()
    {
        // The expected status is looked up through the same catalog, so the assertion holds
        // whatever language the catalog returns.
        var t = new UiCatalog();
        var page = SetupViewModel.ForHost(t);
        // The scan must run before Status is read; on this host it ends at the no-winget status
        // and leaves drivers unavailable.
        await page.ScanAsync();
        Assert.Equal(t["SetupNoWinget"], page.Status);
        Assert.False(page.DriversAvailable);
    }

    /// <summary>
    /// Records every id in Calls and returns exitCodes[id], so an id missing from the dictionary
    /// throws KeyNotFoundException. InstalledIds always reports the fixed installedAfter set,
    /// compared without regard to case, whatever was installed. When arp is given, each install
    /// appends one record named after its id. Without arp, ArpRecords throws. The lock members
    /// always report no running or unknown removal.
    /// </summary>
    private sealed class FakeManager(Dictionary<string, int> exitCodes, HashSet<string> installedAfter, List<ArpRecord>? arp = null) : IPackageManager
    {
        internal readonly List<string> Calls = new();
        public bool Available => true;
        public IReadOnlySet<string> InstalledIds(CancellationToken token) => new ReadOnlyHashSet<string>(installedAfter, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cancellation is checked before the id is recorded, so a cancelled install leaves Calls
        /// and arp untouched.
        /// </summary>
        public Task<int> InstallAsync(string wingetId, CancellationToken token) { token.ThrowIfCancellationRequested(); Calls.Add(wingetId); arp?.Add(new(@"HKLM\" + wingetId, wingetId)); return Task.FromResult(exitCodes[wingetId]); }
        public Task<int> UninstallAsync(string wingetId, CancellationToken token) { Calls.Add(wingetId); return Task.FromResult(exitCodes[wingetId]); }
        public IReadOnlyList<(string SubKey, string Name)> ArpEntries() => throw new InvalidOperationException("unsupported");
        public IReadOnlyList<ArpRecord> ArpRecords() => arp?.ToArray() ?? throw new InvalidOperationException("unsupported");
        public bool UninstallStillRunning => false;
        public bool UninstallStateUnknown => false;
        public bool ResetUninstallLock() => false;
    }

    /// <summary>
    /// Builds a Tool package whose display texts are the key itself; id may be null, and gpu and
    /// detectable pass through unchanged.
    /// </summary>
    private static SetupPackage Package(string key, string? id, string? gpu = null, bool detectable = true) =>
        new(key, id, SetupCategory.Tool, key, key, "", "", gpu, null, detectable);

    /// <summary>
    /// A Progress with no handler, so every report from install or removal is discarded.
    /// </summary>
    private readonly IProgress<(SetupPackage, int, int)> quiet = new Progress<(SetupPackage, int, int)>();

    [Fact]
    public async Task InstallAndRemovalStatesFollowWingetExitCodes()
    {
        // The last argument answers false for everything, so the GPU-bound package is
        // NotForThisPc. A package with no id is Missing, an undetectable one is Unknown, and a
        // listed id is Installed.
        var plan = SoftwareSetup.Plan([Package("Gpu", "Vendor.App", "VEN_10DE"), Package("Page", null), Package("Runtime", "Microsoft.DirectX", detectable: false),
            Package("Seven", "7zip.7zip"), Package("Vc", "Microsoft.VCRedist.2015+.x64")], new ReadOnlyHashSet<string>(["7zip.7zip", "Microsoft.VCRedist.2015+.x64"], StringComparer.OrdinalIgnoreCase), _ => false);
        // The x64 runtime counts as installed only with its x86 twin.
        Assert.Equal(new[] { SetupState.NotForThisPc, SetupState.Missing, SetupState.Unknown, SetupState.Installed, SetupState.Missing }, plan.Select(r => r.State).ToArray());

        // Trace: 0 gives InstalledNow, AlreadyInstalled gives Installed, 3010 gives
        // RestartRequired and 1 gives Failed. The x64 runtime's own install returns 0, but its x86
        // twin is installed as well and returns 1603, so that row is Failed and carries 1603.
        var codes = new Dictionary<string, int> { ["a"] = 0, ["b"] = SoftwareSetup.AlreadyInstalled, ["c"] = 3010, ["d"] = 1, ["Microsoft.VCRedist.2015+.x64"] = 0, ["Microsoft.VCRedist.2015+.x86"] = 1603 };
        // The installed set is empty, so these install outcomes come from exit codes alone.
        var manager = new FakeManager(codes, []);
        var rows = await SoftwareSetup.InstallAsync(manager, [Package("A", "a"), Package("B", "b"), Package("C", "c"), Package("D", "d"), Package("Vc", "Microsoft.VCRedist.2015+.x64")], quiet, CancellationToken.None);
        Assert.Equal(new[] { SetupState.InstalledNow, SetupState.Installed, SetupState.RestartRequired, SetupState.Failed, SetupState.Failed }, rows.Select(r => r.State).ToArray());
        Assert.Equal(1603, rows[4].ExitCode);
        // Each package is given only the uninstall entries its own install created.
        var entries = new Dictionary<string, string>();
        // Each install appends its own record, yet only A (code 0) reaches the callback. C's 3010
        // and B's already-installed code produce no entry, and A's list holds only the record
        // named a.
        await SoftwareSetup.InstallAsync(new FakeManager(codes, [], []), [Package("A", "a"), Package("C", "c"), Package("B", "b")], quiet, CancellationToken.None,
            (p, id, arp) => entries[p.Key] = string.Join(",", arp.Select(r => r.Name)));
        Assert.Equal(new Dictionary<string, string> { ["A"] = "a" }, entries);

        // The factory returns a new random file name in the shared folder on every call.
        var ledger = new InstallLedger(() => Path.Combine(state.Folder, Guid.NewGuid().ToString("N") + ".json"));
        // E's removal returns WingetUninstall.UacDeclined, which the row reports as
        // PermissionDenied.
        codes["e"] = WingetUninstall.UacDeclined;
        var removal = new FakeManager(codes, ["d"]);
        // A's 0 gives Removed, C's 3010 gives RestartRequired and D's code 1 gives Failed, with d
        // still reported as installed afterwards.
        var removed = await SoftwareSetup.UninstallAsync(removal, [Package("A", "a"), Package("E", "e"), Package("C", "c"), Package("D", "d")], ledger, quiet, CancellationToken.None);
        // Exit code 0 with the id still listed afterwards is a failed removal.
        Assert.Equal(new[] { SetupState.Removed, SetupState.PermissionDenied, SetupState.RestartRequired, SetupState.Failed }, removed.Select(r => r.State).ToArray());
    }

    [Fact]
    public void InstalledProgramsMatchOnlyTheirOwnPackage()
    {
        // Single throws if the catalog holds no package, or more than one, with that key.
        SetupPackage Catalog(string key) => SetupCatalog.All.Single(p => p.Key == key);
        // A newer runtime's record, named with its version range, must not count as the older
        // package.
        var newer = ("Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.40.33810", "Microsoft Corporation");
        Assert.False(SetupCatalog.SeenInArp(Catalog("VC2013"), [newer]));
        Assert.True(SetupCatalog.SeenInArp(Catalog("VC2013"), [newer, ("Microsoft Visual C++ 2013 Redistributable (x64) - 12.0.40664", "Microsoft Corporation")]));
        // Another program of the same vendor is not the package.
        Assert.False(SetupCatalog.SeenInArp(Catalog("AcrobatReader"), [("Adobe Photoshop 2024", "Adobe Inc.")]));
        // A different product of the same publisher does not match either.
        Assert.False(SetupCatalog.SeenInArp(Catalog("IntelDsa"), [("Intel(R) Chipset Device Software", "Intel(R) Corporation")]));
        // A record matches when its display name carries the product name, even with a suffix and
        // a shorter publisher string.
        Assert.True(SetupCatalog.SeenInArp(Catalog("AcrobatReader"), [("Adobe Acrobat (64-bit)", "Adobe")]));
        Assert.True(SetupCatalog.SeenInArp(Catalog("Zoom"), [("Zoom Workplace (64-bit)", "Zoom Video Communications, Inc.")]));
    }

    [Fact]
    public async Task WingetManagerRefusesUnsafeIdsAndStartsNothingOnceCancelled()
    {
        // The real manager, whose ledger file is in the shared folder; winget is not found on this
        // host.
        var winget = new WingetPackageManager(new InstallLedger(() => Path.Combine(state.Folder, "ledger.json")));
        Assert.False(winget.Available);
        // An id holding a quote and an extra option is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => winget.InstallAsync("Bad\" --source x", CancellationToken.None));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A valid id with an already-cancelled token surfaces as OperationCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(() => winget.InstallAsync("7zip.7zip", cancelled.Token));
        // Only ids the signed ledger holds may be removed; this ledger has none.
        await Assert.ThrowsAsync<InvalidOperationException>(() => winget.UninstallAsync("7zip.7zip", CancellationToken.None));
    }

    [Fact]
    public void UninstallLockFollowsTheRecordedProcess()
    {
        var path = Path.Combine(state.Folder, "uninstall-lock.json");
        // Saves both static seams so the finally block restores them for any later test.
        var (lockPath, probe) = (RunningUninstall.LockPath, RunningUninstall.Probe);
        RunningUninstall.LockPath = () => path;
        try
        {
            // The probe must report exactly this start time for the recorded pid to count as the
            // same process.
            var started = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            // Writes a lock in the tracked-record JSON shape: kind, pid, UTC start ticks and
            // process name.
            void Lock(int pid) => File.WriteAllText(path, JsonSerializer.Serialize(new { Kind = "Tracked", Pid = pid, StartTicksUtc = started.Ticks, Name = "winget" }));
            // With no lock file at all the state is Free.
            Assert.Equal(RunningUninstall.LockState.Free, RunningUninstall.State);
            // The pid is alive, started at the recorded instant and named winget, so the lock is
            // Running.
            RunningUninstall.Probe = pid => (true, started, "winget");
            Lock(42);
            Assert.Equal(RunningUninstall.LockState.Running, RunningUninstall.State);
            // A pid now used by another process, or one that is gone, is a stale lock.
            RunningUninstall.Probe = pid => (true, started.AddSeconds(1), "winget");
            Assert.Equal(RunningUninstall.LockState.Free, RunningUninstall.State);
            // Reading a stale lock also deletes its file.
            Assert.False(File.Exists(path));
            Lock(42);
            // The probe reports the pid gone, which also frees the lock.
            RunningUninstall.Probe = pid => (false, null, "");
            Assert.Equal(RunningUninstall.LockState.Free, RunningUninstall.State);
            // An unreadable lock is uncertain, which is what offers Reset.
            File.WriteAllText(path, "{ broken");
            // A manager made after the broken write reports the lock both unknown and still
            // running; ResetUninstallLock clears it and returns true.
            var winget = new WingetPackageManager(new InstallLedger(() => Path.Combine(state.Folder, "ledger.json")));
            Assert.True(winget.UninstallStateUnknown && winget.UninstallStillRunning);
            Assert.True(winget.ResetUninstallLock());
            Assert.Equal(RunningUninstall.LockState.Free, RunningUninstall.State);
            // A removal killed at its timeout no longer holds the lock.
            var child = new TrackedProcess(System.Diagnostics.Process.Start("sleep", "30")!);
            RunningUninstall.Register(child);
            // With track true, OnTimeout throws TimeoutException and the lock is Free afterwards.
            Assert.Throws<TimeoutException>(() => RunningUninstall.OnTimeout(child, track: true));
            Assert.Equal(RunningUninstall.LockState.Free, RunningUninstall.State);
        }
        finally { (RunningUninstall.LockPath, RunningUninstall.Probe) = (lockPath, probe); }
    }

    /// <summary>
    /// Offers one display driver per given id. Install counts each call, always asks for a reboot
    /// and marks every update it is given INSTALLED.
    /// </summary>
    private sealed class FakeDrivers(params string[] offered) : IDriverSource
    {
        internal int Installs;
        public IReadOnlyList<DriverUpdate> Search() => offered.Select(id => new DriverUpdate(id, "Driver " + id, "Vendor", "Display", null)).ToArray();
        public IReadOnlyList<DriverItemResult> Install(IReadOnlyList<DriverUpdate> updates, out bool rebootRequired)
        {
            Installs++; rebootRequired = true;
            return updates.Select(u => new DriverItemResult(u.UpdateId, u.Title, "INSTALLED")).ToArray();
        }
    }

    /// <summary>
    /// Counts Ensure calls. When ready, it returns CREATED with the given time; otherwise
    /// NOT_CREATED with no time.
    /// </summary>
    private sealed class FakeRestore(bool ready) : IRestorePoints
    {
        internal int Requests;
        public RestorePointResult Ensure(string description, DateTime nowLocal) { Requests++; return new(ready, ready ? "CREATED" : "NOT_CREATED", ready ? nowLocal : null); }
    }

    [Fact]
    public void DriversInstallOnlyAfterARestorePointAndOnlyWhatIsStillOffered()
    {
        var restore = new FakeRestore(true);
        // An empty selection ends at NOTHING_SELECTED.
        Assert.Equal("NOTHING_SELECTED", DriverInstallFlow.Run([], new FakeDrivers("a"), restore, DateTime.Now).Status);
        // An id no longer offered yields a NO_LONGER_OFFERED item and NOTHING_TO_INSTALL, and no
        // restore point is requested, since Requests is still 0.
        var stale = DriverInstallFlow.Run(["gone"], new FakeDrivers("a"), restore, DateTime.Now);
        Assert.Equal(("NOTHING_TO_INSTALL", "NO_LONGER_OFFERED", 0), (stale.Status, stale.Items!.Single().Status, restore.Requests));
        var drivers = new FakeDrivers("a", "b");
        // "A" matches the offered "a" regardless of case, yet without a restore point nothing is
        // installed.
        var refused = DriverInstallFlow.Run(["A"], drivers, new FakeRestore(false), DateTime.Now);
        Assert.Equal(("RESTORE_POINT_UNAVAILABLE", 0), (refused.Status, drivers.Installs));
        // Installs reaching 1 shows the refused run made no call. The gone id's item is listed
        // before the installed one.
        var done = DriverInstallFlow.Run(["A", "gone"], drivers, restore, DateTime.Now);
        Assert.Equal(("COMPLETED", true, 1), (done.Status, done.RebootRequired, drivers.Installs));
        Assert.Equal(new[] { "NO_LONGER_OFFERED", "INSTALLED" }, done.Items!.Select(i => i.Status));
    }
}
