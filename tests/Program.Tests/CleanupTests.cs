using System.ComponentModel;
using System.Text.Json;
using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// The cleanup code accepts only drive paths, so here it refuses every root; what runs here are
/// the rules its jobs rest on: issue texts, diagnostics, the storage budget and the journal
/// readers that History and the pending gates use.
/// </summary>
[Collection(WindowsState.Name)]
public sealed class CleanupTests(WindowsState state)
{
    [Fact]
    public void PreviewRefusesARootOffAFixedDrive()
    {
        // The file is backdated 30 days so its age cannot be what blocks it; the refusal has to
        // come from the root check alone.
        var folder = Directory.CreateDirectory(Path.Combine(state.Folder, "temp")).FullName;
        var file = Path.Combine(folder, "old.tmp");
        File.WriteAllText(file, "x");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-30));
        var refused = Assert.Throws<InvalidOperationException>(() => SafeCleanup.Preview(folder, DateTime.UtcNow, 7));
        Assert.StartsWith("Yalnız yerel sabit disk yolu", refused.Message);
        // A refused preview leaves the file where it was.
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void IssueTextsKeepTheCodeOutOfTheReadableReason()
    {
        // Code, stage and native error: the code belongs only in the technical line, never in the
        // reason shown to the user.
        var issue = new CleanupIssue("DPAPI_VERIFY", "DPAPIVerify", 5);
        foreach (var tr in new[] { true, false })
        {
            Assert.StartsWith(tr ? "Kural: " : "Rule: ", issue.DescribeUser(tr));
            Assert.DoesNotContain("DPAPI_VERIFY", issue.DescribeUser(tr));
            Assert.Contains("DPAPI_VERIFY", issue.CodeLine(tr));
            Assert.Contains("DPAPIVerify", issue.CodeLine(tr));
            Assert.Contains("5", issue.CodeLine(tr));
            // The full description holds both the user text and the code line, in either language.
            Assert.Contains(issue.DescribeUser(tr), issue.Describe(tr));
            Assert.Contains(issue.CodeLine(tr), issue.Describe(tr));
        }
        // Every code the cleanup produces has a rule of its own; others get the general rule.
        var general = new CleanupIssue("SOMETHING_ELSE", "Stage").DescribeUser(false);
        var codes = new[] { "OUTSIDE_ROOT", "PROTECTED_TYPE", "UNSAFE_LINK", "FILE_TOO_LARGE", "FILE_CHANGED", "FILE_LOCKED", "TOO_RECENT", "PATH_CHANGED",
            "SECURITY_UNREADABLE", "OWNER_MISMATCH", "ACL_DENY", "PERMANENT_DELETE_DISABLED", "BATCH_LIMIT", "STORAGE_UNSAFE", "STORAGE_QUOTA",
            "INSUFFICIENT_SPACE", "BACKUP_SECURITY", "DPAPI_PROTECT", "DPAPI_VERIFY", "DELETE_REJECTED", "ROOT_UNSAFE", "IO_FAILURE",
            "RECOVERY_REQUIRED", "RESTORE_CONFLICT", "RESTORE_ACL_MISMATCH", "WORKLOAD_ACTIVE", "SHADER_USER_RUNNING", "SHADER_CACHE_IN_USE",
            "DESKTOP_SESSION_REQUIRED", "LEGACY_REASON_UNKNOWN" };
        // Each listed code must give a text that differs from the general rule and from every
        // other code, so a new code without its own text fails this count.
        Assert.Equal(codes.Length, codes.Select(c => new CleanupIssue(c, "Stage").DescribeUser(false)).Where(t => t != general).Distinct().Count());
    }

    [Fact]
    public void DiagnosticsMapErrorsAndKeepIssuesAlreadyFound()
    {
        // Native error 32 has a mapping of its own; an error without one, like 2, falls back to
        // IO_FAILURE with the number kept.
        Assert.Equal(new CleanupIssue("FILE_LOCKED", "LegacyOpen", 32), CleanupDiagnostics.Native("LegacyOpen", 32));
        Assert.Equal(new CleanupIssue("IO_FAILURE", "LegacyOpen", 2), CleanupDiagnostics.Native("LegacyOpen", 2));
        var found = new CleanupIssue("FILE_CHANGED", "SourceContent");
        // An issue carried by a cleanup exception comes back as the same instance, keeping its own
        // stage instead of the caller's.
        Assert.Same(found, CleanupDiagnostics.FromException("SourceRead", new CleanupBlockedException(found, "id")));
        Assert.Same(found, CleanupDiagnostics.FromException("PlanExecution", new PlanSkippedException(found)));
        // The third argument supplies the code, so access denied (5) becomes DELETE_REJECTED while
        // the native number is still recorded.
        var denied = CleanupDiagnostics.FromException("LegacyDelete", new Win32Exception(5), "DELETE_REJECTED");
        Assert.Equal(("DELETE_REJECTED", "LegacyDelete", (int?)5), (denied.Code, denied.Stage, denied.NativeError));
        // An HRESULT whose Win32 part is 32 maps the same way as native error 32.
        var shared = CleanupDiagnostics.FromException("SourceRead", new IOException("in use", unchecked((int)0x80070020)));
        Assert.Equal(("FILE_LOCKED", (int?)32), (shared.Code, shared.NativeError));
        var plain = CleanupDiagnostics.FromException("PlanExecution", new InvalidOperationException("x"));
        // With no native error, only the exception's type name is kept as detail, not its message.
        Assert.Equal(("IO_FAILURE", (int?)null, "InvalidOperationException"), (plain.Code, plain.NativeError, plain.Detail));
        // An issue survives the journal's JSON round trip with value equality.
        Assert.Equal(denied, JsonSerializer.Deserialize<CleanupIssue>(JsonSerializer.Serialize(denied)));
    }

    [Fact]
    public void StorageBudgetAllowsExactlyUpToItsReserve()
    {
        var budget = new CleanupStorageBudget();
        const long source = 16_777_216;
        // These values sit exactly on the limit: one byte more in the first argument or one byte
        // less in the third turns the answer false.
        Assert.True(budget.Allows(519_045_120, source, 554_696_704));
        Assert.False(budget.Allows(519_045_121, source, 554_696_704));
        Assert.False(budget.Allows(519_045_120, source, 554_696_703));
        // A second argument above 16_777_216 is refused even with nothing used and unlimited room.
        Assert.False(budget.Allows(0, source + 1, long.MaxValue));
        // A reserve of long.MaxValue must still refuse, so no sum in the check may wrap around
        // into a pass.
        Assert.False(new CleanupStorageBudget(MinimumFreeBytes: long.MaxValue).Allows(0, 1, long.MaxValue));
    }

    [Fact]
    public void ChangeLogKeepsReadableLinesOnly()
    {
        // Points the log at the test folder; the finally block resets it so later tests use the
        // normal path.
        ChangeLog.PathOverride = Path.Combine(state.Folder, "changes.jsonl");
        try
        {
            ChangeLog.Append(ChangeLog.New("Cleanup", "Cleanup", "a.tmp", "before", "after", "Quarantined", true));
            ChangeLog.Append(ChangeLog.New("Cleanup", "Cleanup", "b.tmp", new string('x', 5000), null, "Quarantined", true, "detail"));
            // A malformed line and a 9000-character blank line must be skipped by ReadAll, not
            // make it fail.
            File.AppendAllText(ChangeLog.PathOverride, "{ not json\n" + new string(' ', 9000) + "\n");
            var entries = ChangeLog.ReadAll();
            Assert.Equal(new[] { "a.tmp", "b.tmp" }, entries.Select(e => e.What));
            // The 5000-character Before value comes back 201 characters long.
            Assert.Equal(201, entries[1].Before.Length);
        }
        finally { ChangeLog.PathOverride = null; }
    }

    [Fact]
    public void CleanupAndPlanJournalsShowInHistoryAndCountAsPending()
    {
        var cleanup = Path.Combine(DataPaths.Root, "Backups", "ReversibleCleanup");
        var runs = Path.Combine(DataPaths.Root, "Backups", "ProfileRuns");
        Directory.CreateDirectory(cleanup);
        Directory.CreateDirectory(runs);
        try
        {
            CleanupRecord Record(string state) => new(Guid.NewGuid().ToString("N"), "pc", "sid", "C:\\T", "C:\\T\\a.tmp", 10, 0, "", "", "", state);
            var done = Record("Quarantined");
            foreach (var record in new[] { done, Record("Deleting") }) PhysicalGpuValidation.Save(Path.Combine(cleanup, record.Id + ".json"), record);
            File.WriteAllText(Path.Combine(cleanup, "broken.json"), "{");
            // Two of the three files count as pending; the Quarantined record is the one expected
            // to be final.
            Assert.Equal(2, ReversibleCleanup.Pending());
            Assert.Contains(done.Id + " | Quarantined | 10 bytes", ReversibleCleanup.History());
            Assert.Contains("NeedsRecovery", ReversibleCleanup.History());

            PlanProof Proof(string state) => new(Guid.NewGuid().ToString("N"), "pc", "sid", "Gaming", "k", "Cleanup", "", "Temizlik", "Cleanup", state, "", "", "", "", "", "");
            foreach (var proof in new[] { Proof("AppliedVerified"), Proof("Applying") }) PhysicalGpuValidation.Save(Path.Combine(runs, proof.Id + ".json"), proof);
            // Only one of the two proofs is pending; the AppliedVerified one is expected to be
            // final.
            Assert.Equal(1, OptimizationPlan.Pending());
            Assert.Contains("| Gaming | ", OptimizationPlan.History());
        }
        finally
        {
            // Both folders go even when an assertion fails, so these journals cannot leak into
            // other tests' pending counts.
            Directory.Delete(cleanup, true);
            Directory.Delete(runs, true);
        }
    }
}
