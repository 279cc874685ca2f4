/*
 * Immutable records for one cleanup candidate file and for the outcome totals of a cleanup run.
 */
namespace PCOptimizer;

internal record CleanItem(string Path, long Size, long ModifiedUtcTicks,
    string? FileId = null, string? ContentHash = null);

internal record CleanResult(int Removed, long Bytes, int Skipped, bool Cancelled,
    IReadOnlyList<CleanupDecision>? Decisions = null);
