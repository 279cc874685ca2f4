namespace PCOptimizer;

/// <summary>
/// Ready is true only when a restore point is confirmed; Code says why not, or how it was met.
/// </summary>
internal sealed record RestorePointResult(bool Ready, string? Code, DateTime? CreatedLocal);
