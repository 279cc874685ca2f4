namespace PCOptimizer;

/// <summary>
/// The decision for one file, by name only. Decision is one of the SafeCleanupDecision values or
/// "Eligible".
/// </summary>
internal sealed record CleanupDecision(string File, string Decision, CleanupIssue? Issue);
