namespace PCOptimizer;

/// <summary>
/// Orchestrates the Driver Update operation. The restore point comes FIRST: if it cannot be
/// created for ANY reason, nothing is installed.
/// The flow re-searches the driver source itself and installs only ids confirmed by a fresh search — it never
/// trusts caller-supplied metadata.
/// </summary>
internal static class DriverInstallFlow
{
    internal static DriverInstallResult Run(
        IReadOnlyCollection<string> requestedIds,
        IDriverSource drivers,
        IRestorePoints restore,
        DateTime nowLocal)
    {
        if (requestedIds.Count == 0)
        {
            return new DriverInstallResult("NOTHING_SELECTED", null, Array.Empty<DriverItemResult>(), false);
        }
        // Ids match ignoring case. If the search returns the same id twice, ToDictionary throws.
        var offered = drivers.Search().ToDictionary(d => d.UpdateId, StringComparer.OrdinalIgnoreCase);
        var toInstall = requestedIds.Where(offered.ContainsKey).Select(id => offered[id]).ToList();
        var unknown = requestedIds
            .Where(id => !offered.ContainsKey(id))
            .Select(id => new DriverItemResult(id, "", "NO_LONGER_OFFERED")).ToList();
        if (toInstall.Count == 0)
        {
            return new DriverInstallResult("NOTHING_TO_INSTALL", null, unknown, false);
        }
        // A restore point is made only once at least one id is confirmed, so a stale or empty
        // selection never creates one.
        var rp = restore.Ensure("DALSARIX - sürücü kurulumu öncesi", nowLocal);
        if (!rp.Ready)
        {
            // Nothing was installed, but stale ids are still reported.
            return new DriverInstallResult("RESTORE_POINT_UNAVAILABLE", rp, unknown, false);
        }
        var items = drivers.Install(toInstall, out var reboot);
        // No-longer-offered ids come first, then the install outcomes.
        return new DriverInstallResult("COMPLETED", rp, unknown.Concat(items).ToList(), reboot);
    }
}
