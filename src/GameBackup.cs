namespace PCOptimizer;

/// <summary>
/// The Game Mode value before Apply. Existed is false when the value was absent, and Previous is
/// then null. State is "Prepared" until the written value reads back, then "Applied".
/// </summary>
internal sealed record GameBackup(string Machine, string Sid, bool Existed, int? Previous, int Applied, string Created, string State);
