namespace PCOptimizer;

/// <summary>
/// One game-measured session. Status separates a genuine result from a
/// capture that produced nothing, a discard and a session too short to judge.
/// </summary>
internal sealed record MeasurementRun(RunStatus Status, FrameStats? Stats, string? Reason)
{
    internal const int MinSamples = 100;
    internal const double MinSeconds = 10;

    internal bool IsValid => Status == RunStatus.Valid;

    internal static MeasurementRun Failed(string reason) => new(RunStatus.Failed, null, reason);

    internal static MeasurementRun From(FrameStats? stats)
    {
        // A missing capture becomes Failed with no stats.
        if (stats is null) return Failed("no-stats");
        // Comparisons with NaN are false, so a non-finite reading must be named.
        if (!double.IsFinite(stats.AverageFps) || !double.IsFinite(stats.LowOnePercent)
            || !double.IsFinite(stats.P95Ms) || !double.IsFinite(stats.P99Ms)
            || stats.AverageFps <= 0 || stats.LowOnePercent <= 0)
            return new MeasurementRun(RunStatus.Invalid, stats, "non-positive-or-non-finite");
        // This runs after the value checks, so a short run with bad readings reports Invalid. Both
        // minimums must hold: 500 samples over 8 seconds is still too short.
        if (stats.Samples < MinSamples || stats.DurationSeconds < MinSeconds)
            return new MeasurementRun(RunStatus.TooShort, stats, "too-short");
        return new MeasurementRun(RunStatus.Valid, stats, null);
    }
}

internal sealed record MeasurementSet(int ValidRuns, int DiscardedRuns,
    double MeanFps, double MeanLowOnePercent, double MeanP95Ms, double MeanP99Ms, double Spread);

internal sealed record MeasurementResult(MeasurementVerdict Verdict, string? Error,
    MeasurementSet? Before, MeasurementSet? After,
    double Difference, double Spread, int[]? Counts = null)
{
    /// <summary>
    /// Every verdict other than NotEnoughRuns counts as a result.
    /// </summary>
    internal bool HasResult => Verdict != MeasurementVerdict.NotEnoughRuns;
}
