/*
 * Keeps a crash-safe journal of profile changes, with one JSON record per operation in the
 * Backups\Operations data folder. Execute writes a Prepared record holding the value read before
 * the change, runs the change, and then rewrites the same file with the outcome and the value read
 * afterwards. Pending counts records that remain unresolved, and ReviewRecovered re-reads GameMode
 * and startup entries to close those whose current value equals the saved one. History formats the
 * records for display.
 */
using System.Text.Json;

namespace PCOptimizer;
/// <summary>
/// Before and After hold whatever the caller's read delegate returned; After is null in the
/// Prepared record.
/// </summary>
internal record ProfileOperation(string OperationId, string Feature, string State, string Before, string? After, string? Detail, DateTimeOffset Created);

internal static class ProfileJournal
{
    internal static string Folder => Path.Combine(DataPaths.Folder("Backups"), "Operations");
    private static void Save(string path, ProfileOperation record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file with WriteThrough and Flush(true), then moving it over the
        // target, means a crash leaves either the old record or the complete new one. Each save
        // has its own temporary name, so a leftover one never blocks a later save, and the
        // finally block removes it if the move didn't happen.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { JsonSerializer.Serialize(stream, record); stream.Flush(true); }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// The first read and the Prepared write happen outside the try, so if either one throws, the
    /// action never runs and no outcome is recorded.
    /// </summary>
    internal static string Execute(string feature, Func<string> read, Func<string> action, string? testFolder = null)
    {
        string id = Guid.NewGuid().ToString("N");
        string path = Path.Combine(testFolder ?? Folder, id + ".json");
        ProfileOperation original = new(id, feature, "Prepared", read(), null, null, DateTimeOffset.UtcNow);
        Save(path, original);
        try
        {
            string result = action();
            string current = read();
            // The state depends only on the result text's prefix: text beginning "Uygulandı" gives
            // AppliedVerifiedByManager, text beginning "Atlandı" gives Skipped, and any other text
            // gives NoChange.
            string state = result.StartsWith("Uygulandı", StringComparison.Ordinal) ? "AppliedVerifiedByManager"
                : result.StartsWith("Atlandı", StringComparison.Ordinal) ? "Skipped" : "NoChange";
            // The action has succeeded, so a failed final write is only noted. The Prepared record
            // stays and ReviewRecovered checks it later.
            try { Save(path, original with { State = state, After = current, Detail = DataPaths.Mask(result) }); }
            catch (Exception journalFailure) { return $"{id} | {state} | {result} | " + Words.T("Kayıt yazılamadı: ", "The record could not be written: ") + RollbackNotice.Describe(journalFailure); }
            return $"{id} | {state} | {result}";
        }
        catch (Exception failure)
        {
            string? current = null; string? readFailure = null;
            try { current = read(); } catch (Exception inspectFailure) { readFailure = RollbackNotice.Describe(inspectFailure); }
            // A RollbackFailedException takes priority. Otherwise a value equal to Before gives
            // FailedOriginalConfirmed, and a different value gives NeedsReview. A failed read also
            // gives NeedsReview, because it leaves current null, which cannot equal the string
            // read before.
            string state = failure is RollbackFailedException ? "RollbackFailed" : current == original.Before ? "FailedOriginalConfirmed" : "NeedsReview";
            try { Save(path, original with { State = state, After = current, Detail = DataPaths.Mask(failure.Message) + (readFailure is null ? "" : " | read-after-failure: " + readFailure) }); }
            catch (Exception journalFailure) { throw new DoubleFailureException($"Operation failed and its journal record ({state}) could not be written.", failure, journalFailure); }
            // The bare throw rethrows the action's own exception with its stack trace once the
            // record is saved.
            throw;
        }
    }
    internal static string History()
    {
        if (!Directory.Exists(Folder)) return Words.T("İşlem geçmişi boş.", "No operation history.");
        List<string> lines = [];
        // Files are sorted by path in descending order and at most 500 are read. A file that fails
        // to parse shows as a NeedsReview line instead of ending the listing.
        foreach (string file in Directory.EnumerateFiles(Folder, "*.json").OrderDescending().Take(500))
        {
            try
            {
                var record = JsonSerializer.Deserialize<ProfileOperation>(File.ReadAllText(file)) ?? throw new IOException();
                lines.Add($"{record.OperationId} | {record.Created:O} | {record.Feature} | {record.State}{Environment.NewLine}{record.Before} → {record.After}{Environment.NewLine}{record.Detail}");
            }
            catch { lines.Add("NeedsReview: " + Path.GetFileName(file)); }
        }
        return string.Join(Environment.NewLine, lines);
    }
    internal static int Pending(string? testFolder = null)
    {
        string folder = testFolder ?? Folder;
        // A record in state Prepared, NeedsReview or RollbackFailed counts, and so does any file
        // that cannot be read or parsed. A missing folder gives 0.
        return !Directory.Exists(folder) ? 0 : Directory.EnumerateFiles(folder, "*.json").Count(p =>
        { try { var r = JsonSerializer.Deserialize<ProfileOperation>(File.ReadAllText(p)); return r is not null && r.State is "Prepared" or "NeedsReview" or "RollbackFailed"; } catch (Exception) { return true; } });
    }
    internal static string ReviewRecovered()
    {
        if (!Directory.Exists(Folder)) return "No interrupted operations";
        List<string> changed = [];
        foreach (string file in Directory.EnumerateFiles(Folder, "*.json"))
        try
        {
            var record = JsonSerializer.Deserialize<ProfileOperation>(File.ReadAllText(file));
            if (record is null || record.State is not ("Prepared" or "NeedsReview" or "RollbackFailed")) continue;
            // Only GameMode and features prefixed "Startup/" can be re-read. The prefix is eight
            // characters long, so "Startup/Foo" reads the entry "Foo", and only after AllowedName
            // accepts it. Any other feature gives null, and its record is kept.
            string? current = record.Feature == "GameMode" ? JsonSerializer.Serialize(Engine.ReadGameMode().Value)
                : record.Feature.StartsWith("Startup/", StringComparison.Ordinal) && StartupManager.AllowedName(record.Feature[8..]) ? JsonSerializer.Serialize(new RegistryStartupStore().Read(record.Feature[8..]))
                : null;
            if (current is not null && current == record.Before)
            {
                // Rewriting the record as RecoveredOriginalConfirmed takes it out of the states
                // that Pending counts.
                Save(file, record with { State = "RecoveredOriginalConfirmed", After = current }); changed.Add(record.OperationId + " original confirmed");
            }
            else changed.Add(record.OperationId + " NeedsReview; retained");
        }
        catch (Exception failure) { changed.Add("NeedsReview: " + failure.GetType().Name); }
        return string.Join(Environment.NewLine, changed);
    }
}
