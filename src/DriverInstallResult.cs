namespace PCOptimizer;

/// <summary>
/// The outcome of one driver install run. The page shows the "DriverRun" + Status text for the
/// statuses it lists; any other, such as NO_RESULT_EXIT_n or FAILED_x, shows DriverRunOTHER. Items
/// may be null when the run ended before any driver was looked at.
/// </summary>
internal sealed record DriverInstallResult(string Status, RestorePointResult? RestorePoint, IReadOnlyList<DriverItemResult>? Items, bool RebootRequired);
