
/*
 * Two immutable positional records: one carries a physical GPU plan with its run flags, the other
 * reports the run's status, apply and restore outcomes, and readback states.
 */
namespace PCOptimizer;

/// <summary>
/// The last four parameters default to false or null, so callers can leave them out.
/// </summary>
internal record PhysicalRequest(
    string RunId,
    string Machine,
    string Sid,
    PhysicalGpuPlan Plan,
    bool DedicatedHost,
    bool GamesClosed,
    bool GpuWide,
    bool Recovery = false,
    bool AuthorizedCurrentHostTest = false,
    string? SessionId = null,
    bool GlobalPowerConsent = false);

internal record PhysicalResult(
    string RunId,
    string Evidence,
    string Status,
    bool Applied,
    bool AppliedReadback,
    bool Restored,
    bool RestoreReadback,
    string OperationId,
    string Detail,
    GpuSettingState? AfterApply = null,
    GpuSettingState? AfterRestore = null);
