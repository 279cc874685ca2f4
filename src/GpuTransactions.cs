/*
 * Records GPU setting changes as JSON journals in one folder so that each write can be verified or
 * rolled back after a failure or crash. ApplyCore takes an exclusive lock file and refuses to
 * start while any journal is unresolved. It saves a Prepared journal, then advances it through
 * Applying, Applied and Verified, with a fresh readback between the steps. Any failure goes to
 * RollbackCore, which writes the original back only if the live value still equals the desired
 * one; otherwise it marks the journal CriticalNeedsReview and sets Halted. Restore and
 * InterruptedIds let a caller recover leftover journals later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace PCOptimizer;

/// <summary>
/// Being a record, equality compares all four fields by value, and the manager relies on this in
/// every == and != check between readbacks.
/// </summary>
internal record GpuSettingState(string Value, bool Defined, string Context, bool Supported = true);

internal sealed record PhysicalGpuTestConsent(
    string Machine,
    string Sid,
    bool ExplicitConsent,
    bool DedicatedPhysicalTestHost,
    bool GpuWideConsent = false,
    bool AuthorizedCurrentHostTest = false,
    bool GlobalPowerConsent = false)
{
    /// <summary>
    /// When set, Demand skips the gpu-write feature check, but consent, host, machine and SID
    /// checks still apply.
    /// </summary>
    internal bool RecoveryOnly { get; init; }

    internal void Demand()
    {
        if (!RecoveryOnly) RiskyFeatures.Require("gpu-write");
        // Passing needs ExplicitConsent plus either DedicatedPhysicalTestHost or
        // AuthorizedCurrentHostTest, and Machine and Sid must match the current machine and
        // Engine.Sid().
        if (!ExplicitConsent || (!DedicatedPhysicalTestHost && !AuthorizedCurrentHostTest) ||
            Machine != Environment.MachineName || Sid != Engine.Sid()) throw new UnauthorizedAccessException("Authorized physical GPU test scope and explicit consent required.");
        PackageSafety.RequireUnpackaged();
        CleanupExecutionContext.RequireSupported();
    }
}
internal sealed class GpuCriticalException : Exception { public GpuCriticalException(string message, Exception? inner = null) : base(message, inner) { } }
/// <summary>
/// It derives from IOException, so ApplyCore must catch it before the general handler, or a
/// conflict would be rolled back instead of halted.
/// </summary>
internal sealed class GpuConflictException : IOException { public GpuConflictException(string message) : base(message) { } }
/// <summary>
/// Load accepts a journal only when Schema is 1 and Id, Machine and Sid match the file name and
/// this manager.
/// </summary>
internal record GpuTransaction(int Schema, string Id, string Machine, string Sid, string Backend, string State, GpuSettingState Before, GpuSettingState Desired, string Created, string? Detail = null, bool WriteOwnershipUncertain = false);

internal sealed class GpuTransactionManager
{
    private readonly string folder;
    private readonly string machine;
    private readonly string sid;

    /// <summary>
    /// Set on a conflict or a failed rollback and never cleared here, so this instance refuses all
    /// later applies.
    /// </summary>
    internal bool Halted { get; private set; }
    /// <summary>
    /// Counts every .json file, including resolved or unreadable ones, unlike Pending.
    /// </summary>
    internal bool HasOperationRecords => Directory.EnumerateFiles(folder,"*.json").Any();
    internal GpuTransactionManager(string folder, string machine, string sid)
    {
        this.folder = Path.GetFullPath(folder);
        this.machine = machine;
        this.sid = sid;
        Directory.CreateDirectory(this.folder);
        SafeCleanup.ValidateRoot(this.folder);
    }

    private FileStream Lock()
    {
        var st = Stopwatch.StartNew();
        while (true)
        {
            // FileShare.None makes the open exclusive; sharing or lock violations (low word 32 or
            // 33) are retried every 50 ms, and after 5 seconds the filter fails and the
            // IOException propagates.
            try { return new FileStream(Path.Combine(folder, "operations.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33 && st.Elapsed < TimeSpan.FromSeconds(5)) { Thread.Sleep(50); }
        }
    }
    /// <summary>
    /// Requiring a 32-hex-digit "N" GUID keeps the path inside the folder.
    /// </summary>
    private string PathFor(string id) { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid operation ID"); return Path.Combine(folder, id + ".json"); }
    private void Save(GpuTransaction journal)
    {
        var path = PathFor(journal.Id); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The write-through temp file is flushed to disk and then moved over the target, so a
        // reader sees either the old or the new journal whole; finally removes the temp if the
        // move did not happen.
        try { using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { JsonSerializer.Serialize(s, journal); s.Flush(true); } File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private GpuTransaction Load(string id)
    {
        var path = PathFor(id);
        // Rejects reparse points and files over 1 MiB (1048576 bytes).
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 1048576) throw new InvalidDataException("Unsafe GPU journal");
        var j = JsonSerializer.Deserialize<GpuTransaction>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty GPU journal");
        if (j.Schema != 1 || j.Id != id || j.Machine != machine || j.Sid != sid) throw new InvalidDataException("GPU journal identity mismatch");
        return j;
    }
    internal bool Pending() => Directory.EnumerateFiles(folder,"*.json").Any(p =>
    {
        // Only these four states count as finished; a journal that fails to load counts as
        // pending, so it blocks new applies.
        try { var s = Load(Path.GetFileNameWithoutExtension(p)).State; return s is not ("Verified" or "Restored" or "FailedOriginalConfirmed" or "NoChangeRecovered"); }
        catch { return true; }
    });
    internal string Apply(IGpuSettingBackend backend, GpuSettingState desired, bool consent)
    { RiskyFeatures.Require("gpu-write"); UserAgreement.RequireAccepted(); return ApplyCore(backend, desired, consent); }
    internal string ApplyPerGame(IGpuSettingBackend backend, GpuSettingState desired, bool previewConsent)
    {
        RiskyFeatures.RequirePerGame("nvidia-per-game");
        UserAgreement.RequireAccepted();
        PackageSafety.RequireUnpackaged();
        if (backend is not NvidiaPerGameBackend) throw new NotSupportedException("Per-game entry accepts only the per-game NVIDIA backend.");
        return ApplyCore(backend, desired, previewConsent);
    }
    private string ApplyCore(IGpuSettingBackend backend, GpuSettingState desired, bool consent)
    {
        using var _ = Lock();
        // The pending check runs under the lock, so two callers cannot both pass it.
        if (Halted || Pending()) throw new GpuCriticalException("Unresolved GPU operation blocks new changes.");
        if (!consent || !backend.WriteAuthorized) throw new UnauthorizedAccessException("GPU writes not authorized; hardware validation gate closed.");
        var before = backend.ReadFresh(); if (!before.Supported) throw new NotSupportedException("GPU setting unsupported");
        backend.ValidateDesired(before, desired);
        // Returns before any journal is written when the current state already equals the desired
        // one.
        if (before == desired) return "AlreadySuitable";
        var journal = new GpuTransaction(1, Guid.NewGuid().ToString("N"), machine, sid, backend.Identity, "Prepared", before, desired, DateTimeOffset.UtcNow.ToString("O"));
        // Prepared is saved before any write, so a crash leaves a record to recover.
        Save(journal);
        try
        {
            if (backend.ReadFresh() != before) throw new IOException("Concurrent setting change before write");
            // The file is saved before the local copy changes: if saving Applying throws,
            // RollbackCore still sees Prepared, and with the value unchanged it records
            // FailedOriginalConfirmed.
            Save(journal with { State = "Applying" }); journal = journal with { State = "Applying" };
            backend.CompareWrite(before, desired);
            Save(journal with { State = "Applied" }); journal = journal with { State = "Applied" };
            if (backend.ReadFresh() != desired) throw new IOException("Fresh readback mismatch");
            Save(journal with { State = "Verified" }); return journal.Id;
        }
        catch (GpuConflictException ex)
        {
            // A conflict is not rolled back; the journal is flagged with uncertain ownership and
            // the manager halts.
            Halted = true;
            Save(journal with { State = "CriticalNeedsReview", Detail = ex.Message, WriteOwnershipUncertain = true });
            throw new GpuCriticalException("GPU state attribution unverified; no blind rollback. Operation " + journal.Id, ex);
        }
        catch (Exception ex) { RollbackCore(backend, journal, "Apply failed: " + ex.GetType().Name); throw new IOException("GPU apply failed; original confirmed or restored. Operation " + journal.Id, ex); }
    }
    internal void Restore(IGpuSettingBackend backend, string id)
    {
        using var _ = Lock(); var j = Load(id); if (j.Backend != backend.Identity) throw new InvalidDataException("GPU backend mismatch");
        // Verified is not in this list, so restoring a verified journal reverts its change.
        if (j.State is "Restored" or "NoChangeRecovered" or "FailedOriginalConfirmed") return;
        if (!backend.WriteAuthorized) throw new UnauthorizedAccessException("GPU rollback requires explicit authorized hardware access.");
        RollbackCore(backend, j, "User restore / interrupted operation recovery");
    }
    private void RollbackCore(IGpuSettingBackend backend, GpuTransaction r, string why)
    {
        bool uncertain = r.WriteOwnershipUncertain;
        try
        {
            var cur = backend.ReadFresh();
            // The original is already in place: a Verified journal becomes Restored, while any
            // other state becomes FailedOriginalConfirmed.
            if (cur == r.Before) { Save(r with { State = r.State == "Verified" ? "Restored" : "FailedOriginalConfirmed", Detail = why }); return; }
            // Nothing is written when ownership is uncertain, when the write never started, or
            // when the live value is neither the original nor the desired one, because that value
            // belongs to someone else.
            if (uncertain || r.State == "Prepared" || cur != r.Desired) { uncertain = true; throw new IOException("Concurrent external change or unstarted write; rollback did not overwrite it."); }
            // RollingBack is saved before the write, so an interruption here shows up in
            // InterruptedIds.
            Save(r with { State = "RollingBack", Detail = why });
            // Writes Before only while the live value is still Desired.
            backend.CompareWrite(r.Desired, r.Before);
            if (backend.ReadFresh() != r.Before) throw new IOException("Rollback fresh readback mismatch");
            Save(r with { State = "Restored", Detail = why });
        }
        catch (Exception ex)
        {
            // A conflict during rollback also marks ownership as uncertain in the journal.
            if (ex is GpuConflictException) uncertain = true;
            Halted = true;
            var note = "";
            // The message is masked before it is stored; if even this save fails, the reason is
            // added to the thrown exception instead.
            try { Save(r with { State = "CriticalNeedsReview", Detail = ex.GetType().Name + ": " + DataPaths.Mask(ex.Message), WriteOwnershipUncertain = uncertain }); }
            catch (Exception journalEx)
            { note = " The critical state could not be journaled: " + RollbackNotice.Describe(journalEx); }
            throw new GpuCriticalException("Critical GPU recovery failure; all further changes blocked. Operation " + r.Id + "." + note, ex);
        }
    }
    /// <summary>
    /// A journal that can't be loaded is left out, so the others can still be recovered; Pending
    /// keeps counting it.
    /// </summary>
    internal string[] InterruptedIds() => Directory.EnumerateFiles(folder, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>().Where(id =>
    {
        // These are the states a crash or failure can leave behind, so they are the ones offered
        // for Restore.
        try { return Load(id).State is "Prepared" or "Applying" or "Applied" or "RollingBack" or "CriticalNeedsReview"; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }).ToArray();
    /// <summary>
    /// Goes through Load, so it applies the same size, reparse and identity checks.
    /// </summary>
    internal GpuTransaction Inspect(string id) => Load(id);
}
