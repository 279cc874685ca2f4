namespace PCOptimizer;

/// <summary>
/// A cleanup step refused by a rule. RecoveryId names the record that still holds the backup,
/// when there is one.
/// </summary>
internal sealed class CleanupBlockedException : IOException
{
    internal CleanupIssue Issue { get; }
    internal string? RecoveryId { get; }
    internal CleanupBlockedException(CleanupIssue issue, string? recoveryId = null) : base(issue.Code)
    {
        Issue = issue;
        RecoveryId = recoveryId;
    }
}
