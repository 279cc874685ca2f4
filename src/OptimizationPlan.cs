/*
 * Builds a list of plan actions (disabling startup entries, an optional Game Mode switch, moving
 * files into an encrypted recovery store) and runs them one at a time under an exclusive lock
 * file, saving each step as a proof JSON file. Each action carries Before and Desired state
 * strings plus read, apply and undo delegates. Execute compares read results against those strings
 * to decide whether to skip a step, confirm it, or roll it back. When a step fails after it may
 * have changed something, or the run is cancelled, the reversible steps already applied are undone
 * in reverse order. Later helpers count unresolved proofs, list history, re-check restored state
 * and build a report with hashed state snapshots.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace PCOptimizer;

internal static class OptimizationPlan
{
    /// <summary>
    /// Counts active Execute calls on the current thread only, so InExecution is true during a run
    /// and in any nested call it makes, but other threads still see false.
    /// </summary>
    [ThreadStatic] private static int executionDepth;
    internal static bool InExecution => executionDepth > 0;
    internal static string Folder => Path.Combine(DataPaths.Folder("Backups"), "ProfileRuns");
    /// <summary>
    /// General mode recommends every startup candidate. Other modes recommend only Edge auto-launch
    /// entries; the rest are listed but start unticked.
    /// </summary>
    internal static bool DefaultStartup(OptimizationMode mode, string name) => mode == OptimizationMode.General || name.StartsWith("MicrosoftEdgeAutoLaunch_", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Gaming mode passes 14 as the day count to the cleanup store's Apply, and every other mode
    /// passes 7.
    /// </summary>
    internal static int CleanupDays(OptimizationMode mode) => mode == OptimizationMode.Gaming ? 14 : 7;
    /// <summary>
    /// Offered only in Gaming mode when the value exists and equals 0 and no Engine backup file is
    /// present; for example (true, 0) with no backup is offered, while (true, null), (false, _) or
    /// an existing backup is not.
    /// </summary>
    internal static bool OfferGameMode(OptimizationMode mode, (bool Exists, int? Value) game, bool backupExists) => mode == OptimizationMode.Gaming && game is { Exists: true, Value: 0 } && !backupExists;
    internal static List<PlanAction> Build(OptimizationMode mode, IReadOnlyList<StartupEntry> candidates, (bool Exists, int? Value) game, string? temp, IReadOnlyList<CleanItem> clean, List<string> notes)
    {
        var plan = new List<PlanAction>();
        foreach (var candidate in candidates)
        {
            // This check runs once per candidate, so with a legacy backup present every candidate
            // is skipped and the same note is added once for each.
            if (StartupManager.LegacyBackupsExist()) { notes.Add(Words.T("Eski sürüm yedeği nedeniyle başlangıç değişikliği atlandı.", "Startup change skipped because a legacy backup exists.")); continue; }
            // An entry that already has its own backup file is left out, so the existing backup is
            // never replaced by a new disable.
            if (File.Exists(StartupManager.BackupPath(StartupManager.Folder, candidate.Name))) { notes.Add(Words.T("Başlangıç yedeği var, korundu: ", "Startup backup exists, preserved: ") + candidate.Name); continue; }
            plan.Add(StartupAction(candidate, DefaultStartup(mode, candidate.Name)));
        }
        // Before is the serialized current value and Desired is "1". Apply raises
        // PlanSkippedException unless Engine.Apply reports a result starting with "Uygulandı".
        // Undo counts as proven only when both existence and value match the tuple captured here.
        // The action starts unticked.
        if (OfferGameMode(mode, game, File.Exists(Engine.BackupFile)))
            plan.Add(new("WindowsGameMode", "Windows Game Mode: 0 → 1 (isteğe bağlı)", "Windows Game Mode: 0 → 1 (optional)", "Oyun açık olmasa da adaydır; üretim anahtarında bağımsız geri alma testi yok, varsayılan kapalı.", "Available before a game is running; independent production-key rollback untested, default off.", false, "GameMode", "", JsonSerializer.Serialize(game.Value), "1", () => JsonSerializer.Serialize(Engine.ReadGameMode().Value),
                () => { string result = Engine.Apply(); if (!result.StartsWith("Uygulandı", StringComparison.Ordinal)) throw new PlanSkippedException(result); },
                () => { Engine.Restore(); var now = Engine.ReadGameMode(); return now.Exists == game.Exists && now.Value == game.Value; }));
        // With no temp root, no cleanup actions are built. Each item is built on its own, so if
        // one throws (for example when FileState rejects the file), only that item is dropped and
        // its exception type name is noted. The store and workload check are passed as factories,
        // so they are evaluated at apply time.
        if (temp is not null)
            foreach (var item in clean)
                try { plan.Add(CleanupForStore(temp, item, CleanupDays(mode), () => new(ReversibleCleanup.Folder, Environment.MachineName, Engine.Sid()), () => Engine.KnownGameRunning() || Engine.KnownInstallationRunning())); } catch (Exception ex) { notes.Add(Words.T("Temizlik adayı güvenle atlandı: ", "Cleanup candidate safely skipped: ") + ex.GetType().Name); }
        // Both notes are added on every build, whatever the mode.
        notes.Add(Words.T("NVIDIA/AMD: salt okunur destek analizi; bağımsız fiziksel özellik/sürücü onayı olmadığından otomatik yazma yok. Intel yazma kapalı.", "NVIDIA/AMD: read-only capability analysis; no automatic writes without independently validated feature/driver evidence. Intel writes disabled."));
        notes.Add(Words.T("OEM/güç/monitör ayarları korunur; güvenlik bileşenleri ve çalışan uygulamalar kapatılmaz.", "OEM/power/display settings preserved; security components and running applications are not stopped."));
        return plan;
    }
    /// <summary>
    /// The captured recovery variable is shared by the apply, undo and recovery-reference
    /// delegates. Before is the file's FileState at build time, and Desired is "absent". Undo
    /// succeeds only when a recovery id was recorded and the store reports a verified restore. The
    /// key hashes the path, so every key is "Cleanup/" plus 64 hex characters.
    /// </summary>
    internal static PlanAction CleanupForStore(string root, CleanItem item, int days, Func<ReversibleCleanup> store, Func<bool>? workloadRunning = null)
    {
        string? recovery = null;
        return new("Cleanup/" + Hash(item.Path), Path.GetFileName(item.Path) + " → şifreli geri alma deposu", Path.GetFileName(item.Path) + " → encrypted recovery store", "Önizleme ve izinler yeniden doğrulanır; önce doğrulanmış şifreli yedek.", "Preview and permissions rechecked; verified encrypted backup first.", true, "Cleanup", JsonSerializer.Serialize(item), FileState(item.Path), "absent", () => FileState(item.Path), () => {
            // The workload check comes before the store is opened, so nothing is touched while a
            // known game or installer is running.
            if (workloadRunning?.Invoke() == true) throw new PlanSkippedException(new CleanupIssue("WORKLOAD_ACTIVE", "WorkloadCheck"));
            CleanupProof proof;
            // A blocked apply still records the recovery id before rethrowing, so Execute can
            // attach it to the proof when it handles the exception.
            try { proof = store().Apply(root, item, DateTime.UtcNow, days); } catch (CleanupBlockedException ex) { recovery = ex.RecoveryId; throw; }
            recovery = proof.Id;
            // Any status other than "Quarantined" becomes a skip, carrying the proof's issue or a
            // generic IO_FAILURE issue.
            if (proof.Status != "Quarantined") throw new PlanSkippedException(proof.Issue ?? new CleanupIssue("IO_FAILURE", "CleanupApply"));
        }, () => { var recovery_store = store(); return !string.IsNullOrEmpty(recovery) && recovery_store.Restore(recovery).RestoreVerified; }, () => recovery, null, false);
    }
    /// <summary>
    /// Wires the real registry store, the startup backup folder, this machine, the current SID and
    /// the verified disable path into StartupForStore.
    /// </summary>
    private static PlanAction StartupAction(StartupEntry entry, bool recommended)
        => StartupForStore(entry, recommended, new RegistryStartupStore(), StartupManager.Folder, Environment.MachineName, Engine.Sid(), () => StartupManager.DisableVerified(entry));
    /// <summary>
    /// Before is the entry's own JSON and Desired is "null", while the read delegate serializes
    /// store.Read(name). Execute's revalidation therefore passes only when the store returns a
    /// value that serializes the same as the entry. Apply uses verifiedApply when given, otherwise
    /// StartupManager.Disable, and either result must start with "Uygulandı".
    /// </summary>
    internal static PlanAction StartupForStore(StartupEntry entry, bool recommended, IStartupStore store, string folder, string machine, string sid, Func<string>? verifiedApply = null)
    {
        string json = JsonSerializer.Serialize(entry);
        return new("Startup/" + entry.Name, entry.Name + " otomatik başlangıcını kapat", "Disable " + entry.Name + " automatic startup",
            "Doğrulanmış imza/uygulama kimliği; yalnızca sonraki oturum açılışını etkiler.", "Verified publisher/application identity; affects future sign-in only.", recommended, "Startup", json, json, "null", () => JsonSerializer.Serialize(store.Read(entry.Name)),
            () => { string result = verifiedApply is null ? StartupManager.Disable(store, folder, entry, machine, sid) : verifiedApply(); if (!result.StartsWith("Uygulandı", StringComparison.Ordinal)) throw new PlanSkippedException(result); },
            () => { var (restored, reason) = StartupManager.RestoreWithReasons(store, folder, machine, sid, new(entry.Name, entry.Command, entry.Kind)); return restored ? true : throw new IOException($"Startup undo could not bring the value back: {reason}"); });
    }
    /// <summary>
    /// Returns "absent" or a JSON record of length, last-write ticks and SHA-256 of the content.
    /// Execute compares these strings for equality, so any change to the content or the write time
    /// makes a read differ from Before.
    /// </summary>
    internal static string FileState(string path)
    {
        const uint GenericRead = 0x80000000, ReadControl = 0x00020000, ReadAttributes = 0x00000080, OpenExisting = 3, FlagOpenReparsePoint = 0x00200000;
        const uint AttributeReadOnly = 0x1, AttributeHidden = 0x2, AttributeSystem = 0x4, AttributeDirectory = 0x10, AttributeReparsePoint = 0x400;
        const long MaximumStateBytes = 16L * 1024 * 1024;
        if (!File.Exists(path)) return "absent";
        SafeCleanup.ValidateRoot(Path.GetDirectoryName(Path.GetFullPath(path)));
        // The file is opened with read sharing only and without following reparse points, so the
        // checks below apply to the path's own entry.
        using var handle = SafeCleanup.CreateFile(path, GenericRead | ReadAttributes | ReadControl, 1, nint.Zero, OpenExisting, FlagOpenReparsePoint, nint.Zero);
        if (handle.IsInvalid) throw new CleanupBlockedException(CleanupDiagnostics.Native("PlanReadOpen", Marshal.GetLastWin32Error()));
        if (!SafeCleanup.GetFileInformationByHandle(handle, out var native)) throw new CleanupBlockedException(CleanupDiagnostics.Native("PlanReadInformation", Marshal.GetLastWin32Error()));
        // Files with any of these attributes, or with a link count other than 1, are refused
        // before their content is read.
        if ((native.Attributes & (AttributeReparsePoint | AttributeDirectory | AttributeSystem | AttributeHidden | AttributeReadOnly)) != 0 || native.Links != 1) throw new CleanupBlockedException(new("UNSAFE_LINK", "PlanReadAttributes"));
        if (SafeCleanup.SecurityIssue(handle, "PlanReadSecurity") is { } security) throw new CleanupBlockedException(security);
        // Joins the two 32-bit halves: SizeHigh 1 and SizeLow 0 give 4294967296, well above the
        // 16777216-byte limit.
        long length = ((long)native.SizeHigh << 32) | native.SizeLow;
        if (length > MaximumStateBytes) throw new IOException("File state exceeds limit");
        // The stream wraps the handle that already passed the checks, so the hash covers that same
        // opened file.
        using var stream = new FileStream(handle, FileAccess.Read);
        long write = ((long)native.WriteHigh << 32) | native.WriteLow;
        // The FILETIME is converted to UTC ticks so the write time is compared as a plain number.
        return JsonSerializer.Serialize(new { Length = length, Write = DateTime.FromFileTimeUtc(write).Ticks, Hash = Convert.ToHexString(SHA256.HashData(stream)) });
    }
    /// <summary>
    /// Restores every store record for the source that is not in a finished state, and stops
    /// returning false at the first restore that is not verified.
    /// </summary>
    private static bool RestoreCleanup(string source)
    {
        var store = new ReversibleCleanup(ReversibleCleanup.Folder, Environment.MachineName, Engine.Sid());
        foreach (var record in store.Records().Where(r => r.Source == source && r.State is not ("Restored" or "OriginalPreserved" or "BackedUp")))
            if (!store.Restore(record.Id).RestoreVerified) return false;
        return true;
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Checks consent, the user agreement and the folder first, then holds plan.lock without
    /// sharing for the whole run, so a second run on the same folder fails to open the lock. The
    /// depth counter is raised only after all these checks pass.
    /// </summary>
    internal static PlanRun Execute(OptimizationMode mode, IReadOnlyList<PlanAction> actions, string folder, string machine, string sid, CancellationToken token, bool consent, Func<bool>? blocked = null, string? sharedPlanId = null)
    {
        if (!consent) throw new UnauthorizedAccessException("Explicit plan confirmation required");
        UserAgreement.RequireAccepted();
        Directory.CreateDirectory(folder); SafeCleanup.ValidateRoot(folder);
        using var planLock = new FileStream(Path.Combine(folder, "plan.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (blocked?.Invoke() == true) throw new IOException("Unresolved journal blocks new changes");
        executionDepth++;
        try
        {
        // Reusing sharedPlanId lets several runs record the same plan id on their proofs.
        string planId = sharedPlanId ?? Guid.NewGuid().ToString("N");
        var proofs = new List<PlanProof>(); var applied = new List<(PlanAction Action, PlanProof Proof)>(); bool rollbackFailed = false, cancelled = false; var notes = new List<string>(); var infoNotes = new List<string>();
        // Global writes the proof file named by its id and inserts or replaces it in proofs, and a
        // save failure propagates. Best does the same but turns a save failure into a note.
        PlanProof Global(PlanProof proof) { PhysicalGpuValidation.Save(Path.Combine(folder, proof.Id + ".json"), proof); int existing = proofs.FindIndex(x => x.Id == proof.Id); if (existing < 0) proofs.Add(proof); else proofs[existing] = proof; return proof; }
        PlanProof Best(PlanProof proof) { try { return Global(proof); } catch (Exception ex) { int existing = proofs.FindIndex(x => x.Id == proof.Id); if (existing < 0) proofs.Add(proof); else proofs[existing] = proof; notes.Add(Words.T("Kayıt dosyası yazılamadı: ", "Journal file could not be written: ") + RollbackNotice.Describe(ex)); return proof; } }
        // Returns true only when the action reads back exactly Before. A state matching neither
        // Before nor Desired is left alone. A Desired state is undone and read again. When nothing
        // was signaled, for example after an external change or a failed first read with no
        // earlier rollback failure, the proof is marked CriticalNeedsReview instead of
        // RollbackFailed.
        bool ActionRollbackFailed(PlanAction action, PlanProof proof, Exception? applyError = null)
        {
            bool signaled = applyError is RollbackFailedException;
            string restoredState = proof.After ?? "unavailable";
            try
            {
                string now = action.Read();
                restoredState = now;
                if (now != proof.Before && now != proof.Desired) throw new IOException("External change preserved");
                if (now != proof.Before) { signaled = true; if (!action.Undo()) throw new IOException("Rollback could not be proven"); }
                string verified = action.Read(); restoredState = verified;
                if (verified != proof.Before) { signaled = true; throw new IOException("Rollback readback mismatch"); }
            }
            catch (Exception rollback)
            {
                if (!signaled) { Best(proof with { State = "CriticalNeedsReview", Error = RollbackNotice.Describe(rollback) }); return false; }
                // An earlier RollbackFailedException already carries its log entry, so that entry
                // is reused instead of recording a second one.
                string logError = applyError is RollbackFailedException logged ? logged.LogError : RollbackNotice.Record(proof.Key, proof.Before, restoredState, applyError, rollback);
                PlanProof failed = proof with { State = "RollbackFailed", After = restoredState, Error = RollbackNotice.Detail(proof.Before, restoredState, applyError, applyError is RollbackFailedException repeated ? repeated.RollbackError : rollback, logError) };
                Best(failed); return false;
            }
            if (applyError is RollbackFailedException)
            {
                // After a rollback that had earlier failed now verifies, a resolved entry is
                // logged, and failing to write it only adds a note.
                string? unresolved = RollbackNotice.RecordResolved(proof.Key, proof.Before, restoredState);
                if (unresolved is not null) notes.Add(Words.T("Çözüldü kaydı günlüğe yazılamadı: ", "The resolved entry could not be written to the log: ") + unresolved);
            }
            Best(proof with { State = "RestoredVerified", Restored = restoredState }); return true;
        }
        foreach (var action in actions)
        {
            if (token.IsCancellationRequested) { cancelled = true; break; }
            // Each step gets a fresh proof id in the Prepared state, tagged with the plan id.
            var proof = new PlanProof(Guid.NewGuid().ToString("N"), machine, sid, mode.ToString(), action.Key, action.Kind, action.Payload, action.TitleTr, action.TitleEn, "Prepared", action.Before, action.Desired, null, null, null, DateTimeOffset.UtcNow.ToString("O"), planId);
            bool mutatedByApply = false;
            try
            {
                // State is re-read against the snapshot taken when the plan was built; any drift
                // skips the step, and cleanup kinds also get a FILE_CHANGED issue.
                if (action.Read() != action.Before)
                {
                    Global(proof with { State = "SkippedChanged", Issue = action.Kind is "Cleanup" or "ShaderCache" ? new("FILE_CHANGED", "PlanRevalidation") : null });
                    continue;
                }
                // Reversible steps are saved as Prepared and then Applying before the change, so
                // an interrupted run leaves an unfinished state that Pending counts. Irreversible
                // steps get only a change-log trace.
                if (!action.Irreversible) Global(proof);
                if (!action.Irreversible) Global(proof with { State = "Applying" });
                if (action.Irreversible)
                    try { ChangeLog.Append(ChangeLog.New("ProfilePlan", action.Kind, "Irreversible step started: " + action.TitleEn, action.Before, "", "Started", false, null)); }
                    catch (Exception ex) { infoNotes.Add(Words.T("Başlangıç izi yazılamadı: ", "Start trace could not be written: ") + RollbackNotice.Describe(ex)); }
                // Set before Apply, so any exception from here on is treated as a possible change,
                // while earlier failures end as SkippedUnverified.
                mutatedByApply = true;
                action.Apply();
                proof = proof with { RecoveryId = action.RecoveryReference?.Invoke() };
                string? planNote = action.RunNote?.Invoke(); if (planNote is not null) infoNotes.Add(planNote);
                // Irreversible steps are never added to applied, so they are never undone, and a
                // readback that differs from Desired is only noted.
                if (action.Irreversible)
                {
                    string deleted; try { deleted = action.Read(); } catch (Exception ex) { deleted = "unavailable (" + ex.GetType().Name + ")"; }
                    proof = proof with { State = "AppliedVerified", After = deleted };
                    if (deleted != action.Desired) infoNotes.Add(Words.T("Silme sonrası okuma TAM temizlik göstermedi (kısmi sonuç); silme geri alınamaz, yeniden analiz edin.", "Post-delete readback did not show a full cleanup (partial result); the deletion cannot be undone, analyze again."));
                    try { Global(proof); } catch (Exception ex) { proofs.Add(proof); notes.Add(Words.T("Silindi (geri alınamaz) ama kayıt yazılamadı: ", "Deleted (cannot be undone) but the record could not be written: ") + RollbackNotice.Describe(ex)); }
                    continue;
                }
                // For reversible steps a readback mismatch throws into the general handler, which
                // attempts a rollback and stops the run.
                string restored = action.Read(); proof = proof with { State = "AppliedVerified", After = restored };
                if (restored != action.Desired) throw new IOException("Apply readback mismatch");
                Global(proof); applied.Add((action, proof));
            }
            catch (PlanPreconditionException ex) { Global(proof with { State = "SkippedChanged", Error = ex.Message }); }
            catch (PlanSkippedException ex)
            {
                // The three outcomes are: unchanged state, which continues; Desired reached
                // anyway, which is undone before stopping; and any other state, which is recorded
                // as an external change and left as found.
                proof = proof with { Issue = ex.Issue, RecoveryId = action.RecoveryReference?.Invoke() };
                string current; try { current = action.Read(); } catch (Exception readError) { current = "unavailable (" + readError.GetType().Name + ")"; }
                // A skip that nonetheless left the Desired state is rolled back, and the run
                // stops as cancelled, so earlier steps are undone below.
                if (current == action.Before) Global(proof with { State = "SkippedNoChange", After = current, Error = ex.GetType().Name });
                else if (current == action.Desired) { rollbackFailed = !ActionRollbackFailed(action, proof with { After = current }, ex); cancelled = true; break; }
                else Global(proof with { State = "SkippedExternalChange", After = current, Error = ex.GetType().Name });
            }
            catch (Exception ex)
            {
                // Every failure reaching this handler stops the run. The original state, if
                // confirmed, is recorded as FailedOriginalConfirmed; otherwise a rollback is
                // tried.
                if (RollbackGuard.NoteOf(ex) is { } sideEffect) notes.Add(sideEffect);
                proof = proof with { Issue = action.Kind is "Cleanup" or "ShaderCache" ? CleanupDiagnostics.FromException("PlanExecution", ex) : null, RecoveryId = action.RecoveryReference?.Invoke() };
                if (!mutatedByApply) { Global(proof with { State = "SkippedUnverified", Error = ex.GetType().Name }); continue; }
                string failedCurrent; try { failedCurrent = action.Read(); } catch (Exception readError) { failedCurrent = "unavailable (" + readError.GetType().Name + ")"; }
                if (failedCurrent == action.Before) Global(proof with { State = "FailedOriginalConfirmed", After = failedCurrent, Error = ex.GetType().Name });
                else rollbackFailed = !ActionRollbackFailed(action, proof with { After = failedCurrent, Error = ex.GetType().Name }, ex);
                cancelled = true; break;
            }
        }
        // Cancellation requested after the last step still counts, so earlier steps are undone.
        if (token.IsCancellationRequested) cancelled = true;
        // Applied steps are undone newest first, only while no rollback has failed, stopping at
        // the first one that cannot be proven.
        if (cancelled && !rollbackFailed)
            foreach (var item in applied.AsEnumerable().Reverse())
                if (!item.Action.Irreversible && !ActionRollbackFailed(item.Action, item.Proof)) { rollbackFailed = true; break; }
        // Empty note lists become null in the result.
        return new PlanRun(mode.ToString(), proofs.ToArray(), cancelled, rollbackFailed, notes.Count == 0 ? null : notes.ToArray(), infoNotes.Count == 0 ? null : infoNotes.ToArray());
        }
        finally { executionDepth--; }
    }
    /// <summary>
    /// Counts proof files whose state is not final; for example Prepared, Applying, RollbackFailed
    /// and CriticalNeedsReview all count, and so does any file that fails to load.
    /// </summary>
    internal static int Pending() { string folder = Path.Combine(DataPaths.Root, "Backups", "ProfileRuns"); return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.json").Count(file => { try { return PhysicalGpuValidation.Load<PlanProof>(file).State is not ("AppliedVerified" or "SkippedNoChange" or "RestoredVerified" or "FailedOriginalConfirmed" or "SkippedChanged" or "SkippedExternalChange" or "SkippedUnverified"); } catch { return true; } }) : 0; }
    /// <summary>
    /// Produces one line per proof file, and a file that cannot be loaded yields the bare text
    /// CriticalNeedsReview.
    /// </summary>
    internal static string History() { string folder = Path.Combine(DataPaths.Root, "Backups", "ProfileRuns"); return Directory.Exists(folder) ? string.Join(Environment.NewLine, Directory.EnumerateFiles(folder, "*.json").Select(file => { try { var proof = PhysicalGpuValidation.Load<PlanProof>(file); return proof.Id + " | " + proof.Mode + " | " + Words.T(proof.TitleTr, proof.TitleEn) + " | " + proof.State; } catch { return "CriticalNeedsReview"; } })) : ""; }
    internal static string ReviewRestored()
    {
        if (!Directory.Exists(Folder)) return "";
        var results = new List<string>();
        foreach (var path in Directory.EnumerateFiles(Folder, "*.json"))
        {
            PlanProof proof;
            // A proof that can't be read is listed for review, and the others are still re-checked.
            try { proof = PhysicalGpuValidation.Load<PlanProof>(path); }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { results.Add(Path.GetFileNameWithoutExtension(path) + " | CriticalNeedsReview"); continue; }
            // Proofs from another machine or SID are skipped, because their state cannot be read
            // from here.
            if (proof.Machine != Environment.MachineName || proof.Sid != Engine.Sid()) continue;
            // Unknown kinds yield null, which never equals Before, so their stored state is
            // reported unchanged.
            string? now = proof.Kind switch
            {
                "GameMode" => JsonSerializer.Serialize(Engine.ReadGameMode().Value),
                "Startup" => JsonSerializer.Serialize(new RegistryStartupStore().Read(JsonSerializer.Deserialize<StartupEntry>(proof.Payload)!.Name)),
                "Cleanup" => CleanupReviewState(JsonSerializer.Deserialize<CleanItem>(proof.Payload)!.Path),
                _ => null
            };
            // Any proof whose current state equals Before, whatever its stored state, is rewritten
            // as RestoredVerified.
            if (now == proof.Before) { PhysicalGpuValidation.Save(path, proof with { State = "RestoredVerified", Restored = now }); results.Add(proof.Id + " | RestoredVerified"); }
            else results.Add(proof.Id + " | " + proof.State);
        }
        return string.Join(Environment.NewLine, results);
    }
    private static string? CleanupReviewState(string source)
    {
        var store = new ReversibleCleanup(ReversibleCleanup.Folder, Environment.MachineName, Engine.Sid());
        // While the store still holds an unfinished record for the source, null is returned so the
        // proof is not marked restored; otherwise the live file state is compared.
        return store.Records().Any(record => record.Source == source && record.State is not ("Restored" or "OriginalPreserved" or "BackedUp")) ? null : FileState(source);
    }
    internal static string Report(PlanRun run)
    {
        // Raw states are replaced by their hashes, with "—" for null After or Restored values; an
        // absent issue adds nothing to the line.
        string body = run.Summary() + "\r\n" + string.Join("\r\n", run.Proofs.Select(p => p.Id + " | " + Words.T(p.TitleTr, p.TitleEn) + " | " + p.State + "\r\n" + Words.T("Önce/sonra/geri alma kanıt özeti: ", "Before/after/restore evidence hashes: ") + p.Issue?.Describe(Words.Tr) + "\r\n" + Hash(p.Before) + " / " + (p.After is null ? "—" : Hash(p.After)) + " / " + (p.Restored is null ? "—" : Hash(p.Restored))));
        return body + "\r\n" + Engine.Report(Words.T("Profil uygulama raporu", "Profile execution report"), body);
    }
}
