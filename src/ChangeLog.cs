namespace PCOptimizer;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>One restorable-change record. Field names are the exported contract.</summary>
internal sealed record ChangeEntry(
    string When, string Source, string Kind, string What,
    string Before, string After, string Result, bool Reversible, string Detail);

/// <summary>Local-only change log: append-only JSONL under Logs, never uploaded;
/// reading keeps the newest 2,000 lines and skips lines over the 8 KB per-line cap.</summary>
internal static class ChangeLog
{
    internal const int MaxLines = 2000;
    internal const int MaxLineBytes = 8192;

    /// <summary>Test seam (default null → DataPaths path).</summary>
    internal static string? PathOverride;
    internal static string FilePath =>
        PathOverride ?? Path.Combine(DataPaths.Folder("Logs"), "changes.jsonl");

    /// <summary>Append one JSON line (flush + fsync); oversize details are truncated so
    /// the file stays readable line by line; no-reparse.</summary>
    internal static void Append(ChangeEntry entry)
    {
        var line = JsonSerializer.Serialize(entry);
        // The check assumes two bytes per UTF-16 character, so anything over 4,096 characters
        // counts as oversize. For example, 5,000 characters gives 10,000, which is above 8,192, so
        // Before, After and Detail are cut to 200 characters each.
        if (line.Length * 2 > MaxLineBytes)
            line = JsonSerializer.Serialize(entry with
            {
                Before = Cut(entry.Before, 200),
                After = Cut(entry.After, 200),
                Detail = Cut(entry.Detail, 200),
            });
        var path = FilePath;
        // GetFullPath lets a bare relative override name still resolve to a real directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The log is never written through a reparse point; a linked file makes Append throw.
        if (File.Exists(path)
            && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Change log link rejected");
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
            FileShare.Read, 4096, FileOptions.WriteThrough);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(line + "\n");
        writer.Flush();
        // writer.Flush must run first so the buffered text reaches the stream before Flush(true)
        // pushes it through to disk.
        stream.Flush(true);
    }

    /// <summary>
    /// UtcNow in "O" format keeps When sortable with an ordinal comparison.
    /// </summary>
    internal static ChangeEntry New(
        string source, string kind, string what, string? before, string? after,
        string result, bool reversible, string? detail = null) =>
        new(DateTimeOffset.UtcNow.ToString("O"), source, kind,
            what, before, after, result, reversible, detail);

    /// <summary>Read the log newest-last, skipping corrupt lines and lines over the cap.</summary>
    internal static IReadOnlyList<ChangeEntry> ReadAll()
    {
        var path = FilePath;
        var result = new List<ChangeEntry>();
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            return result;
        // The whole file is still read, but only the last 2,000 lines are parsed; older lines stay
        // in the file.
        foreach (var line in File.ReadLines(path).TakeLast(MaxLines))
        {
            // This cap counts characters, not bytes.
            if (line.Length == 0 || line.Length > MaxLineBytes)
                continue;
            try
            {
                // A line holding JSON null deserializes to null and is dropped by the pattern.
                if (JsonSerializer.Deserialize<ChangeEntry>(line) is { } parsed)
                    result.Add(parsed);
            }
            catch (JsonException)
            {
                // A corrupt line is skipped, never invented or repaired.
            }
        }
        return result;
    }

    /// <summary>Bounded rendering of one entry's free text.</summary>
    internal static string Cut(string? value, int max) =>
        (value ?? "").Length > max ? (value ?? "")[..max] + "…" : value ?? "";

    /// <summary>
    /// Masking runs before the cut, so the length limit applies to the masked text.
    /// </summary>
    private static string Safe(string? value, int max = 300) =>
        Cut(DataPaths.Mask(value ?? ""), max);

    /// <summary>True when a logged proof row corresponds to a restorable change:
    /// an applied or in-flight change other than the shader cache, or a prepared
    /// power, startup, animation or gaming setting change.</summary>
    internal static bool CanRestore(PlanProof raw) =>
        (raw.Kind != "ShaderCache"
            && raw.State is "AppliedVerified" or "Applying" or "CriticalNeedsReview" or "RollbackFailed")
        || ((raw.Kind is "WindowsAcPowerMode" or "PowerPlan" or "VerifiedStartup"
                 or "WindowAnimation" || GamingSettings.IsKind(raw.Kind))
            && raw.State == "Prepared");

