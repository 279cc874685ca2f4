/*
 * Runs eight fixture cases through the reversible cleanup store and counts how many fail. Each
 * case gets its own folder under root, where it writes one fixture file dated eight days back. It
 * previews that file with a seven-day age limit, builds a store beside it, and hands the store,
 * the item and the source folder to the case body. The body's pass flag and status, or else the
 * exception type and masked message, become one result row. The case folder is deleted either way.
 * After every case has run, the rows and the failure count are written once as indented JSON.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PCOptimizer;

/// <summary>
/// The reversible-cleanup fixture suite of the self-test. Each case runs the real
/// ReversibleCleanup pipeline (DPAPI backup, delete, restore) on a file it creates itself,
/// steering failures only through the store's own injection points: budget, free bytes,
/// protect/unprotect and the Apply checkpoint. No real Temp file is touched, and root is left
/// empty.
/// </summary>
internal static class CleanupAcceptance
{
    private const string Content = "reversible cleanup fixture";

    /// <summary>
    /// Context is the blocking issue code from CleanupExecutionContext.Check, or SUPPORTED when it
    /// returns no issue; the root is masked before it is reported.
    /// </summary>
    internal static object EnvironmentEvidence(string root) => new
    {
        Os = RuntimeInformation.OSDescription,
        Runtime = RuntimeInformation.FrameworkDescription,
        Process64 = Environment.Is64BitProcess,
        Context = CleanupExecutionContext.Check()?.Code ?? "SUPPORTED",
        Root = DataPaths.Mask(root),
    };

    /// <summary>
    /// Returns the number of failed cases, so 0 means every case passed. The per-case results go
    /// to sidecarJson, masked.
    /// </summary>
    internal static int Run(string root, string sidecarJson)
    {
        Directory.CreateDirectory(root);
        var results = new List<object>();
        int failed = 0;
        // The optional budget, free-space and unprotect hooks go straight into the store's
        // constructor; each case below sets at most one of them.
        void Case(string name, Func<ReversibleCleanup, CleanItem, string, (bool Pass, string Status)> body,
            CleanupStorageBudget? budget = null, Func<long>? free = null, Func<byte[], byte[]>? unprotect = null)
        {
            var folder = Path.Combine(root, name);
            var source = Path.Combine(folder, "source");
            try
            {
                Directory.CreateDirectory(source);
                var file = Path.Combine(source, "fixture.tmp");
                PrivateArtifactFile.WriteFixture(root, file, Content);
                // Dating the file eight days back puts it one day past the seven-day age passed to
                // both Preview and Apply.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-8));
                // Single throws unless the preview returns exactly one item, and the outer catch
                // then records a failed case instead of running the body.
                var item = ReversibleCleanup.Preview(source, DateTime.UtcNow, 7).Single();
                var store = new ReversibleCleanup(Path.Combine(folder, "store"), Environment.MachineName, Engine.Sid(), budget, free, null, unprotect);
                var (pass, status) = body(store, item, source);
                if (!pass) failed++;
                results.Add(new { Case = name, Result = pass ? "PASS" : "FAIL", Status = status });
            }
            catch (Exception ex)
            {
                // An exception from setup or from a body counts as a failure; only its type name
                // and masked message are kept.
                failed++;
                results.Add(new { Case = name, Result = "FAIL", Status = ex.GetType().Name + ": " + DataPaths.Mask(ex.Message) });
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }
        // The original counts as intact only when the file is back at its path with exactly the
        // fixture text.
        bool Original(CleanItem item) => File.Exists(item.Path) && File.ReadAllText(item.Path) == Content;

        Case("RoundTrip", (store, item, source) =>
        {
            var proof = store.Apply(source, item, DateTime.UtcNow, 7);
            var restored = store.Restore(proof.Id);
            // Besides the quarantine proof and a verified restore, the file's last-write time must
            // return to the ticks the preview recorded.
            return (proof is { Status: "Quarantined", OriginalAbsent: true, BackupVerified: true } && restored.RestoreVerified
                && Original(item) && File.GetLastWriteTimeUtc(item.Path).Ticks == item.ModifiedUtcTicks, proof.Status + " → " + restored.Status);
        });
        Case("FailureBeforeDelete", (store, item, source) =>
        {
            // The checkpoint throws when Apply reaches its Deleting stage, before removal, so
            // Apply must report OriginalPreserved instead of throwing, and Restore must find no
            // deletion to undo.
            var proof = store.Apply(source, item, DateTime.UtcNow, 7, stage => { if (stage == "Deleting") throw new IOException("fixture stop"); });
            var restored = store.Restore(proof.Id);
            return (proof.Status == "OriginalPreserved" && restored.Status == "NoDeletion" && Original(item), proof.Status + " → " + restored.Status);
        });
        Case("FailureAfterDelete", (store, item, source) =>
        {
            // Failing at the Quarantined stage, after the delete, must surface as a
            // CleanupBlockedException with a recovery id; one without an id falls to the outer
            // catch, and a normal return fails with NO_RECOVERY_REQUIRED.
            try { store.Apply(source, item, DateTime.UtcNow, 7, stage => { if (stage == "Quarantined") throw new IOException("fixture stop"); }); }
            catch (CleanupBlockedException blocked) when (blocked.RecoveryId is { } id)
            {
                var restored = store.Restore(id);
                return (blocked.Issue.Code == "RECOVERY_REQUIRED" && restored.RestoreVerified && Original(item), blocked.Issue.Code + " → " + restored.Status);
            }
            return (false, "NO_RECOVERY_REQUIRED");
        });
        Case("StorageQuota", (store, item, source) =>
        {
            // Here the store's cap is 1,048,576 bytes, and the case passes only if Apply skips
            // with STORAGE_QUOTA and leaves the file in place.
            var proof = store.Apply(source, item, DateTime.UtcNow, 7);
            return (proof.Status == "SkippedStorageBudget" && proof.Issue?.Code == "STORAGE_QUOTA" && Original(item), proof.Status + " " + proof.Issue?.Code);
        }, budget: new CleanupStorageBudget(MaximumStoredBytes: 1_048_576));
        Case("LowDiskSpace", (store, item, source) =>
        {
            // The free-space hook reports 0 bytes, so Apply must skip with INSUFFICIENT_SPACE, not
            // the quota code.
            var proof = store.Apply(source, item, DateTime.UtcNow, 7);
            return (proof.Status == "SkippedStorageBudget" && proof.Issue?.Code == "INSUFFICIENT_SPACE" && Original(item), proof.Status + " " + proof.Issue?.Code);
        }, free: () => 0);
        Case("BackupVerifyFailure", (store, item, source) =>
        {
            // The unprotect hook returns zero bytes of the ciphertext's length, so the read-back
            // cannot equal the fixture text; Apply must skip with DPAPI_VERIFY, keep the original
            // and leave no .bin payload in the store.
            var proof = store.Apply(source, item, DateTime.UtcNow, 7);
            return (proof.Status == "Skipped" && proof.Issue?.Code == "DPAPI_VERIFY" && Original(item)
                && !Directory.EnumerateFiles(Path.Combine(Path.GetDirectoryName(source)!, "store"), "*.bin").Any(), proof.Status + " " + proof.Issue?.Code);
        }, unprotect: cipher => new byte[cipher.Length]);
        Case("TamperedBackup", (store, item, source) =>
        {
            var proof = store.Apply(source, item, DateTime.UtcNow, 7);
            var payload = Path.Combine(Path.GetDirectoryName(source)!, "store", proof.Id + ".bin");
            var bytes = File.ReadAllBytes(payload);
            // Flipping every bit of the middle byte, for example byte 50 of a 100-byte payload,
            // corrupts the backup; Restore must then refuse, leave the record in NeedsRecovery and
            // not recreate the file.
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(payload, bytes);
            try { store.Restore(proof.Id); return (false, "TAMPERED_RESTORED"); }
            catch (Exception refused)
            {
                var state = store.Read(proof.Id).State;
                return (state == "NeedsRecovery" && !File.Exists(item.Path), refused.GetType().Name + " → " + state);
            }
        });
        Case("RestoreConflict", (store, item, source) =>
        {
            var proof = store.Apply(source, item, DateTime.UtcNow, 7);
            // A new file at the original path must make Restore report RestoreConflict and keep
            // the user's text untouched.
            File.WriteAllText(item.Path, "newer user file");
            var restored = store.Restore(proof.Id);
            return (restored.Status == "RestoreConflict" && File.ReadAllText(item.Path) == "newer user file", restored.Status);
        });
        // Scope labels the report as covering only the fixtures the cases created in their own
        // folders.
        File.WriteAllText(sidecarJson, JsonSerializer.Serialize(new { Scope = "OWNED_FIXTURES_ONLY_NO_REAL_TEMP", Failed = failed, Cases = results }, new JsonSerializerOptions { WriteIndented = true }));
        return failed;
    }
}
