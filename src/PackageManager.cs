using System.Text;
using System.Text.Json;

namespace PCOptimizer;

// winget-style package operations behind a testable seam (V8). Production: process-backed
// ids list, install/uninstall via winget. Tests supply a stub.
internal interface IPackageManager
{
    bool Available { get; }
    /// <summary>None when the ids cannot be determined (Unknown, not empty).</summary>
    IReadOnlySet<string> InstalledIds(CancellationToken token);
    Task<int> InstallAsync(string wingetId, CancellationToken token);
    Task<int> UninstallAsync(string wingetId, CancellationToken token);

    /// <summary>(SubKey, DisplayName) pairs of Add/Remove Programs entries — fallback grouping
    /// signal.</summary>
    IReadOnlyList<(string SubKey, string Name)> ArpEntries();

    /// <summary>Full protected ARP info for ledger-grouped entries (names + uninstall
    /// command per entry) — the persistent grouping signal. Production only.</summary>
    IReadOnlyList<ArpRecord> ArpRecords();

    /// <summary>True while a queued/running elevated winget uninstall holds the global lock.</summary>
    bool UninstallStillRunning { get; }
    bool UninstallStateUnknown { get; }
    /// <summary>Resets the uninstall lock; false when not supported.</summary>
    bool ResetUninstallLock();
}

// Signed install-ownership ledger (V48). HMAC-SHA256 over id+key+utc under a per-user
// DPAPI key; the file alone grants no grouping power (no key = reject). Malformed ledger =
// NO additive install grouping: writers refuse to overwrite it.
internal sealed class InstallLedger
{
    private readonly Func<string> _path;
    public InstallLedger(Func<string> path) { _path = path; }
    internal static InstallLedger Default => new(() => System.IO.Path.Combine(DataPaths.Folder("Logs"), "pco-installed-programs.json"));

    private string KeyPath() => _path() + ".key";
    /// <summary>
    /// Null means no usable key: missing file with create false, a rejected file, or a caught
    /// failure. Callers then treat every entry as invalid.
    /// </summary>
    private byte[]? Key(bool create)
    {
        try
        {
            var p = KeyPath();
            if (File.Exists(p))
            {
                // Links and files over 4096 bytes are refused before unprotecting, so the key is
                // only read from a small regular file.
                if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0 || new FileInfo(p).Length > 4096) return null;
                return LocalDataProtection.Unprotect(File.ReadAllBytes(p));
            }
            if (!create) return null;
            // New 256-bit key; only its protected form is written to disk.
            var k = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(p))!);
            File.WriteAllBytes(p, LocalDataProtection.Protect(k));
            return k;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidDataException or NotSupportedException) { return null; }
    }
    private static string Sign(byte[] key, string id, string k, string utc, IReadOnlyList<ArpRecord>? arp = null)
    {
        // The id is lowercased, so entries sign the same under case-insensitive id matching; key
        // and utc are signed verbatim.
        var basis = id.ToLowerInvariant() + "|" + k + "|" + utc;
        if (arp != null && arp.Count > 0)
            basis += "|arp|" + string.Join("\x02", arp.Select(a => a.SubKey + "\x01" + a.Name));
        return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(basis)));
    }
    private bool Valid(byte[]? key, Entry e)
    {
        // A 32-byte HMAC is 64 hex characters; other lengths fail before hashing. Uppercasing
        // matches Convert.ToHexString's output.
        if (key == null || e.Sig is not { Length: 64 } s) return false;
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(s.ToUpperInvariant()), System.Text.Encoding.ASCII.GetBytes(Sign(key, e.Id, e.Key, e.Utc, e.Arp)));
    }

    // Protected ARP snapshot of a signed ledger entry (grouping fallback after identity
    // drift); null when absent/invalid — never fabricates ownership.
    internal IReadOnlyList<ArpRecord>? ArpFor(string id)
    {
        var key = Key(create: false);
        // The first valid entry carrying ARP data wins; an unreadable ledger loads empty and gives
        // null.
        var e = Load(out _).FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)
            && Valid(key, x) && x.Arp is { Count: > 0 });
        return e?.Arp;
    }

    private List<Entry> Load(out bool readable)
    {
        readable = true;
        try
        {
            var p = _path();
            if (!File.Exists(p)) return new List<Entry>();
            // Links and files over 256 KiB count as unreadable, not empty, so Add refuses to
            // overwrite them.
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0 || new FileInfo(p).Length > 256 * 1024)
            {
                readable = false;
                return new List<Entry>();
            }
            var s = JsonSerializer.Deserialize<Store>(File.ReadAllText(p));
            // every JSON-reachable type is shape-validated — entries with null members are dropped
            if (s?.Entries is null) { readable = false; return new List<Entry>(); }
            return s.Entries.Where(e => e is not null && e.Id is not null && e.Key is not null && e.Utc is not null).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException) { readable = false; return new List<Entry>(); }
    }

    // Valid signed entries only.
    internal IReadOnlySet<string> Ids()
    {
        var all = Load(out _);
        var key = Key(create: false);
        return new ReadOnlyHashSet<string>(all.Where(e => Valid(key, e)).Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
    }

    // True when the ledger holds entries we cannot trust as grouping signals — OR cannot be
    // read at all.
    internal bool HasInvalid()
    {
        var all = Load(out var readable);
        if (!readable) return true;
        var key = Key(create: false);
        return all.Any(e => !Valid(key, e));
    }

    internal void Add(string key, string id, IReadOnlyList<ArpRecord>? arp = null)
    {
        var list = Load(out var readable);
        // Otherwise an unreadable file would be replaced by a list holding only this entry.
        if (!readable) throw new IOException("Ledger unreadable; not overwritten");
        var sk = Key(create: true) ?? throw new IOException("Ledger signing key unavailable");
        var arpList = arp is { Count: > 0 } ? arp.ToList() : null;
        // Without new ARP data an existing valid signed entry is kept as is.
        if (arpList == null && list.Any(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase) && Valid(sk, e))) return;
        // The round-trip "O" string is part of the signed text and is stored exactly as produced.
        var utc = DateTimeOffset.UtcNow.ToString("O");
        // New ARP data replaces every entry for the id. Without it only invalid entries go, and
        // the id is re-signed under the current key.
        list.RemoveAll(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase) && (arpList != null || !Valid(sk, e)));
        list.Add(new Entry(id, key, utc, Sign(sk, id, key, utc, arpList), arpList));
        Save(list);
    }

    internal void Remove(IEnumerable<string> ids)
    {
        var drop = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        var list = Load(out var readable);
        if (!readable) return;
        // With no key nothing validates, so nothing is removed.
        var key = Key(create: false);
        // The file is rewritten only when an entry was actually dropped.
        if (list.RemoveAll(e => drop.Contains(e.Id) && Valid(key, e)) > 0) Save(list);   // forged/stale entries remain
    }

    private void Save(List<Entry> list)
    {
        var p = _path();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(p))!);
        // Refuses to write through a link placed at the ledger path.
        if (File.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Ledger link rejected");
        File.WriteAllText(p, JsonSerializer.Serialize(new Store(list)));
    }

    // Sig = HMAC-SHA256 over id|key|utc under the DPAPI-protected key sibling. Provides anti-forgery
    // and tamper-evidence against non-administrator edits, not execution provenance.
    private sealed record Entry(string Id, string Key, string Utc, string Sig, List<ArpRecord>? Arp = null);
    private sealed record Store(List<Entry> Entries);
}
