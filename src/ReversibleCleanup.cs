/*
 * Moves old .tmp/.temp files out of a cleanup root into encrypted backups, and can put them back
 * exactly as they were. PreviewDetailed and InspectCandidate choose and fingerprint candidates.
 * Apply re-checks each one under the parent-chain hold and the folder lock, encrypts it, and
 * writes a JSON journal before deleting the source through its open handle. Restore reads the
 * journal and payload, decrypts, and recreates the file with its saved DACL and write time. The
 * journal State (BackedUp, Deleting, Quarantined, NeedsRecovery, Restoring, RestoreConflict,
 * Restored, OriginalPreserved) is the shared state that tells every later call what to do.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace PCOptimizer;

internal sealed class ReversibleCleanup
{
    /// <summary>
    /// Per-file cap, enforced in CandidateIssue and Read; it also keeps the (int) cast in Apply in
    /// range.
    /// </summary>
    internal const long MaximumFileBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Preview batch caps: the 64 MiB total here plus 128 files, checked in PreviewDetailed.
    /// </summary>
    internal const long MaximumBatchBytes = 64 * 1024 * 1024;
    private readonly string folder;
    private readonly string machine, sid;
    private readonly CleanupStorageBudget budget;
    private readonly Func<long> freeBytes;
    /// <summary>
    /// Injectable encrypt/decrypt pair that defaults to LocalDataProtection; Apply round-trips
    /// through both before trusting a backup.
    /// </summary>
    private readonly Func<byte[], byte[]> protect, unprotect;
    internal static string Folder => Path.Combine(DataPaths.Folder("Backups"), "ReversibleCleanup");

    internal ReversibleCleanup(string folder, string machine, string sid, CleanupStorageBudget? budget = null,
        Func<long>? freeBytes = null, Func<byte[], byte[]>? protect = null, Func<byte[], byte[]>? unprotect = null)
    {
        // The folder is normalised once so RecordPath, Payload and the free-space lookup all work
        // from the same absolute path.
        this.folder = Path.GetFullPath(folder);
        this.machine = machine;
        this.sid = sid;
        // With no budget given, both constructor arguments are 512 MiB.
        this.budget = budget ?? new(512 * 1024 * 1024, 512 * 1024 * 1024);
        // The default free-space probe reads the drive that holds the backup folder, not the drive
        // being cleaned.
        this.freeBytes = freeBytes ?? (() => new DriveInfo(Path.GetPathRoot(this.folder)!).AvailableFreeSpace);
        this.protect = protect ?? LocalDataProtection.Protect;
        this.unprotect = unprotect ?? LocalDataProtection.Unprotect;
        // The folder is created first because ValidateRoot must be able to inspect an existing
        // directory.
        Directory.CreateDirectory(this.folder);
        SafeCleanup.ValidateRoot(this.folder);
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern uint SetSecurityInfo(SafeFileHandle file, int type, uint information, nint owner, nint group,
        nint dacl, nint sacl);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileTime(SafeFileHandle file, nint create, nint access, ref long write);

    /// <summary>
    /// Returns null when a backup of the given size fits, otherwise the reason it does not.
    /// </summary>
    private CleanupIssue? StorageIssue(long bytes)
    {
        try
        {
            long existing = 0;
            foreach (var item in new DirectoryInfo(folder).EnumerateFileSystemInfos())
            {
                // Only flat files are expected here, so any subdirectory or reparse point blocks
                // storage outright.
                if ((item.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    return new("STORAGE_UNSAFE", "StorageEntries");
                // Checked addition turns an overflow into an exception, which the catch reports as
                // STORAGE_UNSAFE.
                existing = checked(existing + ((FileInfo)item).Length);
            }
            long free = freeBytes();
            if (budget.Allows(existing, bytes, free)) return null;
            // Tells quota from disk reserve by subtracting the new bytes plus 1 MiB from the
            // maximum. Example: with a 512 MiB maximum and 10 MiB new, more than 501 MiB already
            // stored gives STORAGE_QUOTA; less means free space was the limit.
            return existing > budget.MaximumStoredBytes - bytes - 1_048_576
                ? new("STORAGE_QUOTA", "StorageBudget")
                : new("INSUFFICIENT_SPACE", "StorageReserve");
        }
        catch (Exception error) { return CleanupDiagnostics.FromException("StorageInspection", error, "STORAGE_UNSAFE"); }
    }
    /// <summary>
    /// Opens the payload read-only and checks it before reading: one link, clean attributes,
    /// acceptable security, and a final path equal to the expected path.
    /// </summary>
    private byte[] ReadPayload(string id)
    {
        string path = Payload(id);
        using var handle = SafeCleanup.CreateFile(path, 0x80020080u, 1, 0, 3, 0x200000u, 0);
        if (handle.IsInvalid) throw new CleanupBlockedException(CleanupDiagnostics.Native("BackupOpen", Marshal.GetLastWin32Error()));
        if (!SafeCleanup.GetFileInformationByHandle(handle, out var info))
            throw new CleanupBlockedException(CleanupDiagnostics.Native("BackupInformation", Marshal.GetLastWin32Error()));
        if (info.Links != 1 || (info.Attributes & 0x417) != 0) throw new CleanupBlockedException(new("UNSAFE_LINK", "BackupAttributes"));
        var backupSecurity = SafeCleanup.SecurityIssue(handle, "BackupReadSecurity");
        if (backupSecurity is not null) throw new CleanupBlockedException(backupSecurity);
        if (!string.Equals(Final(handle), path, StringComparison.OrdinalIgnoreCase))
            throw new CleanupBlockedException(new("PATH_CHANGED", "BackupFinalPath"));
        long length = ((long)info.SizeHigh << 32) | info.SizeLow;
        // 20 MiB covers the largest payload Apply writes, which is a 16 MiB source plus the 1 MiB
        // cipher allowance.
        if (length > 20 * 1024 * 1024) throw new CleanupBlockedException(new("FILE_TOO_LARGE", "BackupLength"));
        using var file = new FileStream(handle, FileAccess.Read);
        byte[] bytes = new byte[length];
        file.ReadExactly(bytes);
        return bytes;
    }
    private string RecordPath(string id)
    {
        // Only 32-hex-digit "N" GUIDs pass, so an ID can never add separators or dots to the path.
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid cleanup ID");
        return Path.Combine(folder, id + ".json");
    }
    /// <summary>
    /// The payload shares the record's name with a .bin extension, so one ID locates both files.
    /// </summary>
    private string Payload(string id) =>
        Path.ChangeExtension(RecordPath(id), "bin");
    /// <summary>
    /// FileShare.None makes the lock exclusive: a second open fails until the first stream is
    /// disposed.
    /// </summary>
    private FileStream Lock() => new(Path.Combine(folder, "cleanup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
        FileShare.None);
    private void Save(CleanupRecord r) => PhysicalGpuValidation.Save(RecordPath(r.Id), r);
    /// <summary>
    /// Marks the record NeedsRecovery with the failure's type and diagnostic. If that write also
    /// fails, both exceptions are raised together so neither is lost.
    /// </summary>
    private void SaveRecovery(CleanupRecord r, Exception cause)
    {
        try
        {
            Save(r with
            {
                State = "NeedsRecovery",
                Detail = cause.GetType().Name,
                Issue = CleanupDiagnostics.FromException("RestoreReadOrWrite", cause, "RECOVERY_REQUIRED")
            });
        }
        catch (Exception recoveryError)
        {
            throw new DoubleFailureException("Restore failed and the recovery record could not be written; the encrypted backup is retained.", cause, recoveryError);
        }
    }
    internal CleanupRecord Read(string id)
    {
        SafeCleanup.ValidateRoot(folder);
        var r = PhysicalGpuValidation.Load<CleanupRecord>(RecordPath(id));
        // A record is rejected unless it belongs to this machine and SID, its size is within the
        // per-file cap, and its source sits directly inside its recorded root.
        if (r.Id != id || r.Machine != machine || r.Sid != sid || r.Bytes < 0 || r.Bytes > MaximumFileBytes ||
            !string.Equals(Path.GetDirectoryName(Path.GetFullPath(r.Source)), Path.GetFullPath(r.Root),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Cleanup identity mismatch");
        return r;
    }
    internal static List<CleanItem> Preview(string root, DateTime now, int days) =>
        PreviewDetailed(root, now, days).Items;

    /// <summary>
    /// Candidates are sorted case-insensitively so the batch cut-off is repeatable. Each one is
    /// re-inspected, and every candidate gets a decision, whether Eligible or Skipped with its
    /// issue.
    /// </summary>
    internal static CleanupPreview PreviewDetailed(string root, DateTime now, int days)
    {
        CleanupExecutionContext.RequireSupported();
        var selected = new List<CleanItem>();
        var decisions = new List<CleanupDecision>();
        long selectedBytes = 0;
        foreach (var item in SafeCleanup.Preview(root, now, days).OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
        {
            var inspected = InspectCandidate(root, item, now, days, out var issue);
            // A total exactly at the cap is allowed. Example: four 16 MiB files fill 64 MiB, and a
            // fifth gives 80 > 64, so it is skipped with BATCH_LIMIT.
            if (inspected is not null && (selected.Count >= 128 ||
                selectedBytes + inspected.Size > MaximumBatchBytes))
            {
                issue = new("BATCH_LIMIT", "PreviewBudget");
                inspected = null;
            }
            if (inspected is not null)
            {
                selected.Add(inspected);
                selectedBytes += inspected.Size;
            }
            decisions.Add(new(Path.GetFileName(item.Path), inspected is null ? "Skipped" : "Eligible", issue));
        }
        return new(selected, decisions);
    }

    internal static CleanItem? InspectCandidate(string root, CleanItem item, DateTime now, int days) =>
        InspectCandidate(root, item, now, days, out _);

    /// <summary>
    /// Opens the candidate while its parent chain is held and runs CandidateIssue. An eligible item
    /// comes back with its file ID and SHA-256 content hash, which Apply checks again before
    /// deleting.
    /// </summary>
    internal static CleanItem? InspectCandidate(string root, CleanItem item, DateTime now, int days, out CleanupIssue? issue)
    {
        try
        {
            using (HoldParents(root))
            using (var handle = SafeCleanup.CreateFile(item.Path, 0x80030080u, 0, 0, 3, 0x200000u, 0))
            {
                issue = CandidateIssue(root, item, now, days, handle, out var info);
                if (issue is not null) return null;
                using var file = new FileStream(handle, FileAccess.Read);
                return item with { FileId = Identity(info), ContentHash = Convert.ToHexString(SHA256.HashData(file)) };
            }
        }
        catch (Exception error)
        {
            // Any exception, including a parent-chain failure, becomes a skip with ROOT_UNSAFE as
            // the default code.
            issue = CleanupDiagnostics.FromException("Preview", error, "ROOT_UNSAFE");
            return null;
        }
    }
    /// <summary>
    /// Combines the volume serial and the 64-bit file index into eight-digit hex groups, e.g.
    /// serial 0x1A with index low 0x2B gives "0000001A:000000000000002B".
    /// </summary>
    private static string Identity(SafeCleanup.FileInfoNative info) =>
        $"{info.VolumeSerial:X8}:{info.IndexHigh:X8}{info.IndexLow:X8}";
    /// <summary>
    /// Returns the first failing check, in order: open, age policy, direct child of root,
    /// extension, link/attributes, security, size, change since preview, age, final path. Null
    /// means eligible.
    /// </summary>
    private static CleanupIssue? CandidateIssue(string root, CleanItem item, DateTime now, int days,
        SafeFileHandle handle, out SafeCleanup.FileInfoNative info)
    {
        info = default;
        if (handle.IsInvalid) return SafeCleanup.OpenIssue(item.Path, "SourceOpen", Marshal.GetLastWin32Error());
        // A policy under seven days rejects every file, before any per-file check.
        if (days < 7) return new("TOO_RECENT", "AgePolicy");
        // Only files directly inside the root qualify; files in nested folders fail because their
        // parent directory differs.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(item.Path)), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
            return new("OUTSIDE_ROOT", "SourceRoot");
        string extension = Path.GetExtension(item.Path).ToLowerInvariant();
        if (extension is not (".tmp" or ".temp")) return new("PROTECTED_TYPE", "SourceExtension");
        if (!SafeCleanup.GetFileInformationByHandle(handle, out info))
            return CleanupDiagnostics.Native("SourceInformation", Marshal.GetLastWin32Error());
        if (info.Links != 1 || (info.Attributes & 0x400) != 0) return new("UNSAFE_LINK", "SourceLinks");
        if ((info.Attributes & 0x17) != 0) return new("PROTECTED_TYPE", "SourceAttributes");
        var security = SafeCleanup.SecurityIssue(handle, "SourceSecurity");
        if (security is not null) return security;
        long length = ((long)info.SizeHigh << 32) | info.SizeLow;
        long timestamp = DateTime.FromFileTimeUtc(((long)info.WriteHigh << 32) | info.WriteLow).Ticks;
        if (length > MaximumFileBytes) return new("FILE_TOO_LARGE", "SourceSize");
        // Size and write time must match what the item recorded. The file ID is compared only once
        // InspectCandidate has set one, so a fresh SafeCleanup item can still pass.
        if (length != item.Size || timestamp != item.ModifiedUtcTicks || item.FileId is not null && item.FileId != Identity(info))
            return new("FILE_CHANGED", "SourceIdentity");
        // Example: with days = 7, a file last written six days before now is too recent; eight
        // days passes.
        if (new DateTime(timestamp, DateTimeKind.Utc) > now.AddDays(-days)) return new("TOO_RECENT", "SourceAge");
        // The handle's final path must equal the expected path, which catches a swap between
        // enumeration and open.
        return string.Equals(Final(handle), Path.GetFullPath(item.Path), StringComparison.OrdinalIgnoreCase)
            ? null
            : new("PATH_CHANGED", "SourceFinalPath");
    }
    /// <summary>
    /// Deletes one file only after a verified encrypted backup and a journal entry exist. The
    /// checkpoint callback fires after each journal write (BackedUp, Deleting, Quarantined).
    /// </summary>
    internal CleanupProof Apply(string root, CleanItem item, DateTime now, int days, Action<string>? checkpoint = null)
    {
        UserAgreement.RequireAccepted();
        if (CleanupExecutionContext.Check() is { } executionBlock)
            return new(string.Empty, "Skipped", 0, false, false, false, executionBlock);
        string id = Guid.NewGuid().ToString("N");
        // The stage names the step in progress; the catch uses it to choose the diagnostic code.
        string stage = "StorageRoot";
        CleanupRecord? r = null;
        bool sourceDeleted = false;
        FileStream? payload = null;
        try
        {
            // The backup folder's parent chain and lock are held for the whole operation, so
            // concurrent Apply and Restore calls are serialised.
            using (HoldParents(folder))
            {
            stage = "StorageLock";
            using (Lock())
            {
                stage = "SourceRoot";
                SafeCleanup.ValidateRoot(root);
                // Cheap policy checks repeat before any storage or file work, so a bad root, age
                // policy or extension is skipped without touching the backup folder.
                if (days < 7 || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(item.Path)), Path.GetFullPath(root),
                        StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(item.Path).ToLowerInvariant() is not (".tmp" or ".temp"))
                    return new(string.Empty, "Skipped", 0, false, false, false, new("OUTSIDE_ROOT", stage));
                if (StorageIssue(item.Size) is { } storageIssue)
                    return new(string.Empty, "SkippedStorageBudget", 0, false, false, false, storageIssue);
                using (HoldParents(root))
                using (var handle = SafeCleanup.CreateFile(item.Path, 0x80030080u, 0, 0, 3, 0x200000u, 0))
                {
                    var preflight = CandidateIssue(root, item, now, days, handle, out var info);
                    if (preflight is not null) return new(string.Empty, "Skipped", 0, false, false, false, preflight);
                    long length = ((long)info.SizeHigh << 32) | info.SizeLow;
                    long timestamp = DateTime.FromFileTimeUtc(((long)info.WriteHigh << 32) | info.WriteLow).Ticks;
                    stage = "SourceRead";
                    using (var src = new FileStream(handle, FileAccess.Read))
                    {
                        // The cast fits because CandidateIssue has already capped length at 16
                        // MiB.
                        byte[] data = new byte[(int)length];
                        src.ReadExactly(data);
                        byte[]? cipher = null;
                        try
                        {
                            string hash = Convert.ToHexString(SHA256.HashData(data));
                            // When a preview hash exists, content changed since preview blocks
                            // deletion even if size and time still match.
                            if (item.ContentHash is not null && !string.Equals(hash, item.ContentHash, StringComparison.Ordinal))
                                throw new CleanupBlockedException(new("FILE_CHANGED", "SourceContent"));
                            stage = "DPAPIProtect";
                            cipher = protect(data);
                            // Caps encryption overhead at 1 MiB above the plaintext size;
                            // ReadPayload's 20 MiB limit depends on this.
                            if (cipher.Length > length + 1_048_576)
                                throw new CleanupBlockedException(new("STORAGE_QUOTA", "CipherSize"));
                            stage = "BackupCreate";
                            // From here on, a failure with no journal record leaves a payload the
                            // catch deletes.
                            payload = PrivateArtifactFile.CreateNew(Payload(id));
                            payload.Write(cipher); payload.Flush(true);
                            stage = "BackupSecurity";
                            if (SafeCleanup.SecurityIssue(payload.SafeFileHandle, stage) is { } backupIssue)
                                throw new CleanupBlockedException(backupIssue with { Code = "BACKUP_SECURITY", Detail = backupIssue.Code });
                            stage = "DPAPIVerify";
                            // The payload is read back from disk and decrypted, so a backup that
                            // cannot be restored is caught before the source is touched.
                            payload.Position = 0;
                            byte[] back = new byte[cipher.Length]; payload.ReadExactly(back);
                            byte[] round = unprotect(back);
                            try
                            {
                                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(round), SHA256.HashData(data)))
                                    throw new CleanupBlockedException(new("DPAPI_VERIFY", stage));
                            }
                            finally { CryptographicOperations.ZeroMemory(round); }
                            // The source's security descriptor is saved in the record so Restore
                            // can reapply it.
                            byte[] acl = SafeCleanup.CaptureSecurity(handle);
                            r = new(id, machine, sid, Path.GetFullPath(root), Path.GetFullPath(item.Path), length, timestamp,
                                hash, Convert.ToHexString(SHA256.HashData(cipher)), Convert.ToBase64String(acl),
                                "BackedUp");
                            // BackedUp is journaled, then Deleting, before the delete. A crash
                            // leaves a record whose state shows how far the run got.
                            stage = "JournalBackup"; Save(r);
                            checkpoint?.Invoke("BackedUp");
                            r = r with { State = "Deleting" }; Save(r);
                            checkpoint?.Invoke("Deleting");
                            stage = "SourceDelete";
                            // Deletion goes through the already-verified handle, not by path, so
                            // the file that was checked is the one removed.
                            SafeCleanup.DeleteOpened(handle);
                            sourceDeleted = true;
                        }
                        finally
                        {
                            // Plaintext and ciphertext buffers are wiped on every path out of the
                            // backup step.
                            CryptographicOperations.ZeroMemory(data);
                            if (cipher is not null) CryptographicOperations.ZeroMemory(cipher);
                        }
                    }
                }
                if (r is null) throw new IOException("Missing cleanup journal");
                stage = "JournalCommit";
                // Quarantined is written only after the handles close.
                Save(r with { State = "Quarantined" });
                checkpoint?.Invoke("Quarantined");
                return new(id, "Quarantined", r.Bytes, !File.Exists(r.Source), true, false);
            }
            }
        }
        catch (Exception e)
        {
            // Both storage and source root stages end in "Root" and map to ROOT_UNSAFE; any other
            // unlisted stage maps to IO_FAILURE.
            var diagnostic = CleanupDiagnostics.FromException(stage, e, stage switch
            {
                "DPAPIProtect" => "DPAPI_PROTECT",
                "DPAPIVerify" => "DPAPI_VERIFY",
                "SourceDelete" => "DELETE_REJECTED",
                _ when stage.EndsWith("Root", StringComparison.Ordinal) => "ROOT_UNSAFE",
                _ => "IO_FAILURE"
            });
            // The payload stream is closed first so its file can be deleted below.
            payload?.Dispose(); payload = null;
            // With no journal record the backup cannot be restored through Restore, so its payload
            // is removed and the item is reported as skipped.
            if (r is null)
            {
                if (File.Exists(Payload(id))) File.Delete(Payload(id));
                return new(string.Empty, "Skipped", 0, false, false, false, diagnostic);
            }
            // With a journal, the record shows whether the source survived (OriginalPreserved) or
            // is gone and must be restored (NeedsRecovery).
            try { Save(r with { State = sourceDeleted ? "NeedsRecovery" : "OriginalPreserved",
                Detail = diagnostic.Code + " / " + diagnostic.Stage, Issue = diagnostic }); }
            catch (Exception recoveryError) { throw new DoubleFailureException("Cleanup failed and its recovery record could not be written; the encrypted backup is retained.", e, recoveryError); }
            // A deleted source with a failed commit is raised rather than returned, carrying the
            // ID needed to restore it.
            if (sourceDeleted) throw new CleanupBlockedException(diagnostic with { Code = "RECOVERY_REQUIRED" }, id);
            return new(id, "OriginalPreserved", 0, false, true, false, diagnostic);
        }
        finally { payload?.Dispose(); }
    }
    /// <summary>
    /// Drives one record towards Restored. It confirms or reports an existing file at the source
    /// path, or rebuilds it from the verified payload, journaling Restoring first and Restored
    /// last.
    /// </summary>
    internal CleanupProof Restore(string id)
    {
        CleanupExecutionContext.RequireSupported();
        using var parents = HoldParents(folder);
        using var guard = Lock();
        var r = Read(id);
        // Already restored: report Restored only if the file still matches the record, otherwise
        // PreservedLaterChange; nothing is written.
        if (r.State == "Restored")
        {
            bool present = OriginalPresent(r);
            return new(id, present ? "Restored" : "PreservedLaterChange", r.Bytes, false, false, present);
        }
        // In these states the source was never deleted, so there is nothing to restore.
        if (r.State is "OriginalPreserved" or "BackedUp") return new(id, "NoDeletion", 0, false, true, false);
        if (r.State is not "Quarantined" and not "Deleting" and not "NeedsRecovery"
            and not "RestoreConflict" and not "Restoring")
            throw new InvalidDataException("Unknown cleanup state");
        using var rootGuard = HoldParents(r.Root);
        // Something at the target path is never overwritten. A file matching the record is just
        // marked Restored; anything else becomes RestoreConflict.
        if (File.Exists(r.Source) || Directory.Exists(r.Source))
            {
                if (OriginalPresent(r))
                {
                    Save(r with { State = "Restored" });
                    return new(id, "OriginalConfirmed", r.Bytes, false, false, true);
                }
                var conflict = new CleanupIssue("RESTORE_CONFLICT", "RestoreTarget");
                Save(r with { State = "RestoreConflict", Issue = conflict });
                return new(id, "RestoreConflict", r.Bytes, false, true, false, conflict);
            }
            byte[] cipher;
            byte[] data;
            try
            {
                cipher = ReadPayload(id);
                // The cipher hash from Apply is checked before decryption, so a modified payload
                // is refused.
                if (Convert.ToHexString(SHA256.HashData(cipher)) != r.CipherHash)
                    throw new CryptographicException("Encrypted backup modified");
                data = unprotect(cipher);
            }
            catch (Exception failure)
            {
                // Read or decrypt failures are journaled as NeedsRecovery and rethrown; the
                // payload stays on disk.
                SaveRecovery(r, failure);
                throw;
            }
            try
            {
                if (data.Length != r.Bytes || Convert.ToHexString(SHA256.HashData(data)) != r.Hash)
                    throw new CryptographicException("Restored data proof failed");
                // Restoring is journaled before the file is created, so an interruption after this
                // point is visible in the record.
                Save(r with { State = "Restoring" });
                // CreateNew fails if the path appeared since the existence check, instead of
                // replacing it.
                using (var f = PrivateArtifactFile.CreateNew(r.Source))
                {
                    var same = f.SafeFileHandle;
                    if (!string.Equals(Final(same), r.Source, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Restore path changed");
                    f.Write(data); f.Flush(true);
                    f.Position = 0;
                    // The written file is re-read through the same handle and hashed, so a short
                    // or corrupted write fails the restore.
                    if (Convert.ToHexString(SHA256.HashData(f)) != r.Hash) throw new IOException("Restore readback mismatch");
                    byte[] descriptor = Convert.FromBase64String(r.Security);
                    var raw = new RawSecurityDescriptor(descriptor, 0);
                    // The flag value depends on whether the saved descriptor marks its DACL
                    // protected, so inheritance is set the same way as on the original.
                    uint secured = 4 | ((raw.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0
                        ? 0x80000000 : 0x20000000);
                    RestoreSecurity(same, secured, descriptor);
                    if (!SafeCleanup.SameFileSecurity(SafeCleanup.CaptureSecurity(same), descriptor))
                        throw new CleanupBlockedException(new("RESTORE_ACL_MISMATCH", "RestoreAclReadback"), id);
                    // The write time is set last, after all writes, so the recorded modified time
                    // holds.
                    long ft = new DateTime(r.Modified, DateTimeKind.Utc).ToFileTimeUtc();
                    if (!SetFileTime(same, 0, 0, ref ft)) throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                Save(r with { State = "Restored" });
                return new(id, "Restored", r.Bytes, false, true, true);
            }
            catch (Exception failure)
            {
                SaveRecovery(r, failure);
                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(data);
                CryptographicOperations.ZeroMemory(cipher);
            }
    }
    /// <summary>
    /// Each record goes through Read, so any record that fails validation makes the whole listing
    /// throw.
    /// </summary>
    internal IReadOnlyList<CleanupRecord> Records() => Directory.EnumerateFiles(folder, "*.json")
        .Select(p => Read(Path.GetFileNameWithoutExtension(p))).ToArray();
    private static bool OriginalPresent(CleanupRecord r)
    {
        try
        {
            using var handle = SafeCleanup.CreateFile(r.Source, 0x80020080u, 1, 0, 3, 0x200000u, 0);
            if (handle.IsInvalid || !SafeCleanup.GetFileInformationByHandle(handle, out var info) || info.Links != 1 ||
                (info.Attributes & 0x417) != 0 || !string.Equals(Final(handle), r.Source, StringComparison.OrdinalIgnoreCase) ||
                (long)((ulong)info.SizeHigh << 32 | info.SizeLow) != r.Bytes ||
                DateTime.FromFileTimeUtc(((long)info.WriteHigh << 32) + info.WriteLow).Ticks != r.Modified)
                return false;
            using var file = new FileStream(handle, FileAccess.Read);
            return Convert.ToHexString(SHA256.HashData(file)) == r.Hash &&
                SafeCleanup.SameFileSecurity(SafeCleanup.CaptureSecurity(handle), Convert.FromBase64String(r.Security));
        }
        catch { return false; }
    }
    /// <summary>
    /// Counts records outside the settled states, e.g. Deleting, NeedsRecovery, Restoring or
    /// RestoreConflict. An unreadable record also counts.
    /// </summary>
    internal static int Pending()
    {
        string folder = Path.Combine(DataPaths.Root, "Backups", "ReversibleCleanup");
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.json").Count(f =>
            {
                try
                {
                    string s = PhysicalGpuValidation.Load<CleanupRecord>(f).State;
                    return s is not ("Quarantined" or "Restored" or "OriginalPreserved" or "BackedUp");
                }
                catch { return true; }
            })
            : 0;
    }
    internal static string RestoreAll()
    {
        string folder = Folder;
        if (!Directory.Exists(folder)) return "";
        var manager = new ReversibleCleanup(folder, Environment.MachineName, Engine.Sid());
        var results = new List<string>();
        // Records that never lost their source, or are already restored, are skipped.
        foreach (var r in manager.Records().Where(r => r.State is not ("Restored" or "OriginalPreserved" or "BackedUp")))
        {
            var outcome = manager.Restore(r.Id);
            results.Add(r.Id + " | " + outcome.Status);
            // Stops at the first outcome that is not restore-verified, so later records wait for
            // the next run; an exception from Restore stops it too.
            if (!outcome.RestoreVerified) break;
        }
        return string.Join(Environment.NewLine, results);
    }
    internal static string History()
    {
        string folder = Path.Combine(DataPaths.Root, "Backups", "ReversibleCleanup");
        return Directory.Exists(folder)
            ? string.Join(Environment.NewLine, Directory.EnumerateFiles(folder, "*.json").Select(f =>
            {
                try
                {
                    var r = PhysicalGpuValidation.Load<CleanupRecord>(f);
                    return $"{r.Id} | {r.State} | {r.Bytes} bytes";
                }
                catch { return "NeedsRecovery"; }
            }))
            : "";
    }
    internal static string Final(SafeFileHandle h)
    {
        // The 32,768-character buffer holds an extended-length path. A return value at or above
        // capacity means the path did not fit and is treated as unavailable.
        var b = new StringBuilder(32_768);
        uint n = SafeCleanup.GetFinalPathNameByHandle(h, b, (uint)b.Capacity, 0);
        if (n == 0 || n >= b.Capacity) throw new IOException("Path proof unavailable");
        string text = b.ToString();
        // The \\?\ prefix is removed so results can be compared with ordinary full paths.
        return text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text[4..] : text;
    }

    // Re-open and compare each parent by handle before pointing a handle at a leaf.
    internal static Parents HoldParents(string root)
    {
        // The returned Parents owns every handle opened here. The caller disposes it, and the
        // catch disposes it if any check fails.
        var parents = new Parents();
        try
        {
            if (!LocalPathPolicy.TryFixedLocal(root, out string normalized))
                throw new IOException("Non-local parent chain rejected before opening");
            var chain = new Stack<DirectoryInfo>();
            // Pushing from the leaf up means the stack yields the drive root first, so each
            // directory is checked before its child.
            for (DirectoryInfo? current = new(normalized); current is not null; current = current.Parent) chain.Push(current);
            foreach (var directory in chain)
            {
                const uint directoryOpen = 0x81;
                // The handle is added before it is checked, so a failed or invalid open is still
                // disposed.
                var handle = SafeCleanup.CreateFile(directory.FullName, directoryOpen, 3, 0, 3,
                    0x2200000u, 0); parents.Handles.Add(handle);
                // A directory fails if it cannot be opened or queried, if it has the 0x400
                // attribute, or if its resolved path differs from the expected one.
                if (handle.IsInvalid || !SafeCleanup.GetFileInformationByHandle(handle, out var info) ||
                    (info.Attributes & 0x400) != 0 || !string.Equals(Path.TrimEndingDirectorySeparator(Final(handle)),
                        Path.TrimEndingDirectorySeparator(directory.FullName), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Directory link or identity changed");
            }
            return parents;
        }
        catch { parents.Dispose(); throw; }
    }

    /// <summary>
    /// Only the DACL of the saved descriptor is applied; owner, group and SACL are passed as zero.
    /// </summary>
    private static void RestoreSecurity(SafeFileHandle handle, uint flags, byte[] descriptor)
    {
        var raw = new RawSecurityDescriptor(descriptor, 0);
        var dacl = raw.DiscretionaryAcl ?? throw new IOException("Missing saved ACL");
        byte[] bytes = new byte[dacl.BinaryLength]; dacl.GetBinaryForm(bytes, 0);
        // The ACL bytes go into unmanaged memory for the native call and are freed in the finally
        // even if the call fails.
        nint dataAcl = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, dataAcl, bytes.Length);
            uint status = SetSecurityInfo(handle, 1, flags, 0, 0, dataAcl, 0);
            if (status != 0) throw new Win32Exception((int)status);
        }
        finally { Marshal.FreeHGlobal(dataAcl); }
    }
    /// <summary>
    /// Holds the parent-directory handles for as long as a checked operation needs them and closes
    /// them all on dispose.
    /// </summary>
    internal sealed class Parents : IDisposable
    {
        internal List<SafeFileHandle> Handles = [];
        public void Dispose() { foreach (var h in Handles) h.Dispose(); }
    }
}
