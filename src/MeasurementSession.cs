/*
 * Collects frame-rate measurement runs into a before set and an after set and compares them. Add
 * files each run under its set, and for valid runs that come with a fingerprint it rejects a
 * repeated fingerprint. Evaluate needs at least MinRunsPerSet valid runs in each set. It
 * summarizes both sets through Summarize and weighs the change in mean FPS against the larger
 * run-to-run spread. Describe turns the resulting MeasurementResult into an English or Turkish
 * sentence, and Clear resets both sets and the fingerprints together.
 */
namespace PCOptimizer;

using System.Windows;


using System.Windows.Threading;

using System.Windows.Controls;



using System.Windows.Documents;


using System.Management;

using System.Runtime.InteropServices;

using System.Security.Principal;




using System.Collections.Generic;

using Microsoft.Win32;



sealed class MeasurementSession
{
    readonly List<MeasurementRun> before = new(), after = new();
    /// <summary>
    /// Both sets share one fingerprint set, so a segment submitted first as before and then as
    /// after is a duplicate the second time.
    /// </summary>
    readonly HashSet<string> fingerprints = new(StringComparer.Ordinal);
    internal const int MinRunsPerSet = 3;
    internal AddOutcome Add(bool isBefore, MeasurementRun run, string? fingerprint = null)
    {
        // Only valid runs that have a fingerprint are checked and recorded; an invalid run never
        // claims its fingerprint, and a rejected duplicate is not stored.
        if (fingerprint != null && run.IsValid && !fingerprints.Add(fingerprint))
            return AddOutcome.Duplicate; // an identical data segment adds no information
        (isBefore ? before : after).Add(run);
        // Invalid runs are still kept so that DiscardedCount can report them.
        return run.IsValid ? AddOutcome.Added : AddOutcome.Discarded;
    }
    internal int ValidCount(bool isBefore) => (isBefore ? before : after).Count(r => r.IsValid);
    internal int DiscardedCount(bool isBefore) => (isBefore ? before : after).Count(r => !r.IsValid);
    internal void Clear() { before.Clear(); after.Clear(); fingerprints.Clear(); }
    static MeasurementSet Summarize(List<MeasurementRun> runs)
    {
        List<FrameStats> ok = runs.Where(r => r.IsValid).Select(r => r.Stats!).ToList();
        // Spread is the maximum minus the minimum of per-run average FPS; for example, runs at 98,
        // 101 and 103 give 5.
        double range(Func<FrameStats, double> f) => ok.Count == 0 ? 0 : ok.Max(f) - ok.Min(f);
        return new MeasurementSet(ok.Count, runs.Count - ok.Count,
            ok.Average(s => s.AverageFps), ok.Average(s => s.LowOnePercent),
            ok.Average(s => s.P95Ms), ok.Average(s => s.P99Ms), range(s => s.AverageFps));
    }
    internal MeasurementResult Evaluate()
    {
        int bv = ValidCount(true), av = ValidCount(false);
        if (bv < MinRunsPerSet || av < MinRunsPerSet)
            return new(MeasurementVerdict.NotEnoughRuns, "NotEnoughRuns", null, null, 0, 0, [bv, av, DiscardedCount(true), DiscardedCount(false)]);
        MeasurementSet b = Summarize(before), a = Summarize(after);
        // A change counts only if it exceeds the larger spread. For example, a before mean of 100
        // with spread 4 and an after mean of 103 with spread 2 give a difference of 3, which is
        // not above 4, so the verdict is NoDifference.
        double diff = Math.Abs(a.MeanFps - b.MeanFps), limit = Math.Max(b.Spread, a.Spread);
        MeasurementVerdict verdict = diff <= limit ? MeasurementVerdict.NoDifference
            : a.MeanFps > b.MeanFps ? MeasurementVerdict.Higher : MeasurementVerdict.Lower;
        return new(verdict, null, b, a, diff, limit, null);
    }
    internal static string Describe(MeasurementResult r, bool tr)
    {
        string F(double v) => v.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        return r.Verdict switch
        {
            MeasurementVerdict.NotEnoughRuns => r.Counts is { Length: 4 } c
                ? (tr ? $"Sonuç yok: her küme için en az {MinRunsPerSet} geçerli koşu gerekir (önce {c[0]}, sonra {c[1]}; ayıklanan {c[2]}/{c[3]})."
                      : $"No result: at least {MinRunsPerSet} valid runs per set are required (before {c[0]}, after {c[1]}; discarded {c[2]}/{c[3]}).")
                : (tr ? "Sonuç yok." : "No result."),
            MeasurementVerdict.NoDifference => tr
                ? $"Fark yok / ölçülemedi (fark {F(r.Difference)} FPS, koşular arası yayılım {F(r.Spread)} FPS)."
                : $"No difference / not measurable (difference {F(r.Difference)} FPS, spread between runs {F(r.Spread)} FPS).",
            MeasurementVerdict.Higher => tr
                ? $"Sonra ölçümü {F(r.Difference)} FPS yüksek (yayılım {F(r.Spread)} FPS); aynı oyun ve sahne için geçerlidir."
                : $"After measured {F(r.Difference)} FPS higher (spread {F(r.Spread)} FPS); valid for the same game and scene.",
            _ => tr
                ? $"Sonra ölçümü {F(r.Difference)} FPS düşük (yayılım {F(r.Spread)} FPS); aynı oyun ve sahne için geçerlidir."
                : $"After measured {F(r.Difference)} FPS lower (spread {F(r.Spread)} FPS); valid for the same game and scene.",
        };
    }


}