    /// <summary>One exported entry from one registry/power/gaming proof row.</summary>
    internal static ChangeEntry FromProof(PlanProof plan) =>
        new(plan.Created, "ProfilePlan", plan.Kind,
            Safe(plan.TitleEn.Length > 0 ? plan.TitleEn : plan.Key, 160),
            Safe(plan.Before), Safe(plan.After ?? plan.Desired), plan.State,
            CanRestore(plan),
            Safe(string.Join(" | ", new[]
            {
                plan.Issue?.Code, plan.Error, plan.Restored != null ? "restored=" + plan.Restored : null,
            }.Where(x => !string.IsNullOrEmpty(x)))));

    /// <summary>The bounded vendor identifier: the backend prefix
    /// ("nvidia" in "nvidia/DX12VsyncOverride").</summary>
    internal static string GpuVendor(string backend) => Safe(backend.Split('/')[0], 40);

    /// <summary>The allow-listed setting name: the small ASCII identifier after the
    /// backend prefix in "nvidia/DX12VsyncOverride", or "unknown" for anything that
    /// does not match exactly.</summary>
    internal static string GpuSetting(string backend)
    {
        // With no '/', LastIndexOf returns -1, so the whole string is checked. "a/b/c" yields "c".
        var rest = backend[(backend.LastIndexOf('/') + 1)..];
        return rest.Length is > 0 and <= 40
            && rest.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_')
            ? rest : "unknown";
    }

    /// <summary>One compact, masked entry per GPU transaction record.</summary>
    internal static ChangeEntry FromGpu(GpuTransaction op) => new(
        op.Created, nameof(GpuTransaction), GpuVendor(op.Backend),
        "GPU setting " + GpuSetting(op.Backend),
        Safe(op.Before.Value), Safe(op.Desired.Value), op.State,
        op.State is "Applied" or "Verified" or "Applying" or "RollingBack"
            or "CriticalNeedsReview",
        Safe(op.Detail));

    /// <summary>The shared safe change-cards shape: `{generated, appVersion, count,
    /// entries}`, ordered by time. This is a LOCAL evidence bundle the user exports and
    /// controls; nothing here uploads. DataPaths.Mask backstops every free-text field of
    /// the logged entries, and the short fields are capped tighter than free text.</summary>
    internal static object Bundle(
        IEnumerable<PlanProof> proofs, IEnumerable<ChangeEntry> gpu,
        IEnumerable<ChangeEntry> logged)
    {
        // The sort compares When ordinally. Round-trip UTC strings then sort by time, and
        // "unknown" sorts after every digit-led timestamp.
        var ordered = proofs.Select(FromProof)
            .Concat(gpu)
            .Concat(logged.Select(e => e with
            {
                What = Safe(e.What, 160),
                Before = Safe(e.Before),
                After = Safe(e.After),
                Result = Safe(e.Result, 80),
                Detail = e.Detail == null ? null : Safe(e.Detail),
            }))
            .OrderBy(e => e.When, StringComparer.Ordinal).ToList();
        // generated is a fixed marker, not a timestamp.
        return new
        {
            generated = "REDACTED_LOCAL_CHANGE_LOG_NO_UPLOAD",
            appVersion = UserAgreement.CurrentAppVersion,
            count = ordered.Count,
            entries = ordered,
        };
    }

    /// <summary>One masked card per GPU transaction record. At most 500 records are
    /// examined; an unreadable record still yields a value-free card naming the error
    /// type, so one bad file never hides the transaction history.</summary>
    internal static IEnumerable<ChangeEntry> ReadGpuEntries()
    {
        var dir = GpuOperationStore.Folder;
        if (!Directory.Exists(dir))
            yield break;
        // Enumeration order is unspecified, so the 500 records examined are not guaranteed to be
        // the oldest or the newest.
        foreach (var file in Directory.EnumerateFiles(dir, "*.json").Take(500))
        {
            ChangeEntry entry;
            try
            {
                entry = FromGpu(PhysicalGpuValidation.Load<GpuTransaction>(file));
            }
            catch (Exception ex) when (ex is IOException or JsonException
                or InvalidDataException or UnauthorizedAccessException)
            {
                // The card carries no field values, only the exception type, and is never marked
                // restorable.
                entry = new ChangeEntry("unknown", nameof(GpuTransaction), "unreadable",
                    "GPU record unreadable", "", "", "UNREADABLE", false, ex.GetType().Name);
            }
            // The yield sits outside the try because C# does not allow yield return inside a try
            // block that has a catch clause.
            yield return entry;
        }
    }
}
