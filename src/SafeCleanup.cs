/*
 * Finds and deletes old .tmp/.temp files directly inside a validated user or Windows Temp folder.
 * The root lookups and ValidateRoot reject redirected, non-fixed or reparse-point paths. Preview
 * lists candidates with their size and write time. Execute re-checks each candidate on an
 * exclusively opened handle before setting its delete disposition, and it compares that handle's
 * metadata with the Preview values, so its list should come from Preview for the same root and
 * minimumDays. The security helpers read a handle's owner and DACL as raw descriptor bytes and map
 * problems to CleanupIssue codes.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace PCOptimizer;

internal static class SafeCleanup
{
    /// <summary>
    /// Defaults to false. While it is false, Execute deletes nothing and reports every listed item
    /// as skipped with PERMANENT_DELETE_DISABLED.
    /// </summary>
    internal static bool PermanentDeleteForFixtures;

    /// <summary>
    /// The fields follow the order in which GetFileInformationByHandle fills its output. Times and
    /// size are split into low and high 32-bit halves, which Execute recombines with a 32-bit
    /// shift.
    /// </summary>
    internal struct FileInfoNative
    {
        public uint Attributes;
        public uint CreateLow;
        public uint CreateHigh;
        public uint AccessLow;
        public uint AccessHigh;
        public uint WriteLow;
        public uint WriteHigh;
        public uint VolumeSerial;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }
    /// <summary>
    /// A single byte set to 1 requests deletion, and Marshal.SizeOf supplies the size passed with
    /// it.
    /// </summary>
    private struct Disposition { public byte DeleteFile; }
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileNative(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfoNative info);
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, System.Text.StringBuilder path, uint size, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int cls, ref Disposition info, uint size);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern uint GetSecurityInfo(SafeFileHandle handle, int objectType, uint securityInformation, nint owner, nint group, out nint dacl, nint sacl, out nint securityDescriptor);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern uint GetSecurityDescriptorLength(nint descriptor);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    internal static string UserTempRoot()
    {
        // AAD/enterprise profiles can redirect LocalApplicationData. Refuse that
        // identity mismatch instead of skipping a user-wide private inspection.
        var target = Path.GetFullPath(Path.Combine(Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), "Temp")).TrimEnd(Path.DirectorySeparatorChar);
        var actual = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(target, actual, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("TEMP yolu standart kullanıcı Temp klasörü değil; temizlik atlandı.");
        ValidateRoot(target);
        return target;
    }

    internal static string WindowsTempRoot()
    {
        // Without Administrators role membership nothing else is checked. The Windows folder's
        // drive must also be a fixed drive before Windows\Temp is validated.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Windows Temp için yönetici oturumu gerekir.");
        var windows = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows)).TrimEnd(Path.DirectorySeparatorChar);
        var currentRoot = Path.GetPathRoot(windows);
        // Roots/drive metadata only; never enumerate personal files and never follow non-local/device paths.
        if (string.IsNullOrEmpty(currentRoot) || new DriveInfo(currentRoot).DriveType != DriveType.Fixed) throw new InvalidOperationException("Windows Temp yerel sabit diskte doğrulanamadı.");
        var root = Path.Combine(windows, "Temp");
        ValidateRoot(root);
        return root;
    }

    /// <summary>
    /// Throws unless LocalPathPolicy accepts the path as fixed and local, the path is not a drive
    /// root, and every level from the drive root down exists as a directory without a reparse
    /// point. A missing level makes File.GetAttributes throw.
    /// </summary>
    internal static void ValidateRoot(string path)
    {
        if (!LocalPathPolicy.TryFixedLocal(path, out var full)) throw new InvalidOperationException("Yalnız yerel sabit disk yolu desteklenir; ağ/device yolu sorgulanmadı.");
        var chain = new DirectoryInfo(full);
        // Only a real Temp directory is eligible. The drive root itself is never
        // inspected/deleted even if Windows redirects the folder elsewhere.
        if (chain.Parent == null) throw new InvalidOperationException("Temp klasörü bulunamadı.");
        var ancestors = new Stack<DirectoryInfo>();
        // Pushing from the leaf upward means iterating the stack checks the drive root first and
        // the Temp folder last.
        for (var level = chain; level != null; level = level.Parent) ancestors.Push(level);
        foreach (var level in ancestors)
        {
            var attributes = File.GetAttributes(level.FullName);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0)
                throw new InvalidOperationException("Temp yolunda bağlantı/junction var; işlem durduruldu.");
        }
    }

    /// <summary>
    /// Returns at most 10,000 top-level .tmp/.temp files that are not hidden, system, directory or
    /// reparse entries and are at least minimumDays old. Files whose metadata read fails with an
    /// I/O or access error are left out silently. The recorded length and write ticks are what
    /// Execute later matches.
    /// </summary>
    internal static List<CleanItem> Preview(string root, DateTime nowUtc, int minimumDays = 7)
    {
        if (minimumDays < 7) throw new ArgumentOutOfRangeException(nameof(minimumDays));
        ValidateRoot(root);
        var files = new List<CleanItem>();
        // TopDirectoryOnly deliberately excludes shell lock/index/cache databases
        // in subfolders even if their extension is .tmp.
        // Limit first; do not retain all enumerated paths before applying the cap.
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
        {
            if (files.Count >= 10000) break;
            try
            {
                var info = new FileInfo(path);
                var ext = info.Extension;
                if (!ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".temp", StringComparison.OrdinalIgnoreCase)) continue;
                if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) continue;
                // Example: with minimumDays 7, a file written five days before nowUtc is after the
                // cutoff and is left out, while one written exactly seven days before is kept.
                if (info.LastWriteTimeUtc > nowUtc.AddDays(-minimumDays)) continue;
                files.Add(new CleanItem(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks, null, null));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return files;
    }

    /// <summary>
    /// Each item processed gets one decision, Removed or Skipped, and items not reached after
    /// cancellation get none and are not counted. The two early returns report every item as
    /// skipped without touching disk. Only after them are minimumDays and the root checked, and a
    /// failing ValidateRoot throws instead of producing decisions.
    /// </summary>
    internal static CleanResult Execute(string root, IReadOnlyCollection<CleanItem> list, DateTime nowUtc, CancellationToken token = default, int minimumDays = 7)
    {
        UserAgreement.RequireAccepted();
        var execution = CleanupExecutionContext.Check();
        if (execution != null) return new CleanResult(0, 0, list.Count, token.IsCancellationRequested, [.. list.Select(item => new CleanupDecision(Path.GetFileName(item.Path), SafeCleanupDecision.Skipped, execution))]);
        if (minimumDays < 7) throw new ArgumentOutOfRangeException(nameof(minimumDays));
        if (!PermanentDeleteForFixtures) return new CleanResult(0, 0, list.Count, token.IsCancellationRequested, [.. list.Select(item => new CleanupDecision(Path.GetFileName(item.Path), SafeCleanupDecision.Skipped, new CleanupIssue("PERMANENT_DELETE_DISABLED", "LegacyGate", null)))]);
        ValidateRoot(root);
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        int removed = 0, skipped = 0; long bytes = 0; bool cancelled = false;
        var decisions = new List<CleanupDecision>();
        // Shared by every rejection path so the skipped counter and the decision list stay in
        // step.
        void Skip(CleanItem item, CleanupIssue issue)
        {
            skipped++;
            decisions.Add(new CleanupDecision(Path.GetFileName(item.Path), SafeCleanupDecision.Skipped, issue));
        }
        foreach (var selected in list)
        {
            if (token.IsCancellationRequested) { cancelled = true; break; }
            // Any of the five caught exception types, including one from HoldParents, turns into a
            // ROOT_UNSAFE skip for this item only, and the loop continues.
            try
            {
                // The delete handle is the operation authority. Pathname checks
                // up front only provide early accounting and remain contained.
                // Hold every pathname parent open across selected-file handling.
                // This blocks sustained replacement of ancestors and thereby every
                // canonical child/grandchild delete approval, not just direct files.
                using var holdParents = ReversibleCleanup.HoldParents(normalizedRoot);
                // Only direct children qualify. For root C:\T, C:\T\a.tmp passes, but
                // C:\T\sub\a.tmp has parent C:\T\sub and is skipped as OUTSIDE_ROOT.
                if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(selected.Path)), normalizedRoot, StringComparison.OrdinalIgnoreCase)) { Skip(selected, new("OUTSIDE_ROOT", "LegacyValidate")); continue; }
                var ext = Path.GetExtension(selected.Path);
                if (!ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".temp", StringComparison.OrdinalIgnoreCase)) { Skip(selected, new("PROTECTED_TYPE", "LegacyValidate")); continue; }
                // Non-shared handle: metadata, final path and delete cannot be raced.
                // DELETE is inspection access; it does not grant unrelated data writes.
                // No reparse allowed and no backup/SeBackup privilege is enabled.
                using var handle = CreateFile(selected.Path, 0x00030080, 0, 0, 3, 0x00200000, 0);
                // OpenIssue turns an access-denied failure into an ACL issue when a second,
                // read-only open can show one.
                if (handle.IsInvalid) { Skip(selected, OpenIssue(selected.Path, "LegacyOpen", Marshal.GetLastWin32Error())); continue; }
                if (!GetFileInformationByHandle(handle, out var info)) { Skip(selected, CleanupDiagnostics.Native("LegacyInformation", Marshal.GetLastWin32Error())); continue; }
                const uint protectedAttributes = 0x00000400 | 0x00000001 | 0x00000002 | 0x00000004 | 0x00000010;
                if ((info.Attributes & protectedAttributes) != 0) { Skip(selected, new("PROTECTED_TYPE", "LegacyAttributes")); continue; }
                // A link count other than one, whether extra hard links or none, skips the file
                // rather than unlinking one name.
                if (info.Links != 1) { Skip(selected, new("UNSAFE_LINK", "LegacyLinks")); continue; }
                var securityBlocker = SecurityIssue(handle, "LegacySecurity");
                if (securityBlocker != null) { Skip(selected, securityBlocker); continue; }
                // Example: SizeHigh 1 and SizeLow 0 give 4,294,967,296 bytes, which is over the
                // 268,435,456-byte (256 MiB) cap, so the file is skipped as FILE_TOO_LARGE.
                long lockedSize = ((long)info.SizeHigh << 32) | info.SizeLow;
                if (lockedSize > 268_435_456) { Skip(selected, new("FILE_TOO_LARGE", "LegacySize")); continue; }
                // For an unchanged file, the recombined FILETIME converts to the same Ticks that
                // Preview stored from LastWriteTimeUtc.
                var lockedWriteUtc = DateTime.FromFileTimeUtc(((long)info.WriteHigh << 32) | info.WriteLow);
                // Compare every preview identity and rule on the exact opened object.
                if (lockedSize != selected.Size || lockedWriteUtc.Ticks != selected.ModifiedUtcTicks) { Skip(selected, new("FILE_CHANGED", "LegacyMetadata")); continue; }
                // Repeats Preview's age rule against this call's nowUtc, so a list built earlier
                // is judged by the current cutoff.
                if (lockedWriteUtc > nowUtc.AddDays(-minimumDays)) { Skip(selected, new("TOO_RECENT", "LegacyAge")); continue; }
                // The final path is owned by this same locked object, so a change
                // between validation and delete cannot hide outside the preview root.
                var finalPath = new System.Text.StringBuilder(32768);
                uint finalLength = GetFinalPathNameByHandle(handle, finalPath, (uint)finalPath.Capacity, 0);
                // Zero means the call failed, and a value at or above the capacity means the path
                // did not fit. Both cases skip the item.
                if (finalLength == 0 || finalLength >= (uint)finalPath.Capacity) { Skip(selected, CleanupDiagnostics.Native("LegacyFinalPath", Marshal.GetLastWin32Error())); continue; }
                var lockedPath = finalPath.ToString();
                // Example: \\?\C:\T\a.tmp becomes C:\T\a.tmp before it is compared with the
                // selected path's full form. Any other resolved path skips as PATH_CHANGED.
                if (lockedPath.StartsWith(@"\\?\", StringComparison.Ordinal)) lockedPath = lockedPath[4..];
                if (!string.Equals(lockedPath, Path.GetFullPath(selected.Path), StringComparison.OrdinalIgnoreCase)) { Skip(selected, new("PATH_CHANGED", "LegacyFinalPath")); continue; }
                var disposition = new Disposition { DeleteFile = 1 };
                if (!SetFileInformationByHandle(handle, 4, ref disposition, (uint)Marshal.SizeOf<Disposition>())) { Skip(selected, CleanupDiagnostics.FromException("LegacyDelete", new Win32Exception(Marshal.GetLastWin32Error()), "DELETE_REJECTED")); continue; }
                // Counts the locked size, which already equals the Preview size at this point.
                removed++; bytes += lockedSize; decisions.Add(new CleanupDecision(Path.GetFileName(selected.Path), SafeCleanupDecision.Removed, null));
            }
            catch (Win32Exception ex) { Skip(selected, CleanupDiagnostics.FromException("LegacyValidation", ex, "ROOT_UNSAFE")); }
            catch (IOException ex) { Skip(selected, CleanupDiagnostics.FromException("LegacyValidation", ex, "ROOT_UNSAFE")); }
            catch (UnauthorizedAccessException ex) { Skip(selected, CleanupDiagnostics.FromException("LegacyValidation", ex, "ROOT_UNSAFE")); }
            catch (ArgumentException ex) { Skip(selected, CleanupDiagnostics.FromException("LegacyValidation", ex, "ROOT_UNSAFE")); }
            catch (InvalidOperationException ex) { Skip(selected, CleanupDiagnostics.FromException("LegacyValidation", ex, "ROOT_UNSAFE")); }
        }
        return new CleanResult(removed, bytes, skipped, cancelled, decisions);
    }

    /// <summary>
    /// Any issue counts, so a descriptor that cannot be read is treated like a deny.
    /// </summary>
    internal static bool DaclContainsDenyOrUnknown(SafeFileHandle handle) => SecurityIssue(handle, "Security") != null;

    // GetSecurityInfo returns ERROR_ACCESS_DENIED both for an ACL the current
    // user cannot rewrite and for an ancestor traverse denial on a read-only
    // open. The latter is inaccessible but inert after path proof/lock, so don't
    // report it as a protected-security block. A read-only RawACL that cannot be
    // serialized/inspected remains fail-closed as SECURITY_UNREADABLE.
    internal static CleanupIssue OpenIssue(string path, string stage, int error)
    {
        // Windows can deny DELETE on ordinary-looking files via an ACE while the
        // same user has READ on both handles. Keep that as a protected file, not
        // a lock warning, so downstream/root cleanup remains honestly gated.
        if (error == 5)
        {
            try
            {
                // The retry asks for fewer rights and shares read, write and delete, so it can
                // succeed where the exclusive open failed. Any failure here is swallowed, and the
                // plain native error is returned instead.
                using var readOnlyHandle = CreateFile(path, 0x00020080, (uint)(FileShare.Read | FileShare.Write | FileShare.Delete), 0, 3, 0x00200000, 0);
                if (!readOnlyHandle.IsInvalid && SecurityIssue(readOnlyHandle, stage) is { } acl) return acl with { NativeError = error };
            }
            catch { }
        }
        return CleanupDiagnostics.Native(stage, error);
    }

    /// <summary>
    /// Copies the owner and DACL descriptor into at most 1,048,576 bytes (1 MiB) and judges it
    /// against the current user. Any failure becomes SECURITY_UNREADABLE rather than propagating,
    /// and finally releases the native buffer on every path.
    /// </summary>
    internal static CleanupIssue? SecurityIssue(SafeFileHandle handle, string stage)
    {
        nint descriptor = nint.Zero;
        try
        {
            uint result = GetSecurityInfo(handle, 1, 0x00000001 | 0x00000004, 0, 0, out _, 0, out descriptor);
            // A nonzero result is kept as the issue's error code, and a zero result with no
            // descriptor carries none.
            if (result != 0 || descriptor == nint.Zero) return new CleanupIssue("SECURITY_UNREADABLE", stage, unchecked((int)result));
            uint length = GetSecurityDescriptorLength(descriptor);
            if (length == 0 || length > 1_048_576) return new CleanupIssue("SECURITY_UNREADABLE", stage);
            var bytes = new byte[(int)length];
            Marshal.Copy(descriptor, bytes, 0, (int)length);
            using var identity = WindowsIdentity.GetCurrent();
            return SecurityDescriptorIssue(bytes, identity.User, stage);
        }
        catch (Exception ex) { return CleanupDiagnostics.FromException(stage, ex, "SECURITY_UNREADABLE"); }
        finally { if (descriptor != nint.Zero) LocalFree(descriptor); }
    }

    /// <summary>
    /// Checks run in order. A missing DACL, owner or user gives SECURITY_UNREADABLE, and a
    /// different owner gives OWNER_MISMATCH even if deny ACEs exist. Any access-denied qualified
    /// ACE gives ACL_DENY. Otherwise the result is null.
    /// </summary>
    internal static CleanupIssue? SecurityDescriptorIssue(byte[] data, SecurityIdentifier? user, string stage)
    {
        var descriptor = new RawSecurityDescriptor(data, 0);
        if (descriptor.DiscretionaryAcl is not { } acl || descriptor.Owner is null || user is null) return new("SECURITY_UNREADABLE", stage);
        if (!descriptor.Owner.Equals(user)) return new("OWNER_MISMATCH", stage);
        foreach (GenericAce ace in acl)
            if (ace is QualifiedAce { AceQualifier: AceQualifier.AccessDenied })
                return new("ACL_DENY", stage);
        return null;
    }

    /// <summary>
    /// True only when both descriptors have the same non-null owner, the same DACL-protected flag
    /// and byte-identical DACLs. Other control flags are ignored.
    /// </summary>
    internal static bool SameFileSecurity(byte[] left, byte[] right)
    {
        // Compare only protectable rights; inherited/restore metadata differences
        // are not user acceptance but dangerous local security grants are.
        var a = new RawSecurityDescriptor(left, 0);
        var b = new RawSecurityDescriptor(right, 0);
        if (a.Owner == null || b.Owner == null || !a.Owner.Equals(b.Owner) || (a.ControlFlags & ControlFlags.DiscretionaryAclProtected) != (b.ControlFlags & ControlFlags.DiscretionaryAclProtected) || a.DiscretionaryAcl == null || b.DiscretionaryAcl == null) return false;
        var leftAcl = new byte[a.DiscretionaryAcl.BinaryLength];
        var rightAcl = new byte[b.DiscretionaryAcl.BinaryLength];
        a.DiscretionaryAcl.GetBinaryForm(leftAcl, 0);
        b.DiscretionaryAcl.GetBinaryForm(rightAcl, 0);
        return leftAcl.SequenceEqual(rightAcl);
    }

    /// <summary>
    /// Reads the same descriptor as SecurityIssue but returns the raw bytes that SameFileSecurity
    /// accepts, and throws instead of returning an issue.
    /// </summary>
    internal static byte[] CaptureSecurity(SafeFileHandle handle)
    {
        nint descriptor = nint.Zero;
        try
        {
            uint result = GetSecurityInfo(handle, 1, 0x00000001 | 0x00000004, 0, 0, out _, 0, out descriptor);
            if (result != 0 || descriptor == nint.Zero) throw new Win32Exception(unchecked((int)result));
            uint length = GetSecurityDescriptorLength(descriptor);
            if (length == 0 || length > 1_048_576) throw new IOException("Invalid file security");
            var bytes = new byte[(int)length];
            Marshal.Copy(descriptor, bytes, 0, (int)length);
            return bytes;
        }
        finally { if (descriptor != nint.Zero) LocalFree(descriptor); }
    }

    /// <summary>
    /// Names under 248 characters pass unchanged. Longer names whose full path starts with a drive
    /// letter, colon and backslash get the \\?\ prefix, so a 300-character C:\ path becomes
    /// \\?\C:\... A long UNC path fails the drive test and is returned as given.
    /// </summary>
    internal static string NativePath(string name)
    {
        if (name.Length < 248) return name;
        var full = Path.GetFullPath(name);
        return full.Length >= 248 && full.Length > 3 && char.IsAsciiLetter(full[0]) && full[1] == ':' && full[2] == '\\' ? @"\\?\" + full : name;
    }

    // Every file open in cleanup bypasses shell copy/rename/security-restore paths.
    internal static SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template) => CreateFileNative(NativePath(name), access, share, security, creation, flags, template);

    /// <summary>
    /// Applies Execute's delete disposition to a handle the caller opened and validated, throwing
    /// Win32Exception with the last error if it is refused.
    /// </summary>
    internal static void DeleteOpened(SafeFileHandle handle)
    {
        var disposition = new Disposition { DeleteFile = 1 };
        if (!SetFileInformationByHandle(handle, 4, ref disposition, (uint)Marshal.SizeOf<Disposition>())) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
