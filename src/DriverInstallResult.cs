namespace PCOptimizer;

/// <summary>
/// The outcome of one driver install run; Status has a "DriverRun" + Status UI text. Items may be
/// null when the run ended before any driver was looked at.
/// </summary>
internal sealed record DriverInstallResult(string Status, RestorePointResult? RestorePoint, IReadOnlyList<DriverItemResult>? Items, bool RebootRequired);
