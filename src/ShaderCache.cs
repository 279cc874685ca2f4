using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PCOptimizer;

/// <summary>Recreatable DirectX/driver/Steam shader caches. The unsafe-looking part is honest: these files
/// ARE deleted WITHOUT a backup, because shaders rebuild on first launch and a backup of a GPU cache is useless
/// junk. The folder itself stays (the driver expects it to exist). Unverified caches are opt-in, and clearing
/// runs only while no game is running.
///
/// Every candidate is re-derived from the real roots (never hardcoded) and must sit under the running user's
/// profile before anything is deleted.</summary>
internal static partial class ShaderCache
{
    internal const string Kind = "ShaderCache";

    // Game launchers whose presence means a game may be running.
    internal static readonly HashSet<string> LauncherProcesses = new(StringComparer.OrdinalIgnoreCase)
    { "steam", "steamwebhelper", "EpicGamesLauncher", "EpicWebHelper", "Battle.net",
      "RiotClientServices", "GalaxyClient", "EADesktop", "UbisoftConnect", "upc", "Origin" };

    private static readonly Regex LibraryPath = new("\"path\"\\s+\"([^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Real shader-cache folders. Returns the VERIFIED ones by default — the literal, well-known
    /// driver cache locations — and, only when <paramref name="includeUnverified"/> is set (the user opted into
    /// "also clean unverified shader caches"), Steam's shadercache folders and the remaining vendor caches.</summary>
    internal static IReadOnlyList<ShaderTarget> Targets(ShaderRoots roots, IEnumerable<string> steamLibraries, bool includeUnverified)
    {
        var local = roots.Local;
        var list = new List<ShaderTarget>
        {
            new("D3DSCache", Path.Combine(local, "D3DSCache"), true),
            new("NVIDIA-DXCache", Path.Combine(local, "NVIDIA", "DXCache"), true),
            new("NVIDIA-GLCache", Path.Combine(local, "NVIDIA", "GLCache"), true),
            new("AMD-DxCache", Path.Combine(local, "AMD", "DxCache"), true),
            new("AMD-DxcCache", Path.Combine(local, "AMD", "DxcCache"), true),
            new("AMD-GLCache", Path.Combine(local, "AMD", "GLCache"), true),
            new("Intel-LocalLowShaderCache", roots.LocalLow is null ? "" : Path.Combine(roots.LocalLow, "Intel", Kind), true),
            new("AMD-VkCache", Path.Combine(local, "AMD", "VkCache"), false),        // Vulkan pipeline caches rebuild
            new("Intel-LocalShaderCache", Path.Combine(local, "Intel", Kind), false),
        };
        foreach (var library in steamLibraries)
        {
            var dir = Path.Combine(library, "steamapps", "shadercache");
            try
            {
                if (!Directory.Exists(dir)) continue;
                // At most 2,048 app folders are taken per library.
                foreach (var child in new DirectoryInfo(dir).EnumerateDirectories().Take(2048))
                {
                    if ((child.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // Only all-digit names become targets, so Steam's shader folders named by app
                    // number qualify and anything else is ignored.
                    if (child.Name.All(char.IsAsciiDigit)) list.Add(new ShaderTarget("Steam-" + child.Name, child.FullName, false));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Empty paths come from a missing LocalLow. Unverified targets survive only when the user
        // opted in.
        return list.Where(t => t.Path.Length > 0 && (t.Verified || includeUnverified)).ToList();
    }

    /// <summary>Every Steam library = the one next to the install + whatever libraryfolders.vdf points at
    /// (games often live on a second drive). The VDF is parsed only for "path" strings, each of which must
    /// still resolve to a real local drive.</summary>
    internal static IReadOnlyList<string> SteamLibraries(string? steamRoot)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(steamRoot)) return result;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string p)
        {
            try
            {
                // At most 32 libraries are kept. Duplicates are compared by full path, ignoring
                // case, and non-fixed-local paths are dropped.
                if (result.Count < 32 && LocalPathPolicy.TryFixedLocal(p, out var full) && seen.Add(full)) result.Add(full);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { }
        }
        // The Steam root is added first, so it is always the first library when it qualifies.
        Add(steamRoot);
        foreach (var vdf in new[] { Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf"),
                                    Path.Combine(steamRoot, "config", "libraryfolders.vdf") })
        {
            try
            {
                var info = new FileInfo(vdf);
                // Files over 1 MiB and files that are reparse points are not read.
                if (!info.Exists || info.Length > 1024 * 1024 || (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                foreach (Match m in LibraryPath.Matches(File.ReadAllText(vdf)))
                    Add(m.Groups[1].Value.Replace("\\\\", "\\"));   // VDF escapes backslashes as \\
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return result;
    }

    /// <summary>The running user's Steam root, from HKCU\Software\Valve\Steam SteamPath.</summary>
    internal static string? SteamRoot()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // Forward slashes are turned into backslashes before GetFullPath.
            if (key?.GetValue("SteamPath") is string p && p.Length > 0) return Path.GetFullPath(p.Replace('/', '\\'));
        }
        catch (Exception ex) when (ex is SecurityException or IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    /// <summary>True when the path is the base folder itself or lies beneath it; ".." segments are refused.</summary>
    internal static bool Inside(string baseFolder, string path)
    {
        try
        {
            // ".." is checked on the raw string because GetFullPath would collapse it and hide the
            // escape.
            if (path.Split('\\', '/').Contains("..")) return false;
            var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseFolder));
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            return full.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                   || full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetLongPathNameW(string shortPath, StringBuilder longPath, uint size);

    /// <summary>A comparable form of a local path: device prefixes are stripped, UNC paths are refused and
    /// 8.3 short aliases resolve to the long path. This form is used only for comparison.</summary>
    internal static string? Normalize(string path)
    {
        try
        {
            // Extended/device namespaces and UNC do not belong to local cache folders.
            if (path.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) return null;
            if (path.StartsWith("\\\\?\\", StringComparison.Ordinal) || path.StartsWith("\\\\.\\", StringComparison.Ordinal))
                path = path[4..];
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // A leading double backslash after GetFullPath means the path still names a network
            // share.
            if (full.StartsWith("\\\\", StringComparison.Ordinal)) return null;           // UNC target
            var buf = new StringBuilder(32_768);
            var got = GetLongPathNameW(full, buf, (uint)buf.Capacity);
            // GetLongPathNameW returns 0 on failure (for example, a missing path) and the needed
            // size when the buffer is too small. In both cases the unresolved full path is kept.
            if (got > 0 && got < buf.Capacity) full = Path.TrimEndingDirectorySeparator(buf.ToString());
            return full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>A folder is a shader cache only when it is EXACTLY one of the verified targets (re-derived from
    /// the actual roots, spellings compared through Normalize) — not merely "shaped" like one — and only when
    /// the local root lies inside the user's profile. An opted-in scan passes its Steam libraries, and then the
    /// unverified targets count too.</summary>
    internal static bool IsShaderTargetPath(string baseFolder, ShaderRoots? roots = null, IReadOnlyList<string>? unverifiedLibraries = null)
    {
        roots ??= ShaderRoots.Known();
        var profile = Normalize(roots.Profile);
        var local = Normalize(roots.Local);
        var target = Normalize(baseFolder);
        // A profile of three characters or fewer, such as a drive root like "C:\", would put every
        // local path inside it, so it is refused.
        if (profile is null || local is null || target is null || profile.Length < 4) return false;
        var localLow = roots.LocalLow is null ? null : Normalize(roots.LocalLow);
        if (!InUserProfile(local)) return false;                                    // never someone else's profile
        // The appended backslash means a path equal to the profile itself does not count as inside
        // it.
        bool InUserProfile(string? p) => p is not null && p.StartsWith(profile + "\\", StringComparison.OrdinalIgnoreCase);
        // Only the verified list is rebuilt here, unless the caller opted into unverified caches.
        // A folder passes only when it equals one of those paths after normalization.
        foreach (var t in Targets(new ShaderRoots(profile, local,
                     InUserProfile(localLow) ? localLow : null), unverifiedLibraries ?? Array.Empty<string>(), unverifiedLibraries is not null))
        {
            var full = Normalize(t.Path);
            if (full is not null && string.Equals(full, target, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Games or launchers running. Checked right before each folder is cleared.</summary>
    internal static bool UserOfCacheRunning()
    {
        if (Engine.KnownGameRunning()) return true;
        var all = Process.GetProcesses();
        try
        {
            // ProcessName throws for processes that exited after the snapshot; such a process is
            // ignored. Every Process object is disposed, even after a match.
            foreach (var p in all)
                try { if (LauncherProcesses.Contains(p.ProcessName)) return true; }
                catch { }
        }
        finally { foreach (var p in all) p.Dispose(); }
        return false;
    }

    /// <summary>Bounded enumeration of the files under a folder. Reparse points are never followed; folders
    /// that cannot be read are skipped.</summary>
    private static IEnumerable<(string Dir, FileInfo File)> Files(string baseFolder, int limit)
    {
        var pending = new Stack<string>();
        pending.Push(baseFolder);
        int count = 0;
        while (pending.Count > 0 && count < limit)
        {
            var dir = pending.Pop();
            DirectoryInfo info;
            FileSystemInfo[] entries;
            try
            {
                info = new DirectoryInfo(dir);
                // The base folder is checked too, so a junction passed in as the root is not
                // walked.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            try { entries = info.GetFileSystemInfos(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var entry in entries)
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                // Folders go on a stack, so the walk is depth-first and its order is not sorted.
                if ((entry.Attributes & FileAttributes.Directory) != 0) { pending.Push(entry.FullName); continue; }
                // Only files count toward the limit; folders are pushed without counting. The walk
                // stops on the first file past the limit, so at most limit files are yielded.
                if (++count > limit) yield break;
                yield return (dir, (FileInfo)entry);
            }
        }
    }

    /// <summary>
    /// This is a mutable static, so changing it changes the cap for every later Scan and
    /// Read.
    /// </summary>
    internal static int MaxScannedFiles = 200_000;

    /// <summary>Per-folder totals. A folder that exceeds the limit is still listed with the size that was
    /// measured, marked Truncated so the UI says it was only partially measured.</summary>
    internal static List<ShaderGroup> Scan(IEnumerable<ShaderTarget> targets, ShaderRoots? roots = null, IReadOnlyList<string>? unverifiedLibraries = null)
    {
        var list = new List<ShaderGroup>();
        foreach (var t in targets)
        {
            string baseFolder;
            try
            {
                // The checks run in order: the folder exists, it is fixed-local, and it equals a
                // verified (or opted-in unverified) target. ValidateRoot can throw, and the catch
                // below turns that into a skip.
                if (!Directory.Exists(t.Path) || !LocalPathPolicy.TryFixedLocal(t.Path, out baseFolder) || !IsShaderTargetPath(baseFolder, roots, unverifiedLibraries)) continue;
                // Prove the folder is well-formed before it is even considered.
                SafeCleanup.ValidateRoot(baseFolder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { continue; }
            var usage = Measure(baseFolder);
            // Empty folders produce no group and therefore no action.
            if (usage.Files > 0) list.Add(new ShaderGroup(t.Id, baseFolder, usage.Files, usage.Bytes, usage.Truncated));
        }
        return list;
    }

    /// <summary>Counts the files and bytes under a folder, up to MaxScannedFiles, leaving out the paths in
    /// <paramref name="ignore"/>. Truncated is set when the cap stopped the walk, so the UI shows an open
    /// lower bound.</summary>
    private static (int Files, long Bytes, bool Truncated) Measure(string baseFolder, ISet<string>? ignore = null)
    {
        int count = 0;
        long bytes = 0;
        var (all, truncated) = Collect(baseFolder, MaxScannedFiles);
        foreach (var (_, f) in all)
        {
            if (ignore is not null && ignore.Contains(f.FullName)) continue;
            // A file whose length cannot be read still counts, with zero bytes.
            try { bytes += f.Length; count++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { count++; }
        }
        return (count, bytes, truncated);
    }

    private static (List<(string Dir, FileInfo File)> Entries, bool Truncated) Collect(string baseFolder, int limit)
    {
        var list = new List<(string, FileInfo)>();
        // Asking Files for one entry past the cap lets Collect tell "exactly the cap" from "more
        // than the cap". With 200,000 files the walk is not truncated; with 200,001 it is.
        foreach (var entry in Files(baseFolder, limit + 1))   // one past the cap = "there are more"
        {
            if (list.Count >= limit) return (list, true);
            list.Add(entry);
        }
        return (list, false);
    }

    /// <summary>One action per scanned folder. The baseline is the group's file count and bytes captured at
    /// scan time. The apply hook refuses while a game or launcher is running, then deletes the folder's files
    /// without a backup; a run that removed nothing is reported as skipped. The result reads "cleared" once
    /// every file that was not skipped is gone, otherwise it reports the live totals.</summary>
    internal static PlanAction ActionFor(ShaderGroup group, Func<bool>? userRunning = null, ShaderRoots? roots = null, IReadOnlyList<string>? unverifiedLibraries = null)
    {
        var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool applied = false, partial = false;
        string? note = null;
        var id = group.Id + ": " + group.Base;
        // The id hashes the base path, so the same folder gets the same action id on every scan.
        return new PlanAction("ShaderCache/" + OptimizationPlan.Hash(group.Base), id, id,
            "Önbellek yeniden üretilen veridir: klasörün içindeki tüm dosyalar YEDEKSİZ silinir, geri alınamaz. Kilitli dosyalar atlanır; oyun/Steam açıkken çalışmaz. Klasörün kendisi kalır.",
            "The cache is rebuildable data: ALL files inside the folder are deleted WITHOUT a backup and cannot be undone. Locked files are skipped; it does not run while a game or Steam is open. The folder itself stays.",
            false, Kind,
            JsonSerializer.Serialize(group), Before: $"files={group.FoundFiles};bytes={group.FoundBytes}",
            Desired: "cleared",
            Read: () =>
            {
                // "cleared" needs a successful non-partial apply and a re-measure that finds no
                // files apart from the ones the delete reported as skipped. A skipped locked file
                // therefore does not block "cleared".
                if (applied && !partial && Measure(group.Base, skipped).Files == 0) return "cleared";
                var (count, bytes, truncated) = Measure(group.Base);
                // The "partial;" prefix appears only after an apply that left some files; before
                // any apply, the live totals are reported bare.
                return (applied && partial ? "partial;" : "") + $"files={count};bytes={bytes}";
            },
            Apply: () =>
            {
                var running = userRunning ?? UserOfCacheRunning;
                // The check runs at apply time, not only at scan time, because a game may start
                // between the two.
                if (running()) throw new PlanSkippedException(new CleanupIssue("SHADER_USER_RUNNING", "ShaderRunCheck"));
                var r = DeleteWithoutBackup(group.Base, roots, unverifiedLibraries);
                // A run where nothing real could be removed is not a success to book as zero.
                if (r.Removed == 0)
                    throw new PlanSkippedException(r.FirstIssue ?? new CleanupIssue("IO_FAILURE", "ShaderApply"));
                // These fields are captured by the Read closure of this same action, so
                // they must be set before applied becomes true.
                skipped = new HashSet<string>(r.Skipped, StringComparer.OrdinalIgnoreCase);  // the verifier needs the skipped set
                partial = r.Other > 0;
                applied = true;
                note = partial
                    ? Words.T($"Gölgelendirici önbelleği ({group.Id}): KISMİ sonuç; {r.Removed} dosya yedeksiz silindi (geri alınamaz), {r.Other} dosya silinemedi/atlandı. Temizlik tamamlandı denmez.", $"Shader cache ({group.Id}): PARTIAL result; {r.Removed} file(s) deleted without a backup (cannot be undone), {r.Other} file(s) could not be deleted/skipped. Not reported as fully cleared.")
                    : Words.T($"Gölgelendirici önbelleği ({group.Id}): {r.Removed} dosya yedeksiz silindi (geri alınamaz).", $"Shader cache ({group.Id}): {r.Removed} file(s) deleted without a backup (cannot be undone).");
            },
            () => false,
            null,
            () => note,
            true);
    }

    /// <summary>One-line description: folder, file count and size, plus a note when the scan hit its limit.</summary>
    internal static string Describe(ShaderGroup g, bool tr, Func<long, string> bytes)
        => tr ? $"{g.Base} — {g.FoundFiles} dosya, {bytes(g.FoundBytes)}" + (g.Truncated ? " (tarama sınırı: kalanı sonraki taramada)" : "")
              : $"{g.Base} — {g.FoundFiles} file(s), {bytes(g.FoundBytes)}" + (g.Truncated ? " (scan limit: the rest on the next scan)" : "");

    internal static List<PlanAction> Build(ShaderRoots? roots = null, string? steamRoot = null, bool includeUnverified = false, List<string>? notes = null,
        Func<bool>? userRunning = null)
    {
        var list = new List<PlanAction>();
        try
        {
            roots ??= ShaderRoots.Known();
            // Steam libraries are looked up only when unverified caches are opted in, because all
            // Steam targets are unverified.
            var libraries = includeUnverified ? SteamLibraries(steamRoot ?? SteamRoot()) : Array.Empty<string>();
            var unverified = includeUnverified ? libraries : null;
            foreach (var g in Scan(Targets(roots, libraries, includeUnverified), roots, unverified)) list.Add(ActionFor(g, userRunning, roots, unverified));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // Only the exception type name goes into the note.
            notes?.Add(Words.T("Gölgelendirici önbelleği taraması güvenle atlandı: ", "Shader cache scan safely skipped: ") + ex.GetType().Name);
        }
        return list;
    }

    internal static Action<string>? OpenedHook;
    internal static Func<string, int?>? OpenFailure;
    internal static Func<string, bool>? MarkFailure;

    internal static ShaderDeleteResult NeutralSkip(string code, string stage, int? error = null)
    {
        // Only SHADER_CACHE_IN_USE sets the third count to 1; every other code leaves all counts
        // at zero.
        return new ShaderDeleteResult(0, 0L, code == "SHADER_CACHE_IN_USE" ? 1 : 0, 0,
            Array.Empty<string>(), new CleanupIssue(code, stage, error));
    }

    /// <summary>Deletes every file under a shader-cache target folder, without a backup; the folders stay.
    /// The target is proved again first. Each file is opened unshared without following links; a file in use
    /// is skipped and listed, any other failure is counted, and a file is deleted by disposition only when it
    /// has one name and its real path is still inside the folder.</summary>
    internal static ShaderDeleteResult DeleteWithoutBackup(string baseFolder, ShaderRoots? roots, IReadOnlyList<string>? unverifiedLibraries = null)
    {
        string full;
        try
        {
            if (!LocalPathPolicy.TryFixedLocal(baseFolder, out full) || !IsShaderTargetPath(full, roots, unverifiedLibraries)) return NeutralSkip("ROOT_UNSAFE", "ShaderTarget");
            SafeCleanup.ValidateRoot(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { return NeutralSkip("ROOT_UNSAFE", "ShaderRoot"); }
        int removed = 0, inUse = 0, other = 0;
        long bytes = 0;
        var skipped = new List<string>();
        CleanupIssue? first = null;
        void Fail(CleanupIssue issue) { other++; first ??= issue; }
        foreach (var (_, file) in Files(full, MaxScannedFiles))
        {
            var path = file.FullName;
            try
            {
                // DELETE | FILE_READ_ATTRIBUTES | SYNCHRONIZE, no sharing, OPEN_EXISTING,
                // FILE_FLAG_OPEN_REPARSE_POINT.
                int? injected = OpenFailure?.Invoke(path);
                using var handle = injected is null ? SafeCleanup.CreateFile(path, 0x00110080u, 0, 0, 3, 0x00200000u, 0) : null;
                if (handle is null || handle.IsInvalid)
                {
                    int error = injected ?? Marshal.GetLastWin32Error();
                    if (error is 32 or 33) { inUse++; skipped.Add(path); first ??= new CleanupIssue("SHADER_CACHE_IN_USE", "ShaderOpen", error); }
                    else Fail(CleanupDiagnostics.Native("ShaderOpen", error));
                    continue;
                }
                if (!SafeCleanup.GetFileInformationByHandle(handle, out var info)) { Fail(CleanupDiagnostics.Native("ShaderInformation", Marshal.GetLastWin32Error())); continue; }
                if (info.Links != 1 || (info.Attributes & 0x415) != 0) { Fail(new CleanupIssue("UNSAFE_LINK", "ShaderLinks")); continue; }
                if (!Inside(full, ReversibleCleanup.Final(handle))) { Fail(new CleanupIssue("PATH_CHANGED", "ShaderFinalPath")); continue; }
                OpenedHook?.Invoke(path);
                if (MarkFailure?.Invoke(path) == true) { Fail(new CleanupIssue("DELETE_REJECTED", "ShaderDelete")); continue; }
                SafeCleanup.DeleteOpened(handle);
                removed++;
                bytes += ((long)info.SizeHigh << 32) | info.SizeLow;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            { Fail(CleanupDiagnostics.FromException("ShaderDelete", ex, "DELETE_REJECTED")); }
        }
        return new ShaderDeleteResult(removed, bytes, inUse, other, skipped, first);
    }
}
