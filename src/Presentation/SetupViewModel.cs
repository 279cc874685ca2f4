/*
 * Drives the software setup page. It scans a package manager for installed catalog packages and
 * preselects recommended missing ones. After a confirmation callback it installs them or removes
 * ledger-recorded ones, and it scans and installs driver updates on a separate track. Every
 * long-running operation goes through Guard, which sets Busy, owns the one CancellationTokenSource
 * that CancelCommand fires, and turns expected exceptions into status text. All commands sit in
 * one list that RefreshCommands re-evaluates whenever Busy, a row's tick or the Removable list
 * changes. The install ledger links install and removal: installs record only packages that were
 * not already installed, and the Remove list is built only from ledger entries the catalog still
 * knows.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace PCOptimizer.Presentation;

/// <summary>Software setup page: curated install, removal of this app's own installs, driver scan/install.
/// Install and uninstall never run in Restricted mode.</summary>
internal sealed class SetupViewModel : Notify
{
    /// <summary>
    /// Supplies availability, installed ids and ARP records. Its two uninstall flags gate the
    /// install, remove and lock-reset commands and the status text.
    /// </summary>
    private readonly IPackageManager manager;
    /// <summary>
    /// Receives a catalog GpuPci string. ScanAsync treats a ManagementException thrown from it as
    /// "GPU present".
    /// </summary>
    private readonly Func<string, bool> hasGpu;
    private readonly IDriverSource drivers;
    /// <summary>
    /// Takes the ticked update ids and a token. The returned Items, RestorePoint, RebootRequired
    /// and Status feed the row statuses, the change log and DriverStatus.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>, CancellationToken, Task<DriverInstallResult>> installDrivers;
    /// <summary>
    /// A false return leaves the row state alone and shows SetupBrowserFailed instead.
    /// </summary>
    private readonly Func<string, bool> openUrl;
    /// <summary>
    /// Non-null only while Guard is running work, which is what CancelCommand's CanExecute checks.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Checked in the CanExecute of each mutating command and again at the top of each mutating
    /// method, so a direct call is refused as well.
    /// </summary>
    private readonly bool restricted;
    private readonly InstallLedger ledger;

    /// <summary>
    /// Text catalog for the page. Its PropertyChanged re-renders every row and both status lines in
    /// the current language.
    /// </summary>
    public UiCatalog T { get; }

    /// <summary>The page must know nothing about the ledger FILE: this answers "is there anything the ledger says
    /// this app may remove".</summary>
    public bool HasRemovable => Removable.Count > 0;

    /// <summary>
    /// One row per SetupCatalog.All entry, created once in the constructor. Scans and installs only
    /// change row states.
    /// </summary>
    public ObservableCollection<SetupRow> Rows { get; } = [];
    public ObservableCollection<DriverRow> Drivers { get; } = [];
    public ObservableCollection<PackRow> Packs { get; } = [];
    /// <summary>
    /// Rebuilt from the ledger by RefreshRemovable, or by SeedForTests.
    /// </summary>
    public ObservableCollection<RemoveRow> Removable { get; } = [];

    /// <summary>Returns true only if the operator explicitly agreed. Fails closed: a missing / disconnected
    /// handler never agrees.</summary>
    internal Func<string, string, string, Task<bool>> Confirm { get; set; } = (_, _, _) => Task.FromResult(false);

    public UiCommand ScanCommand { get; }
    public UiCommand SelectMissingCommand { get; }
    public UiCommand InstallCommand { get; }
    public UiCommand CancelCommand { get; }
    public UiCommand OpenOfficialCommand { get; }
    public UiCommand SelectPackCommand { get; }
    public UiCommand RemoveCommand { get; }
    public UiCommand ResetLockCommand { get; }
    /// <summary>
    /// Raised from RefreshCommands so the binding follows the same refresh points as the commands.
    /// </summary>
    public bool HasLockProblem => manager.UninstallStateUnknown;
    public UiCommand DriverScanCommand { get; }
    public UiCommand DriverInstallCommand { get; }
    /// <summary>
    /// Read from the global RiskyFeatures switch. This class never raises a change for it.
    /// </summary>
    public bool DriversAvailable => RiskyFeatures.Enabled;

    /// <summary>
    /// When Set reports a change, every command is re-evaluated so each CanExecute sees the new
    /// Busy value.
    /// </summary>
    public bool Busy { get => busy; private set { if (Set(ref busy, value)) RefreshCommands(); } }
    public string Status { get => status; private set => Set(ref status, value); }
    public string DriverStatus { get => driverStatus; private set => Set(ref driverStatus, value); }
    /// <summary>
    /// Raised explicitly after a driver scan, because Drivers is rebuilt in place.
    /// </summary>
    public bool HasDrivers => Drivers.Count > 0;

    internal SetupViewModel(UiCatalog t, IPackageManager manager, Func<string, bool> hasGpu, IDriverSource drivers,
        Func<IReadOnlyCollection<string>, CancellationToken, Task<DriverInstallResult>> installDrivers,
        Func<string, bool> openUrl, bool restricted = false, InstallLedger? ledger = null)
    {
        // A fresh temp-directory file name per instance, so instances built without a ledger do
        // not share one file.
        var scratch = Path.Combine(System.IO.Path.GetTempPath(),
            "pco-test-ledger-" + Guid.NewGuid().ToString("N") + ".json");
        T = t;
        this.ledger = ledger ?? new InstallLedger(() => scratch);
        this.manager = manager;
        this.hasGpu = hasGpu;
        this.drivers = drivers;
        this.installDrivers = installDrivers;
        this.openUrl = openUrl;
        this.restricted = restricted;

        // Later code finds rows with Rows.Single by key, which throws when a key is absent or
        // appears twice. Catalog keys must therefore be unique.
        foreach (var package in SetupCatalog.All) Rows.Add(new SetupRow(t, package));
        foreach (var pack in SetupCatalog.Packs) Packs.Add(new PackRow(t, pack));

        var all = new List<UiCommand>();
        // Each command is registered in the list, so RefreshCommands reaches every command created
        // here.
        UiCommand Command(Action<object?> run, Func<object?, bool>? can = null) { var c = new UiCommand(run, can); all.Add(c); return c; }

        ScanCommand = Command(async _ => await ScanAsync(), _ => !Busy);
        // Offered only after a scan has set the row states that SelectMissing reads.
        SelectMissingCommand = Command(_ => SelectMissing(), _ => !Busy && scanned);
        InstallCommand = Command(async _ => await InstallAsync(),
            _ => !restricted && !Busy && !manager.UninstallStillRunning && Rows.Any(r => r.IsSelected));
        CancelCommand = Command(_ => cancellation?.Cancel(), _ => Busy && cancellation is not null);
        OpenOfficialCommand = Command(p => OpenOfficial(p?.ToString()), _ => !Busy);
        // May start a scan first, so it is disabled while Busy like the scan itself.
        SelectPackCommand = Command(async p => await SelectPackAsync(p?.ToString()), _ => !Busy);
        RemoveCommand = Command(async _ => await RemoveAsync(),
            _ => !restricted && !Busy && !manager.UninstallStillRunning && Removable.Any(r => r.IsSelected));
        ResetLockCommand = Command(async _ => await ResetLockAsync(),
            _ => !restricted && !Busy && manager.UninstallStateUnknown);
        DriverScanCommand = Command(async _ => await ScanDriversAsync(), _ => DriversAvailable && !Busy);
        DriverInstallCommand = Command(async _ => await InstallDriversAsync(),
            _ => DriversAvailable && !restricted && !Busy && Drivers.Any(d => d.IsSelected));
        // Assigned once every command exists; the row and catalog handlers below call
        // RefreshCommands, which walks this list.
        commands = all;

        foreach (var row in Rows) row.PropertyChanged += (_, _) => RefreshCommands();
        // A language switch rewrites every row's text and both status lines.
        t.PropertyChanged += (_, _) => { foreach (var row in Rows) row.Refresh(); foreach (var pack in Packs) pack.Refresh(); foreach (var row in Removable) row.Refresh(); foreach (var row in Drivers) row.Refresh(); RefreshText(); };
        // The backing fields are written directly. A possibly still-running earlier uninstall then
        // replaces the not-scanned text.
        status = t["SetupNotScanned"];
        driverStatus = t["DriverNotScanned"];
        if (manager.UninstallStillRunning) status = StillRunningText("");
    }

    private readonly IReadOnlyList<UiCommand> commands;
    /// <summary>
    /// Results is null after a scan and set after an install run. RefreshText uses this to choose
    /// between the scan summary and the run summary.
    /// </summary>
    private SetupSummary? summary;
    /// <summary>
    /// Cleared by each driver scan so RefreshText shows the found count, not the previous run's
    /// outcome.
    /// </summary>
    private DriverInstallResult? lastDriverResult;
    /// <summary>
    /// Set by RecordChange and reset at the start of each mutating operation, which then appends
    /// ChangeLogFailed to its status.
    /// </summary>
    private bool logFailed;
    private sealed record SetupSummary(int Installed, int Missing, IReadOnlyList<SetupPlanRow>? Results);

    private bool busy, scanned, driversScanned;
    private string status = "", driverStatus = "";

    /// <summary>
    /// The same InstallLedger.Default instance is handed to both the package manager and this view
    /// model. Restricted mode comes from PackageSafety.Restricted.
    /// </summary>
    internal static SetupViewModel ForHost(UiCatalog t)
    {
        var ledger = InstallLedger.Default;
        return new SetupViewModel(t, new WingetPackageManager(ledger),
            pci => GpuAdapters.Devices(pci).Length > 0,
            new WindowsUpdateDrivers(), ElevatedDriverJob.LaunchAsync, OpenInBrowser,
            PackageSafety.Restricted, ledger);
    }

    /// <summary>Render-only state: a package manager that is not available and a host check that finds no GPU.</summary>
    internal static SetupViewModel ForFixture(UiCatalog t, bool restricted = false) => new(t,
        new UnavailablePackageManager(), _ => false, new EmptyDriverSource(),
        (_, _) => Task.FromResult(new DriverInstallResult("NOT_STARTED", null, Array.Empty<DriverItemResult>(), false)),
        _ => false, restricted);

    /// <summary>Test input only: stands the page up in a given scanned state WITHOUT asking a package manager
    /// anything. The whole point of this seam is that no test may install or remove a package.</summary>
    /// <param name="removableKeys">Keys the (fake) winget result still lists, so they may keep their Remove checkbox.</param>
    internal void SeedForTests(IReadOnlyDictionary<string, SetupState> states, IEnumerable<string>? removableKeys = null)
    {
        // Sets the given states, marks the page scanned, applies the default selection, then
        // builds Removable from the given keys instead of the ledger. An unknown key makes Single
        // throw.
        foreach (var (key, state) in states) Rows.Single(r => r.Key == key).State = state;
        scanned = true;
        SelectMissing();
        Removable.Clear();
        foreach (var key in removableKeys ?? Array.Empty<string>())
            Removable.Add(new RemoveRow(T, Rows.Single(r => r.Key == key).Package));
        Changed(nameof(HasRemovable));
        RefreshText();
        RefreshCommands();
    }

    /// <summary>
    /// Also raises HasLockProblem, since lock state can change whenever commands need
    /// re-evaluating.
    /// </summary>
    private void RefreshCommands() { foreach (var command in commands) command.Refresh(); Changed(nameof(HasLockProblem)); }

    internal async Task ScanAsync()
    {
        // With no package manager, scanned stays false and Guard is never entered.
        if (!manager.Available) { Status = T["SetupNoWinget"]; return; }

        await Guard(async token =>
        {
            Status = T["SetupScanning"];
            // The listing runs on the thread pool. The token is passed both to the listing and to
            // Task.Run.
            var installed = await Task.Run(() => manager.InstalledIds(token), token);
            // Hardware detection stays off the UI thread: a WMI query can block for seconds.
            var gpu = await Task.Run(() => SetupCatalog.All.Where(p => p.GpuPci is not null).Select(p => p.GpuPci!)
                .Distinct().ToDictionary(pci => pci, pci =>
                {
                    try { return hasGpu(pci); }
                    catch (System.Management.ManagementException) { return true; }
                })
            , token);
            // A pci value missing from the dictionary counts as no GPU.
            foreach (var row in SoftwareSetup.Plan(SetupCatalog.All, installed, pci => gpu.TryGetValue(pci, out var has) && has))
                Rows.Single(r => r.Package.Key == row.Package.Key).State = row.State;
            // Set before SelectMissing, whose RefreshCommands then enables SelectMissingCommand.
            scanned = true;
            SelectMissing();
            RefreshRemovable(installed);
            // Missing counts only silent-install packages. For example, 4 Installed rows plus 3
            // Missing rows, 2 of them silent, give Installed 4, Missing 2.
            summary = new SetupSummary(Rows.Count(r => r.State == SetupState.Installed),
                Rows.Count(r => r.State == SetupState.Missing && r.Package.SilentInstall), null);
            RefreshText();
        }, "SetupScanFailed");
    }

    /// <summary>Removable = recorded in this user's ledger, for a package the catalog still knows. With
    /// <paramref name="installed"/> from a successful scan, only packages still listed are offered; without it the
    /// ledger alone decides. Rows the operator had unticked stay unticked.</summary>
    private void RefreshRemovable(IReadOnlySet<string>? installed)
    {
        // Ledger I/O or access errors empty the Remove list rather than failing the scan.
        try
        {
            if (installed is not null)
            {
                // Ledger entries are dropped only when their removal is verified.
                var arp = SoftwareSetup.TryArpRecords(manager);
                var gone = new List<string>();
                if (arp is not null)
                    foreach (var id in ledger.Ids().Where(id => !installed.Contains(id)))
                    {
                        var package = SetupCatalog.All.FirstOrDefault(p =>
                            p.Detectable && SetupCatalog.WingetIds(p).Contains(id, StringComparer.OrdinalIgnoreCase));
                        // The ARP record stored with the ledger entry at install time is compared
                        // against the current listing and ARP data.
                        if (package is not null && SoftwareSetup.CheckRemoval(package, ledger.ArpFor(id), installed, arp) == SoftwareSetup.RemovalCheck.Gone)
                            gone.Add(id); // both signals confirm removal: only then does this entry leave
                    }
                if (gone.Count > 0) ledger.Remove(gone);
            }

            // After a real scan, a package is offered only if every one of its winget ids is still
            // listed; with null, the ledger alone decides.
            var candidates = SetupCatalog.Removable(SetupCatalog.All, ledger.Ids()).Where(p =>
                installed is null || SetupCatalog.WingetIds(p).All(installed.Contains)).ToList();
            // This set holds the keys of rows that are currently unticked, so those keys stay
            // unticked after the rebuild.
            var previouslyChecked = Removable.Where(r => !r.IsSelected).Select(r => r.Package.Key)
                .ToHashSet(StringComparer.Ordinal);
            Removable.Clear();
            foreach (var package in candidates)
            {
                // A package seen for the first time starts ticked. One the operator unticked
                // before the rebuild comes back unticked.
                var row = new RemoveRow(T, package) { IsSelected = !previouslyChecked.Contains(package.Key) };
                // Ticking or unticking re-evaluates RemoveCommand.
                row.PropertyChanged += (_, _) => RefreshCommands();
                Removable.Add(row);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Removable.Clear(); }
        // Runs after both the normal and the error path, so the bindings see the cleared list too.
        Changed(nameof(HasRemovable));
        RefreshCommands();
    }

    /// <summary>Ticks exactly the pack's members that can be selected on this host, scanning first if needed.
    /// Nothing is installed here.</summary>
    internal async Task SelectPackAsync(string? key)
    {
        // A null or unknown key selects nothing.
        var pack = SetupCatalog.Packs.FirstOrDefault(p => p.Key == key);
        if (pack is null) return;
        // The scan may be skipped or may fail (no package manager, or an exception caught by
        // Guard). Scanned stays false then, and the second check stops here.
        if (!scanned) await ScanAsync();
        if (!scanned) return;
        // Every row is rewritten, so ticks outside the pack are cleared and pack members that
        // cannot be selected stay unticked.
        foreach (var row in Rows) row.IsSelected = pack.PackageKeys.Contains(row.Key) && row.CanSelect;
        var picked = Rows.Count(r => r.IsSelected);
        // After the loop only pack members can be ticked, so picked counts the pack's selectable
        // members. The second count covers pack members already installed.
        var installed = Rows.Count(r => pack.PackageKeys.Contains(r.Key) && r.State == SetupState.Installed);
        Status = T.Get("SetupPackSelected", T.Turkish ? pack.NameTr : pack.NameEn, picked, installed);
        RefreshCommands();
    }

    /// <summary>
    /// When the state is unknown, the generic unknown-state text replaces the list of names.
    /// </summary>
    private string StillRunningText(string names) =>
        manager.UninstallStateUnknown ? T["SetupRemoveStateUnknown"] : T.Get("SetupRemoveStillRunning", names);

    /// <summary>Clears the persisted "a previous winget process may still be running" marker. Only offered while that
    /// marker is set and never in Restricted mode.</summary>
    internal async Task ResetLockAsync()
    {
        // Repeats the CanExecute conditions for direct calls.
        if (restricted || !manager.UninstallStateUnknown) return;
        if (!await Confirm(T["SetupLockResetTitle"], T["SetupLockResetBody"], "")) return;
        // The status reports whether the manager managed to reset the marker.
        Status = manager.ResetUninstallLock() ? T["SetupLockResetDone"] : T["SetupLockResetFailed"];
        RefreshCommands();
    }

    internal async Task RemoveAsync()
    {
        var chosen = Removable.Where(r => r.IsSelected).ToList();
        // Restricted mode or an empty selection returns before any confirmation is asked.
        if (restricted || chosen.Count == 0) return;
        // Refused, not queued, for the same reason the install path refuses it.
        if (manager.UninstallStillRunning) { Status = StillRunningText(""); return; }
        // Each detail line shows the package name and the exact uninstall command form with its
        // winget ids.
        var detail = string.Join(Environment.NewLine, chosen.Select(r => "• " + r.Name
            + "  [winget uninstall --id " + string.Join(", ", SetupCatalog.WingetIds(r.Package)) + " --exact]"));
        if (!await Confirm(T["SetupRemoveConfirmTitle"], T.Get("SetupRemoveConfirmBody", chosen.Count), detail)) return;
        await Guard(async token =>
        {
            logFailed = false;
            // The ledger is passed along with the packages. The progress tuple's package name and
            // two counters feed the live status.
            var results = await SoftwareSetup.UninstallAsync(manager, chosen.Select(r => r.Package).ToList(), ledger,
                new Progress<(SetupPackage, int, int)>(p =>
                    Status = T.Get("SetupRemoving", p.Item2, p.Item3, T.Turkish ? p.Item1.NameTr : p.Item1.NameEn)), token);
            foreach (var result in results)
            {
                // One change-log entry per result. A log write failure only sets logFailed.
                RecordChange(ChangeLog.New("SetupInstall", "SoftwareUninstall", result.Package.NameEn,
                    "Installed by this app", result.State.ToString(), result.State.ToString(), false,
                    "winget uninstall; only programs this app installed itself"));
                // Only a verified removal marks the package as missing.
                if (result.State == SetupState.Removed)
                    Rows.Single(r => r.Package.Key == result.Package.Key).State = SetupState.Missing;
            }
            var removed = results.Count(r => r.State == SetupState.Removed);
            var restart = results.Count(r => r.State == SetupState.RestartRequired);
            var failed = results.Count(r => r.State == SetupState.Failed);
            var declined = results.Count(r => r.State == SetupState.Skipped);
            var denied = results.Count(r => r.State == SetupState.PermissionDenied);
            var unverified = results.Count(r => r.State == SetupState.RemovedUnverified);
            var stillRunning = results.Count(r => r.State == SetupState.StillRunning);
            // Refreshes from the ledger only, without a new winget listing.
            RefreshRemovable(null);
            // Unverified and still-running results share one count in the summary. The ledger note
            // is added when the ledger holds invalid entries.
            Status = T.Get("SetupRemoveSummary", removed, restart, failed, declined, denied, unverified + stillRunning) + LedgerNote();
            // Joins the names of the matching results in the current language.
            string Names(Func<SetupPlanRow, bool> pick) => string.Join(", ", results.Where(pick).Select(r => T.Turkish ? r.Package.NameTr : r.Package.NameEn));
            if (failed > 0)
            {
                // Failed packages are split by whether winget still lists them, and each group
                // gets its own sentence.
                var listed = Names(r => r.State == SetupState.Failed && r.StillListed);
                var unknown = Names(r => r.State == SetupState.Failed && !r.StillListed);
                if (listed.Length > 0) Status += " " + T.Get("SetupRemoveStillListed", listed);
                if (unknown.Length > 0) Status += " " + T.Get("SetupRemoveNotRemoved", unknown);
            }
            if (restart > 0) Status += " " + T.Get("SetupRemoveRestartCheck", Names(r => r.State == SetupState.RestartRequired));
            if (unverified > 0) Status += " " + T.Get("SetupRemoveUnverified", Names(r => r.State == SetupState.RemovedUnverified));
            if (denied > 0) Status += " " + T.Get("SetupRemoveDenied", Names(r => r.State == SetupState.PermissionDenied));
            // May show the unknown-state text instead of the names.
            if (stillRunning > 0) Status += " " + StillRunningText(Names(r => r.State == SetupState.StillRunning));
            if (logFailed) Status += " " + T["ChangeLogFailed"];
        }, "SetupRemoveFailed");
    }

    /// <summary>Selects exactly what this host recommends and still needs. A human may untick anything afterwards.</summary>
    internal void SelectMissing()
    {
        // Only selectable, recommended rows whose state is Missing or Failed get ticked; every
        // other row is unticked. For example, a recommended Installed row ends up unticked.
        foreach (var row in Rows)
            row.IsSelected = row.CanSelect && row.Package.Recommended
                && row.State is SetupState.Missing or SetupState.Failed;
        RefreshCommands();
    }

    internal async Task InstallAsync()
    {
        var chosen = Rows.Where(r => r.IsSelected).ToList();
        // Restricted mode or an empty selection returns before any confirmation is asked.
        if (restricted || chosen.Count == 0) return;
        // Refused, not queued: no install starts while an uninstall may still be running.
        if (manager.UninstallStillRunning) { Status = StillRunningText(""); return; }
        // Each detail line shows the name, the winget ids and the row's note.
        var detail = string.Join(Environment.NewLine, chosen.Select(r => "• " + r.Name + "  ["
            + string.Join(", ", SetupCatalog.WingetIds(r.Package)) + "]  " + r.Note));
        if (!await Confirm(T["SetupConfirmTitle"], T.Get("SetupConfirmBody", chosen.Count), detail)) return;
        await Guard(async token =>
        {
            logFailed = false;
            // Snapshot taken before any result overwrites the row states; both the ledger rule and
            // the change log read it.
            var beforeStates = chosen.ToDictionary(r => r.Package.Key, r => r.State);
            // Set inside the ledger callback below, and reported after the run.
            var ledgerFailed = false;
            var results = await SoftwareSetup.InstallAsync(manager, chosen.Select(r => r.Package).ToList(),
                new Progress<(SetupPackage, int, int)>(p =>
                    Status = T.Get("SetupInstalling", p.Item2, p.Item3, T.Turkish ? p.Item1.NameTr : p.Item1.NameEn)), token,
                (package, id, arp) =>
                {
                    // Only a package that was missing before this install may be recorded, or one
                    // whose earlier install in this session failed or was cancelled.
                    if (beforeStates.GetValueOrDefault(package.Key) is not (SetupState.Missing or SetupState.Failed or SetupState.Skipped)) return;
                    // A ledger write failure does not stop the install.
                    try { ledger.Add(package.Key, id, arp); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ledgerFailed = true; }
                });
            // The change log records each package's state before and after the run.
            foreach (var result in results) RecordChange(ChangeLog.New("SetupInstall", "SoftwareInstall", result.Package.NameEn,
                beforeStates.GetValueOrDefault(result.Package.Key).ToString(), result.State.ToString(), result.State.ToString(), false,
                "winget; this app can uninstall only programs it installed itself (Setup page)"));
            // The install may have just created ledger entries: refresh the Remove list without a new winget listing.
            RefreshRemovable(null);
            foreach (var result in results)
                Rows.Single(r => r.Package.Key == result.Package.Key).State = result.State;
            // Results are kept here so RefreshText shows the run summary instead of the scan
            // summary.
            summary = new SetupSummary(Rows.Count(r => r.State == SetupState.Installed),
                Rows.Count(r => r.State == SetupState.Missing && r.Package.SilentInstall), results);
            RefreshText();
            if (logFailed) Status += " " + T["ChangeLogFailed"];
            if (ledgerFailed) Status += " " + T["SetupLedgerFailed"]; // the program IS installed, only the remove list won't know it
        }, "SetupInstallFailed");
    }

    internal void OpenOfficial(string? key)
    {
        // A null or unknown key finds no row and returns.
        var row = Rows.FirstOrDefault(r => r.Package.Key == key);
        var url = row?.Package.OfficialUrl;
        if (url is null) return;
        // Anything that is not HTTPS cannot reach the browser.
        if (!url.StartsWith("https://", StringComparison.Ordinal)) return;
        // The row is marked only when the opener reports success.
        if (openUrl(url)) row!.State = SetupState.OfficialPageOpened;
        else Status = T["SetupBrowserFailed"];
    }

    /// <summary>Searches for driver updates. Nothing is installed here.</summary>
    internal async Task ScanDriversAsync()
    {
        // Returns without touching DriverStatus when driver features are off.
        if (!DriversAvailable) return;
        await Guard(async token =>
        {
            DriverStatus = T["DriverScanning"];
            // Search runs on the thread pool; the token can only stop it from starting.
            var found = await Task.Run(drivers.Search, token);
            // The list is rebuilt, and each row gets a handler that re-evaluates
            // DriverInstallCommand.
            Drivers.Clear();
            foreach (var update in found)
            {
                var row = new DriverRow(T, update);
                row.PropertyChanged += (_, _) => RefreshCommands();
                Drivers.Add(row);
            }
            driversScanned = true;
            // Clears the previous run's outcome so the status shows the found count.
            lastDriverResult = null;
            Changed(nameof(HasDrivers));
            RefreshText();
        }, "DriverScanFailed");
    }

    /// <summary>Installs ONLY the drivers the operator ticked, through the elevated driver job.</summary>
    internal async Task InstallDriversAsync()
    {
        var chosen = Drivers.Where(d => d.IsSelected).ToList();
        // Restricted mode, disabled drivers or no ticked update returns before any confirmation is
        // asked.
        if (!DriversAvailable || restricted || chosen.Count == 0) return;
        var detail = string.Join(Environment.NewLine, chosen.Select(d => "• " + d.Title));
        if (!await Confirm(T["DriverConfirmTitle"], T.Get("DriverConfirmBody", chosen.Count), detail)) return;
        await Guard(async token =>
        {
            logFailed = false;
            DriverStatus = T["DriverInstalling"];
            // Only the ticked rows' update ids are sent.
            var result = await installDrivers(chosen.Select(d => d.Update.UpdateId).ToList(), token);
            // Matches results to rows by update id, ignoring case. Items without a matching row
            // are ignored, and a null Items list counts as empty.
            foreach (var item in result.Items ?? Array.Empty<DriverItemResult>())
                Drivers.FirstOrDefault(d => string.Equals(d.Update.UpdateId, item.UpdateId, StringComparison.OrdinalIgnoreCase))?.SetStatus(item.Status);
            lastDriverResult = result;
            var restoreReady = result.RestorePoint?.Ready == true;
            // With no per-item results, one batch entry still records the attempt and the run
            // status.
            if ((result.Items ?? Array.Empty<DriverItemResult>()).Count == 0)
                RecordChange(ChangeLog.New("SetupInstall", "DriverInstall", "Driver batch (" + chosen.Count + " selected)",
                    "Offered", "NotInstalled", result.Status, false, "restorePoint=" + (result.RestorePoint?.Code ?? "none")));
            foreach (var item in result.Items ?? Array.Empty<DriverItemResult>())
                RecordChange(ChangeLog.New("SetupInstall", "DriverInstall", item.Title, "Offered", item.Status, item.Status,
                    restoreReady && item.Status == "INSTALLED", "Undo is only through the Windows restore point; restorePoint="
                    + (result.RestorePoint?.Code ?? "none") + "; reboot=" + result.RebootRequired));
            RefreshText();
            if (logFailed) DriverStatus += " " + T["ChangeLogFailed"];
        }, "DriverInstallFailed");
    }

    /// <summary>
    /// Added when the ledger reports invalid entries.
    /// </summary>
    private string LedgerNote() => ledger.HasInvalid() ? " " + T["SetupLedgerTampered"] : "";

    /// <summary>
    /// Failures to write the change log are swallowed into logFailed so the operation itself still
    /// completes.
    /// </summary>
    private void RecordChange(ChangeEntry entry)
    {
        try { ChangeLog.Append(entry); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { logFailed = true; }
    }

    private void RefreshText()
    {
        // With scanned set but no summary, as after SeedForTests, Status is left as it is.
        if (!scanned) Status = manager.Available ? T["SetupNotScanned"] : T["SetupNoWinget"];
        else if (summary is { } s)
        {
            var text = T.Get("SetupSummary", s.Installed, s.Missing);
            // A non-empty run result replaces the scan summary. Installed counts both Installed
            // and InstalledNow.
            if (s.Results is { Count: > 0 } results)
            {
                var installed = results.Count(x => x.State is SetupState.Installed or SetupState.InstalledNow);
                var restart = results.Count(x => x.State == SetupState.RestartRequired);
                var failed = results.Count(x => x.State == SetupState.Failed);
                var declined = results.Count(x => x.State == SetupState.Skipped);
                text = T.Get("SetupRunSummary", installed, restart,
                    results.Count(x => x.State == SetupState.InstalledUnverified), failed, declined);
            }
            Status = text + LedgerNote();
        }

        // Drivers have their own status: they do not depend on winget being installed.
        if (!driversScanned) { DriverStatus = T["DriverNotScanned"]; return; }
        if (lastDriverResult is { } d)
        {
            // Known run statuses pick their own text key and anything else uses the OTHER key. For
            // example, COMPLETED gives DriverRunCOMPLETED, while an unlisted status gives
            // DriverRunOTHER.
            var outcome = T["DriverRun" + (d.Status is "COMPLETED" or "UAC_DECLINED" or "RESTORE_POINT_UNAVAILABLE"
                or "NOTHING_TO_INSTALL" or "NOT_ELEVATED" ? d.Status : "OTHER")];
            var reboot = d.RebootRequired ? " " + T["DriverReboot"] : "";
            // The restore time appears only when a creation time exists and the restore point is
            // Ready. It is formatted with the "g" pattern in the current culture.
            var restore = d.RestorePoint?.CreatedLocal is { } at && d.RestorePoint.Ready ? " " + T.Get("DriverRestoreAt", at.ToString("g",
                System.Globalization.CultureInfo.CurrentCulture)) : "";
            DriverStatus = outcome + reboot + restore;
        }
        else DriverStatus = Drivers.Count == 0 ? T["DriverNoneFound"] : T.Get("DriverFound", Drivers.Count);
    }

    private async Task Guard(Func<CancellationToken, Task> work, string failureKey)
    {
        // A second call while Busy returns without running its work.
        if (Busy) return;
        // Created before Busy is set, because setting Busy re-evaluates CancelCommand, which needs
        // a non-null source.
        cancellation = new CancellationTokenSource();
        Busy = true;
        try { await work(cancellation.Token); }
        catch (OperationCanceledException)
        {
            // Cancelled driver work reports on DriverStatus, like its failures.
            if (failureKey.StartsWith("Driver", StringComparison.Ordinal)) DriverStatus = T["SetupCancelled"];
            else Status = T["SetupCancelled"];
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException
            or System.ComponentModel.Win32Exception or System.Runtime.InteropServices.COMException
            or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // No framework path, account data, package name or URL in the message.
            var name = T[failureKey] + " (" + ex.GetType().Name + ")";
            // Failure keys starting with Driver report on DriverStatus and all others on Status,
            // as with cancellation.
            if (failureKey.StartsWith("Driver", StringComparison.Ordinal)) DriverStatus = name;
            else Status = name;
        }
        finally { Busy = false; cancellation.Dispose(); cancellation = null; RefreshCommands(); }
    }

    /// <summary>Opens the default browser on the one URL per package. UseShellExecute, fail closed.</summary>
    private static bool OpenInBrowser(string url)
    {
        try
        {
            // The returned process object, if any, is only disposed. Reaching the return counts as
            // success.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Answers nothing: a fixture must never query a package manager or the registry.</summary>
    private sealed class UnavailablePackageManager : IPackageManager
    {
        /// <summary>
        /// Because Available is false, ScanAsync stops before InstalledIds is called.
        /// </summary>
        public bool Available => false;
        public IReadOnlySet<string> InstalledIds(CancellationToken token) => throw new InvalidOperationException("fixture");
        public Task<int> InstallAsync(string wingetId, CancellationToken token) => throw new InvalidOperationException("TEST MUST NOT INSTALL");
        public Task<int> UninstallAsync(string wingetId, CancellationToken token) => throw new InvalidOperationException("TEST MUST NOT UNINSTALL");
        public IReadOnlyList<(string SubKey, string Name)> ArpEntries() => throw new InvalidOperationException("fixture");
        public IReadOnlyList<ArpRecord> ArpRecords() => throw new InvalidOperationException("fixture");
        public bool UninstallStillRunning => false;
        public bool UninstallStateUnknown => false;
        public bool ResetUninstallLock() => false;
    }

    private sealed class EmptyDriverSource : IDriverSource
    {
        /// <summary>
        /// Any scan finds no driver updates, so the driver status shows the none-found text.
        /// </summary>
        public IReadOnlyList<DriverUpdate> Search() => Array.Empty<DriverUpdate>();
        public IReadOnlyList<DriverItemResult> Install(IReadOnlyList<DriverUpdate> updates, out bool rebootRequired) => throw new InvalidOperationException("TEST MUST NOT INSTALL");
    }
}
