/*
 * Binds an approval to the exact NVIDIA profile that was seen when the user approved it. Create
 * checks a profile snapshot against a fixed allowlist of executable alias families and strict
 * conditions. It then hashes a canonical string of the profile's identifying data into an
 * uppercase hex SHA-256. Demand repeats this on a fresh snapshot and throws GpuConflictException
 * unless the digest is unchanged. ContextSuffix and FromContext carry the digest inside a context
 * string and read it back.
 */
namespace PCOptimizer;

/// <summary>Fingerprint of the exactly allowlisted NVIDIA alias family observed at
/// user-approval time: a SHA-256 digest over a canonical encoding of the profile
/// identity, GPU mask, other settings and application metadata. A later check requires
/// the exact same scope to still exist; otherwise it fails without any setting write.</summary>
sealed record NvidiaAliasScope(string SnapshotSha256)
{
    private const string Marker = "|verified-alias-v1-sha256=";
    /// <summary>
    /// Slashes become backslashes before the file name is taken, so "games/CS2.exe" maps to the cs2
    /// family; a game outside the allowlist gives null.
    /// </summary>
    internal static string[]? Aliases(string game) => Path.GetFileName(game.Replace('/', '\\')).ToLowerInvariant() switch
    {
        // Exactly allowlisted game families.
        "cs2.exe" => ["cs2.exe", "csgos2.exe"],
        "tslgame.exe" => ["tslgame.exe", "tslgame_be.exe"],
        "valorant-win64-shipping.exe" => ["valorant-win64-shipping.exe", "valorant.exe"],
        "raft.exe" => ["raft.exe"],
        _ => null,
    };
    internal static NvidiaAliasScope Create(string game, NvidiaProfileScope snapshot)
    {
        string[]? expected = Aliases(game);
        if (expected == null) throw new NotSupportedException("NVIDIA game alias family not allowlisted");
        // Every condition must hold: bit 0 of GpuMask set, ApplicationCount and the array length
        // both equal to the family size, and exactly one application matching the selected file.
        // Each entry must also be predefined and unconditional, with well-formed hashes. Together
        // with the set equality, the counts rule out duplicate names.
        if (!snapshot.Predefined || (snapshot.GpuMask & 1u) == 0u || !snapshot.EnumerationComplete ||
            snapshot.EnumerationStatus != 0 || snapshot.ApplicationCount != expected.Length ||
            snapshot.Applications.Length != expected.Length || snapshot.SettingCount is < 0 or > 512 ||
            snapshot.Applications.Count(a => a.MatchesSelectedFileName) != 1 ||
            !snapshot.SettingInventoryComplete || snapshot.OtherSettingsSha256 == null ||
            !HashValid(snapshot.OtherSettingsSha256) ||
            !snapshot.Applications.Select(a => a.NameHint).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(expected) ||
            snapshot.Applications.Any(a => !a.Predefined || a.HasPath || a.HasLauncher || a.HasFolderCondition ||
                a.HasCommandLine || a.Flags != 0 || !HashValid(a.MetadataSha256)) ||
            !HashValid(snapshot.ProfileNameSha256))
            throw new NotSupportedException("NVIDIA alias profile is incomplete, modified, conditional or outside the exact game family");
        // Sorting by name hint makes the digest independent of the order in which the applications
        // were enumerated.
        string canonical = snapshot.ProfileNameSha256 + "|" + snapshot.GpuMask + "|" + snapshot.OtherSettingsSha256 + "|" +
            string.Join("|", snapshot.Applications.OrderBy(a => a.NameHint, StringComparer.OrdinalIgnoreCase)
                .Select(a => a.NameHint.ToLowerInvariant() + ":" + a.MetadataSha256));
        byte[] digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical));
        return new NvidiaAliasScope(Convert.ToHexString(digest));
    }
    /// <summary>
    /// Only uppercase hex is accepted, which matches what Convert.ToHexString produces.
    /// </summary>
    private static bool HashValid(string hash) => hash.Length == 64 && hash.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    internal void Demand(string game, NvidiaProfileScope fresh)
    {
        try
        {
            // Validation failures from Create end in the same conflict exception as a mismatched
            // digest.
            if (HashValid(SnapshotSha256) && Create(game, fresh).SnapshotSha256 == SnapshotSha256) return;
        }
        catch (NotSupportedException) { }
        throw new GpuConflictException("NVIDIA approved application/profile metadata changed; no setting write or blind recovery");
    }
    internal string ContextSuffix => Marker + SnapshotSha256;
    internal static NvidiaAliasScope? FromContext(string context)
    {
        // The last marker wins and everything after it is taken as the hash, so the suffix must
        // sit at the end of the context.
        int index = context.LastIndexOf(Marker, StringComparison.Ordinal);
        if (index < 0) return null;
        string hash = context[(index + Marker.Length)..];
        return HashValid(hash) ? new NvidiaAliasScope(hash) : null;
    }
}
