/*
 * Plans, installs and uninstalls catalog packages through IPackageManager. Each package maps to
 * one or more winget ids, and the id results are folded into one SetupState per package by Rank.
 * Classify maps install exit codes to states. Plan builds a row per package from installed ids and
 * GPU presence. InstallAsync can snapshot ARP records around each package so that only the entries
 * it added are passed to onNewlyInstalled. UninstallAsync checks the result afterwards with
 * CheckRemoval against the ledger's recorded ARP entries, winget ids and current ARP records.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
namespace PCOptimizer;
internal static class SoftwareSetup
{
    internal const int AlreadyInstalled = unchecked((int)0x8A150061);
    internal const int UpdateNotApplicable = unchecked((int)0x8A15002B);
    internal const int RebootToFinish = unchecked((int)0x8A150109);
    internal const int MsiRebootRequired = 0x0BC2;
    internal const int MsiRebootInitiated = 0x0669;
    internal const int GenericUninstallFailure = unchecked((int)0x8A150030);
    /// <summary>
    /// Any code not listed, including GenericUninstallFailure, is Failed. Exit 0 means
    /// InstalledNow, while the already-installed codes mean Installed with no change.
    /// </summary>
    internal static SetupState Classify(int exitCode) => exitCode switch
    {
        AlreadyInstalled or UpdateNotApplicable => SetupState.Installed,
        0 => SetupState.InstalledNow,
        MsiRebootInitiated or MsiRebootRequired or RebootToFinish => SetupState.RestartRequired,
        _ => SetupState.Failed
    };
    internal static IReadOnlyList<SetupPlanRow> Plan(IEnumerable<SetupPackage> catalog,
        IReadOnlySet<string> installed, Func<string, bool> hasGpu)
    {
        var rows = new List<SetupPlanRow>();
        foreach (var p in catalog)
        {
            // Checks run in order: a missing GPU first, then no silent install (Missing), then not
            // detectable (Unknown). Only then are winget ids compared.
            if (p.GpuPci is not null && !hasGpu(p.GpuPci)) { rows.Add(new(p, SetupState.NotForThisPc)); continue; }
            if (!p.SilentInstall) { rows.Add(new(p, SetupState.Missing)); continue; }
            if (!p.Detectable) { rows.Add(new(p, SetupState.Unknown)); continue; }
            // All is true for an empty id list, so a package with no winget ids counts as
            // Installed.
            var hasWinget = SetupCatalog.WingetIds(p).All(installed.Contains);
            rows.Add(new(p, hasWinget ? SetupState.Installed : SetupState.Missing));
        }
        return rows;
    }
    internal static async Task<IReadOnlyList<SetupPlanRow>> InstallAsync(
        IPackageManager manager, IReadOnlyList<SetupPackage> selected,
        IProgress<(SetupPackage Pkg, int Index, int Total)> progress, CancellationToken token,
        Action<SetupPackage, string, IReadOnlyList<ArpRecord>>? onNewlyInstalled = null)
    {
        var fresh = new List<(SetupPackage Pkg, string Id)>();
        var before = new Dictionary<string, IReadOnlyList<ArpRecord>>();
        var afterOwn = new Dictionary<string, IReadOnlyList<ArpRecord>>();
        var rows = new List<SetupPlanRow>();
        for (var i = 0; i < selected.Count; i++)
        {
            var p = selected[i];
            progress.Report((p, i + 1, selected.Count));
            // Taken before package i installs, so it is package i's "before" state.
            var snapshot = onNewlyInstalled is null ? null : TryArpRecords(manager);
            // It is also the state after the previous package, so later packages' entries are
            // never given to an earlier one.
            if (snapshot is not null && i > 0) afterOwn[selected[i - 1].Key] = snapshot;
            var state = SetupState.Installed;
            int? exitCode = null;
            foreach (var id in SetupCatalog.WingetIds(p))
            {
                var code = await manager.InstallAsync(id, token).ConfigureAwait(false);
                var s = Classify(code);
                // Every id returning 0 is queued for the callback, even if another id of the same
                // package failed.
                if (s == SetupState.InstalledNow) fresh.Add((p, id));
                // Only a strictly higher rank replaces the state, so ties keep the earlier code.
                // Example: exit 0 then AlreadyInstalled gives InstalledNow with code 0. If all ids
                // report Installed, exitCode stays null.
                if (Rank(s) <= Rank(state)) continue;
                state = s;
                exitCode = code;
            }
            if (snapshot is not null) before[p.Key] = snapshot;
            rows.Add(new SetupPlanRow(p, state, exitCode));
        }
        if (onNewlyInstalled is null || fresh.Count == 0) return rows;
        // The ARP read after the whole batch is the state after the last package. If it cannot
        // be read, no callback runs.
        var after = TryArpRecords(manager);
        if (after is null) return rows;
        afterOwn[selected[selected.Count - 1].Key] = after;
        foreach (var (p, id) in fresh)
        {
            // Packages whose before or after snapshot failed to read are skipped.
            if (!before.TryGetValue(p.Key, out var snapshot) || !afterOwn.TryGetValue(p.Key, out var own)) continue;
            // Example: before {A, B} and own-after {A, B, C} hand over [C]. SubKey matching
            // ignores case. A package with two fresh ids gets the same list twice.
            var known = new HashSet<string>(snapshot.Select(a => a.SubKey), StringComparer.OrdinalIgnoreCase);
            onNewlyInstalled(p, id, own.Where(a => !known.Contains(a.SubKey)).ToArray());
        }
        return rows;
    }
    internal static IReadOnlyList<ArpRecord>? TryArpRecords(IPackageManager manager)
    {
        // Only these four exception types become null; any other exception propagates to the
        // caller.
        try { return manager.ArpRecords(); } catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }
    internal static RemovalCheck CheckRemoval(SetupPackage p, IReadOnlyList<ArpRecord>? recorded,
        IReadOnlySet<string>? wingetAfter, IReadOnlyList<ArpRecord>? arpAfter)
    {
        bool? arpLive = null;
        bool sawUnverifiable = false;
        if (arpAfter is null) sawUnverifiable = true;
        if (arpAfter is not null)
        {
            if (recorded is { Count: > 0 })
            {
                // With recorded entries, a removal is judged by whether any recorded SubKey still
                // appears in ARP.
                arpLive = arpAfter.Any(a => recorded.Any(r => string.Equals(r.SubKey, a.SubKey, StringComparison.OrdinalIgnoreCase)));
            }
            else
            {
                // Example: "Foo (x64) + Bar" yields "Foo". A name match proves presence, but no
                // match gives null, not false.
                var names = new[] { p.NameEn, p.NameTr, p.NameEn.Split(" (")[0].Split(" + ")[0].Trim() };
                arpLive = arpAfter.Any(a => names.Contains(a.Name, StringComparer.OrdinalIgnoreCase)) ? true : null;
                sawUnverifiable = arpLive is null;
            }
        }
        var wingetLive = wingetAfter is null ? null : (bool?)SetupCatalog.WingetIds(p).Any(wingetAfter.Contains);
        if (arpLive == true || wingetLive == true) return RemovalCheck.Present;
        // Gone needs recorded ARP entries that have all vanished and winget not listing any id.
        if (sawUnverifiable || arpLive is null && wingetLive is null) return RemovalCheck.Unknown;
        return RemovalCheck.Gone;
    }
    internal enum RemovalCheck { Gone, Present, Unknown }
    internal static async Task<IReadOnlyList<SetupPlanRow>> UninstallAsync(IPackageManager manager,
        IReadOnlyList<SetupPackage> selected, InstallLedger ledger,
        IProgress<(SetupPackage Pkg, int Index, int Total)> progress, CancellationToken token)
    {
        var rows = new List<SetupPlanRow>();
        for (var i = 0; i < selected.Count; i++)
        {
            var p = selected[i];
            progress.Report((p, i + 1, selected.Count));
            var state = SetupState.Removed;
            int? exitCode = null;
            foreach (var id in SetupCatalog.WingetIds(p))
            {
                var code = await manager.UninstallAsync(id, token).ConfigureAwait(false);
                // UacDeclined ranks highest of these results, so one declined prompt marks the
                // whole package PermissionDenied.
                var s = code switch
                {
                    0 => SetupState.Removed,
                    WingetUninstall.UacDeclined => SetupState.PermissionDenied,
                    MsiRebootInitiated or MsiRebootRequired or RebootToFinish => SetupState.RestartRequired,
                    _ => SetupState.Failed
                };
                if (Rank(s) <= Rank(state)) continue;
                state = s;
                exitCode = code;
            }
            // Removal is verified only when every id reported success and the package is
            // detectable. A Present result turns it into Failed, with exitCode still null.
            if (state == SetupState.Removed && p.Detectable
                && CheckRemoval(p, SetupCatalog.WingetIds(p).SelectMany(id => ledger.ArpFor(id) ?? []).ToArray(), manager.InstalledIds(token), TryArpRecords(manager)) == RemovalCheck.Present)
                state = SetupState.Failed;
            rows.Add(new SetupPlanRow(p, state, exitCode));
        }
        return rows;
    }
    /// <summary>
    /// Removed and Installed share the lowest rank, and any state not listed also ranks 0.
    /// </summary>
    private static int Rank(SetupState s) => s switch
    {
        SetupState.Installed or SetupState.Removed => 0,
        SetupState.InstalledNow => 1,
        SetupState.RestartRequired => 2,
        SetupState.Failed => 3,
        SetupState.PermissionDenied => 4,
        _ => 0
    };
}
