/*
 * Holds the results of frame-time CSV analysis: a summary of frame statistics, per-group counts of
 * valid and rejected rows, and an exception that carries the candidate groups when a CSV mixes
 * several processes or swap chains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PCOptimizer;

internal record FrameStats(
    int Samples,
    double AverageFps,
    double LowOnePercent,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double DurationSeconds,
    double StdDevMs,
    int FramesOver50Ms,
    string Path,
    string Group,
    int Rejected);

internal record CsvGroup(string Key, int Valid, int Rejected)
{
    /// <summary>
    /// Shows the key, then the valid and rejected counts, each label passed to Words.T as a Turkish
    /// and English pair.
    /// </summary>
    public override string ToString() => $"{Key}{Words.T(" — geçerli: ", " — valid: ")}{Valid}{Words.T(", atılan: ", ", rejected: ")}{Rejected}";
}

internal sealed class CsvGroupChoiceException : Exception
{
    /// <summary>
    /// Candidate groups, so the catcher can offer one stream to pick.
    /// </summary>
    internal IReadOnlyList<CsvGroup> Groups { get; }

    internal CsvGroupChoiceException(IReadOnlyList<CsvGroup> groups)
        : base("CSV birden fazla süreç veya swap chain içeriyor; analiz için bir akış seçin.")
    {
        Groups = groups;
    }
}
