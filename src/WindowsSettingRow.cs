namespace PCOptimizer;

/// <summary>
/// One documented Windows setting as read for review: its key, a status such as
/// "ALREADY_SUITABLE", and the current and desired values where known.
/// </summary>
internal sealed record WindowsSettingRow(string Key, string Status, string? Current, string? Desired);
