/*
 * Builds a name-sorted list of installed game executables from three kinds of source: a library
 * root read from the current user's registry, a folder of JSON item manifests under common
 * application data, and fixed relative paths under each ready fixed drive. Read gathers these
 * locations and passes them to ReadSources. ReadSources resolves each one through LocalPathPolicy,
 * reads manifests through ReadManifest, and picks executables from a fixed list or with
 * MainExecutable. Each candidate must then pass TryContainedExecutable and
 * ShellViewModel.ValidGame. A failing source is counted rather than thrown, while cancellation
 * propagates.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PCOptimizer.Presentation;

internal static class InstalledGameDiscovery {
    /// <summary>
    /// Size limit for a manifest, 1 MiB; ReadManifest throws IOException for anything larger.
    /// </summary>
    const int MaximumManifestBytes = 1048576;
    internal static GameDiscoveryResult Read(CancellationToken token) {
        string? steam = null; var unreadable = 0;
        // A registry read failure counts as one unreadable source and leaves the library root
        // null.
        try { using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"); steam = key?.GetValue("SteamPath") as string; } catch (Exception e) when (IsSourceFailure(e)) { unreadable++; }
        // Only drives that LocalPathPolicy.ReadyFixed accepts become roots for the fixed
        // drive-relative paths in ReadSources.
        var drives = DriveInfo.GetDrives().Where(d => LocalPathPolicy.ReadyFixed(d.DriveType, () => d.IsReady)).Select(d => d.Name).ToArray();
        var epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        // Directory.Exists returns false for a null or missing folder, so an absent source is
        // passed as null and skipped.
        var result = ReadSources(Directory.Exists(steam) ? steam : null, Directory.Exists(epic) ? epic : null, drives, token);
        // Adds the registry failure to the count ReadSources gathered.
        return result with { UnreadableSources = unreadable + result.UnreadableSources };
    }

    /// <summary>
    /// Each source and each manifest runs in its own Guard, so one bad file adds one to the
    /// unreadable count while the rest still load; a failure caught by an inner Guard does not
    /// abort the outer one.
    /// </summary>
    internal static GameDiscoveryResult ReadSources(string? steam, string? epicManifests, IEnumerable<string> riotDriveRoots, CancellationToken token) {
        // Keyed by full executable path, ignoring case, so a file reached through two sources is
        // listed once.
        var games = new Dictionary<string, GameChoice>(StringComparer.OrdinalIgnoreCase); var unreadable = 0;
        // Drops paths that escape root or that ValidGame refuses; TryAdd keeps the first entry for
        // a path.
        void AddExecutable(string root, string relative) { token.ThrowIfCancellationRequested(); if (!TryContainedExecutable(root, relative, out var full) || !ShellViewModel.ValidGame(full)) return; games.TryAdd(full, new(0, Path.GetFileNameWithoutExtension(full), full)); }
        // Only the exception types in IsSourceFailure are swallowed; the cancellation exception is
        // not one of them and propagates.
        void Guard(Action action) { token.ThrowIfCancellationRequested(); try { action(); } catch (Exception e) when (IsSourceFailure(e)) { unreadable++; } }
        if (!string.IsNullOrWhiteSpace(steam)) {
            // Seeded with the root itself, so the 32-entry cap below includes it and a repeated
            // root in the file is ignored.
            var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { steam };
            // Doubled backslashes in the file are collapsed, so a stored D:\\Games becomes
            // D:\Games.
            Guard(() => { var text = ReadManifest(Path.Combine(steam, "steamapps", "libraryfolders.vdf")); if (text is null) return; foreach (Match m in LibraryPath.Matches(text)) { if (libraries.Count >= 32) return; libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\")); } });
            foreach (var library in libraries) Guard(() => {
                // Libraries that do not resolve to a fixed local path are skipped without being
                // counted.
                if (!LocalPathPolicy.TryFixedLocal(library, out var resolvedLibrary, null)) return;
                SafeCleanup.ValidateRoot(resolvedLibrary);
                var common = Path.Combine(resolvedLibrary, "steamapps", "common");
                // Known titles are tried first at fixed paths, so the manifest pass below can skip
                // their folders.
                foreach (var executable in SteamExecutables) AddExecutable(common, executable);
                // At most 512 manifests per library. The install name must be one plain folder
                // name; invalid characters, dot names and one reserved name are rejected. A folder
                // whose known executable was already added is not scanned. Otherwise
                // MainExecutable picks a file, and its path is made relative so AddExecutable
                // re-checks containment.
                foreach (var manifest in Directory.EnumerateFiles(Path.Combine(resolvedLibrary, "steamapps"), "appmanifest_*.acf").Take(512)) Guard(() => { var text = ReadManifest(manifest); var match = text is null ? Match.Empty : InstallDirectory.Match(text); if (!match.Success) return; var name = match.Groups[1].Value; if (name.AsSpan().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or ".." or "Steamworks Shared") return; if (SteamExecutables.Any(known => known.StartsWith(name + @"\", StringComparison.OrdinalIgnoreCase) && games.ContainsKey(Path.Combine(common, known)))) return; var directory = Path.Combine(common, name); if (!Directory.Exists(directory)) return; SafeCleanup.ValidateRoot(directory); string? main = MainExecutable(directory, token); if (main is not null) AddExecutable(directory, Path.GetRelativePath(directory, main)); });
            });
        }
        if (!string.IsNullOrWhiteSpace(epicManifests)) Guard(() => {
            if (!LocalPathPolicy.TryFixedLocal(epicManifests, out var resolvedManifests, null)) return;
            SafeCleanup.ValidateRoot(resolvedManifests);
            // At most 256 item files, parsed with a depth limit of 16. Both properties must be
            // JSON strings, and LaunchExecutable is taken relative to InstallLocation, so an
            // absolute or escaping value fails TryContainedExecutable.
            foreach (var manifest in Directory.EnumerateFiles(resolvedManifests, "*.item").Take(256)) Guard(() => { var text = ReadManifest(manifest); if (text is null) return; using var document = JsonDocument.Parse(text, new() { MaxDepth = 16 }); var root = document.RootElement; if (!root.TryGetProperty("InstallLocation", out var location) || !root.TryGetProperty("LaunchExecutable", out var executable) || location.ValueKind != JsonValueKind.String || executable.ValueKind != JsonValueKind.String) return; AddExecutable(location.GetString()!, executable.GetString()!); });
        });
        // At most 32 drive roots; each adds up to three fixed executables under its top-level
        // folder, and a drive without that folder adds nothing.
        foreach (var drive in riotDriveRoots.Take(32)) Guard(() => { if (!LocalPathPolicy.TryFixedLocal(drive, out var resolvedDrive, null)) return; var riot = Path.Combine(resolvedDrive, "Riot Games"); if (!Directory.Exists(riot)) return; SafeCleanup.ValidateRoot(riot); AddExecutable(riot, @"VALORANT\live\ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe"); AddExecutable(riot, @"League of Legends\Game\League of Legends.exe"); AddExecutable(riot, @"Teamfight Tactics\Live\TFT\Binaries\Win64\TFTClient-Win64-Shipping.exe"); });
        // Sorted by display name in the current culture, ignoring case.
        return new([.. games.Values.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)], unreadable);
    }
    /// <summary>
    /// Picks a likely main executable inside a game folder, or returns null when no candidate
    /// survives the filters.
    /// </summary>
    internal static string? MainExecutable(string game, CancellationToken token) {
        // Recursion stops at depth 5, and system files and reparse points are skipped so links are
        // not followed.
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 5, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        var candidates = new List<(string Path, int Score, long Length)>();
        // Only the first 400 .exe files are examined. A name matching HelperExecutable anywhere
        // (UnityCrashHandler64 matches crash) is dropped, as is any file below a folder whose name
        // contains redist or equals Engine. Scoring gives 2 for a name ending in -Shipping, 1 when
        // a sibling name_Data folder exists, and 0 otherwise.
        foreach (var path in Directory.EnumerateFiles(game, "*.exe", options).Take(400)) { token.ThrowIfCancellationRequested(); var name = Path.GetFileNameWithoutExtension(path); var directory = Path.GetDirectoryName(path)!; if (HelperExecutable.IsMatch(name) || Path.GetRelativePath(game, directory).Split(Path.DirectorySeparatorChar).Any(part => part.Contains("redist", StringComparison.OrdinalIgnoreCase) || part.Equals("Engine", StringComparison.OrdinalIgnoreCase))) continue; candidates.Add((path, name.EndsWith("-Shipping", StringComparison.OrdinalIgnoreCase) ? 2 : Directory.Exists(Path.Combine(directory, name + "_Data")) ? 1 : 0, new FileInfo(path).Length)); }
        // Highest score wins, then the largest file: Game.exe scoring 1 beats a larger Viewer.exe
        // scoring 0.
        return candidates.OrderByDescending(item => item.Score).ThenByDescending(item => item.Length).Select(item => item.Path).FirstOrDefault();
    }

    /// <summary>
    /// Succeeds only when root joined with relative normalizes to a path strictly inside the
    /// resolved root.
    /// </summary>
    internal static bool TryContainedExecutable(string root, string relative, out string full) {
        // A rooted path, any colon, a name not ending in .exe, or a root that LocalPathPolicy
        // rejects fails before joining.
        full = ""; if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || !relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !LocalPathPolicy.TryFixedLocal(root, out root, null)) return false;
        // The appended separator also blocks sibling prefixes: with root C:\Games, ..\x.exe
        // normalizes to C:\x.exe and fails, and C:\GamesOld\a.exe fails because it lacks
        // C:\Games\.
        try { full = Path.GetFullPath(Path.Combine(root, relative)); return full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); } catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Returns null when the path is not an existing local file, and throws IOException when the
    /// opened file fails its checks, which the calling Guard counts as unreadable.
    /// </summary>
    static string? ReadManifest(string path) {
        if (!LocalPathPolicy.ExistingLocalFile(path, null, null, null)) return null;
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Held until the method returns, covering both the open and the read.
        using var _ = ReversibleCleanup.HoldParents(directory);
        using SafeFileHandle file = SafeCleanup.CreateFile(path, 0x80000000u, 1u, IntPtr.Zero, 3u, 0x00200000u, IntPtr.Zero);
        // Checks run on the open handle rather than the path: exactly one link, none of the masked
        // attribute bits, and a size within MaximumManifestBytes.
        if (file.IsInvalid || !SafeCleanup.GetFileInformationByHandle(file, out var info) || info.Links != 1 || (info.Attributes & 0x410) != 0 || info.SizeHigh != 0 || info.SizeLow > MaximumManifestBytes) throw new IOException("Game manifest identity, links or size could not be validated");
        // Reads through the already validated handle; UTF-8 is assumed unless a byte order mark
        // says otherwise.
        using var input = new FileStream(file, FileAccess.Read); using var reader = new StreamReader(input, System.Text.Encoding.UTF8, true); return reader.ReadToEnd();
    }
    /// <summary>
    /// Paths relative to a library's common folder; their first segment is also compared with
    /// manifest install names.
    /// </summary>
    static readonly string[] SteamExecutables = new[] {@"Counter-Strike Global Offensive\game\bin\win64\cs2.exe",@"dota 2 beta\game\bin\win64\dota2.exe",@"Apex Legends\r5apex.exe",@"Rust\RustClient.exe",@"Grand Theft Auto V\GTA5.exe",@"Grand Theft Auto V Enhanced\GTA5_Enhanced.exe",@"PUBG\TslGame\Binaries\Win64\TslGame.exe",@"ELDEN RING\Game\eldenring.exe",@"Overwatch\Overwatch.exe" };
    /// <summary>
    /// Captures the quoted value after the key; a one-second timeout raises
    /// RegexMatchTimeoutException, which counts as a source failure.
    /// </summary>
    static readonly Regex LibraryPath=new("\"path\"\\s+\"([^\"]+)\"", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    static readonly Regex InstallDirectory=new("\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Matched case-insensitively against the file name without its extension; only _be$, _zk$ and
    /// ^exec are anchored.
    /// </summary>
    static readonly Regex HelperExecutable=new("crash|crs-|handler|launcher|unins|setup|install|redist|prereq|dotnet|helper|subprocess|anticheat|battleye|beservice|_be$|_zk$|^exec|report|upload|update|config|editor|server|console|benchmark|tools", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Exceptions that mark one source as unreadable; any other exception, cancellation included,
    /// escapes Read.
    /// </summary>
    static bool IsSourceFailure(Exception e) => e is IOException or UnauthorizedAccessException or System.Security.SecurityException or JsonException or ArgumentException or RegexMatchTimeoutException or InvalidOperationException or NotSupportedException;
}
