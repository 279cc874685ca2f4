namespace PCOptimizer;

/// <summary>
/// One verified shader-cache folder as found by the scan; Truncated means the file count hit the
/// scan limit.
/// </summary>
internal sealed record ShaderGroup(string Id, string Base, int FoundFiles, long FoundBytes, bool Truncated = false);
