namespace PCOptimizer;

/// <summary>
/// Why a cleanup step was skipped or blocked: a stable code, the stage that found it and, where
/// Windows gave one, the native error. A record, so proofs that carry an issue compare by value.
/// </summary>
internal sealed record CleanupIssue(string Code, string Stage, int? NativeError = null)
{
    public string? Detail { get; init; }
    internal string Describe(bool tr) => throw new NotImplementedException();
    internal string DescribeUser(bool tr) => throw new NotImplementedException();
    internal string CodeLine(bool tr) => throw new NotImplementedException();
}
