/*
 * Declares the shared status and choice values that the program passes between its parts. None of
 * them carries behavior or explicit numbers, so each member's value is its position in the
 * declaration, starting at zero.
 */
using System.Text.Json.Serialization;

namespace PCOptimizer;

internal enum AddOutcome
{
    Added,
    Duplicate,
    Discarded
}

/// <summary>
/// The converter makes JSON use member names instead of numbers, so reordering members leaves
/// serialized text unchanged.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
internal enum GpuStage
{
    Read,
    Applied,
    Verified,
    Restored,
    Unsupported,
    NotTested,
    Failed,
    TooNew,
    Blocked
}

internal enum MeasurementVerdict
{
    NotEnoughRuns,
    NoDifference,
    Higher,
    Lower
}

internal enum NvidiaGameStatus
{
    Ready,
    NoProfile,
    Blocked
}

internal enum OptimizationMode
{
    General,
    Gaming,
    Custom
}

internal enum RunStatus
{
    Valid,
    Failed,
    TooShort,
    Invalid
}

internal enum SetupCategory
{
    Runtime,
    Gpu,
    Launcher,
    Tool
}

internal enum SetupState
{
    NotScanned,
    Installed,
    Missing,
    Unknown,
    NotForThisPc,
    InstalledNow,
    InstalledUnverified,
    RestartRequired,
    Failed,
    Skipped,
    OfficialPageOpened,
    Removed,
    PermissionDenied,
    RemovedUnverified,
    StillRunning,
    ManualSourceNeeded
}
