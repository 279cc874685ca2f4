namespace PCOptimizer;

/// <summary>
/// The backup of a disabled startup entry. State is "Prepared" until the value is confirmed gone,
/// then "Applied".
/// </summary>
internal sealed record StartupBackup(string Machine, string Sid, StartupEntry Entry, string State, string Created);
