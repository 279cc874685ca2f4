namespace PCOptimizer;

/// <summary>
/// The outcome of one shader-cache delete: files removed and their bytes, files in use, other
/// failures, the full paths of the locked files left behind, and the first issue met.
/// </summary>
internal sealed record ShaderDeleteResult(int Removed, long Bytes, int InUse, int Other, IReadOnlyList<string> Skipped, CleanupIssue? FirstIssue);
