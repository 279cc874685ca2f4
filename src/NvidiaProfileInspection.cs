/*
 * Reads, without writing, the NVIDIA driver profile that applies to a selected game executable and
 * condenses it into an NvidiaProfileScope of counts, flags, the frame-rate limiter value and
 * SHA-256 digests. Read opens the driver library, initializes the API, creates and loads a session
 * and finds the game's profile, then hands that session to ReadLoaded. ReadLoaded reads the
 * profile info, the application records, the limiter setting and the full setting inventory.
 * SettingsSnapshot fetches settings in one bulk call, and again one record at a time when that
 * comes back short, and EvaluateInventory decides whether the two views agree. Native buffers are
 * zeroed after allocation and freed in finally blocks.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PCOptimizer;

internal static class NvidiaProfileInspection
{
    /// <summary>
    /// Byte size of one application record; buffers hold records back to back at multiples of this
    /// stride.
    /// </summary>
    internal const int ApplicationV4Size = 20492;
    /// <summary>
    /// Setting ID read directly as the frame-rate limiter and kept out of the list hash of other
    /// settings.
    /// </summary>
    internal const uint FrameRateLimiter = 0x10835002u;

    /// <summary>
    /// Bytes for count application records, with count limited to 1..128; for example 3 gives 3 *
    /// 20492 = 61476, while zero, negatives or 129 throw NotSupportedException.
    /// </summary>
    internal static int AllocationSize(int count)
    {
        if (count < 1 || count > 128) throw new NotSupportedException("NVIDIA application inventory bound exceeded");
        return checked(count * ApplicationV4Size);
    }

    /// <summary>
    /// Only leaf names are compared, ignoring case, so "C:/Games/CS2.EXE" and "D:\x\cs2.exe" match.
    /// </summary>
    internal static bool SameFileName(string nativeName, string selected)
    {
        // Native APIs emit slash or backslash paths while operator identity is the selected leaf.
        return Path.GetFileName(nativeName.Replace('/', '\\')).Equals(Path.GetFileName(selected.Replace('/', '\\')), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lowercase leaf is returned when the entry is predefined, passes DataPaths.Mask unchanged
    /// and fits the 1-80 character pattern, or is one of the four listed executables. Otherwise the
    /// hint is "[application:" plus the first 12 hex digits of the hash of the full name, so the
    /// same leaf in two folders gets two different hints.
    /// </summary>
    internal static string NameHint(string name, bool predefined = false)
    {
        // NVIDIA may return a full path; hash it rather than exposing the username.
        string leaf = Path.GetFileName(name.Replace('/', '\\'));
        // The one-second regex timeout makes a pathological name throw instead of stalling.
        bool known = predefined && DataPaths.Mask(leaf) == leaf && System.Text.RegularExpressions.Regex.IsMatch(leaf, "^[a-zA-Z0-9_.-]{1,80}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (!known)
        {
            string s = leaf.ToLowerInvariant();
            known = s == "cs2.exe" || s == "csgo.exe" || s == "tslgame.exe" || s == "tslgame_be.exe";
        }
        return known ? leaf.ToLowerInvariant() : "[application:" + Hash(name)[..12] + "]";
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Zero is the only success; any other status becomes an IOException carrying the code.
    /// </summary>
    private static void Check(int code)
    {
        if (code != 0) throw new IOException("NVAPI status " + code.ToString());
    }

    /// <summary>
    /// Returns a zeroed native block whose first int is size combined with 0x10000; the caller must
    /// release it with FreeHGlobal.
    /// </summary>
    private static nint Buffer(int size)
    {
        nint p = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size], 0, p, size);
        Marshal.WriteInt32(p, size | 0x10000);
        return p;
    }

    /// <summary>
    /// Reads at most 2048 UTF-16 characters from the offset and drops trailing NUL characters.
    /// </summary>
    private static string Text(nint p, int offset) => Marshal.PtrToStringUni(nint.Add(p, offset), 2048)!.TrimEnd('\0');

    internal static NvidiaProfileScope Read(string game)
    {
        GameIdentity.Capture(game);
        using var lib = new SignedDriverLibrary("nvapi64.dll", "NVIDIA");
        var query = lib.Export<Query>("nvapi_QueryInterface");
        // A null interface pointer throws with the ID in hex instead of producing an unusable
        // delegate.
        T Get<T>(uint id) where T : Delegate
        {
            nint p = query(id);
            if (p == IntPtr.Zero) throw new NotSupportedException("NVAPI read interface missing: " + id.ToString("X8"));
            return Marshal.GetDelegateForFunctionPointer<T>(p);
        }
        // Tracks what was acquired so the finally block releases only that.
        bool initialized = false; nint session = IntPtr.Zero, info = IntPtr.Zero, apps = IntPtr.Zero, setting = IntPtr.Zero, app = IntPtr.Zero;
        try
        {
            // Initialization is flagged only after its call succeeds, so a failed initialization
            // is never paired with the closing call below.
            info = Buffer(12296); Check(Get<NoArgs>(0x0150e828)()); initialized = true;
            Check(Get<Create>(0x0694d52e)(out session));
            Check(Get<Session>(0x375dbd6b)(session));
            // The profile is looked up by the absolute path of the game, using the info buffer
            // allocated above.
            Check(Get<Find>(0xeee566b2)(session, Path.GetFullPath(game), out nint profile, info));
            // The session stays open until this method's finally runs.
            return ReadLoaded(id => query(id), session, profile, game);
        }
        finally
        {
            // Buffers are freed first, then the session is destroyed; the inner finally runs the
            // closing call even if destroying the session throws.
            foreach (nint p in new[] { app, info, apps, setting }) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
            try { if (session != IntPtr.Zero) Get<Session>(0xdad9cff8)(session); }
            finally { if (initialized) Get<NoArgs>(0xd22bdd7e)(); }
        }
    }

    /// <summary>
    /// Works on a session and profile that are already open and never closes them. Profile info is
    /// read first because its counts size the later reads. An application count outside 1..128
    /// skips enumeration, leaving the status at -1 and the list empty.
    /// </summary>
    internal static NvidiaProfileScope ReadLoaded(Func<uint, nint> query, nint session, nint profile, string game)
    {
        T Get<T>(uint id) where T : Delegate
        {
            nint p = query(id);
            if (p == IntPtr.Zero) throw new NotSupportedException("NVAPI read interface missing: " + id.ToString("X8"));
            return Marshal.GetDelegateForFunctionPointer<T>(p);
        }
        nint info = IntPtr.Zero, apps = IntPtr.Zero, setting = IntPtr.Zero;
        try
        {
            // The setting buffer is used only for the frame-rate limiter read.
            info = Buffer(4116); setting = Buffer(12320);
            Check(Get<Info>(0x61cd6fd6)(session, profile, info));
            // The int at 4100 becomes GpuMask and the one at 4108 the application count.
            uint token = (uint)Marshal.ReadInt32(info, 4100); int appCount = Marshal.ReadInt32(info, 4108);
            int appStatus = -1; bool appRead = false; var appList = new List<NvidiaApplicationScope>();
            if (appCount >= 1 && appCount <= 128)
            {
                int size = AllocationSize(appCount);
                apps = Marshal.AllocHGlobal(size); Marshal.Copy(new byte[size], 0, apps, size);
                uint inOut = (uint)appCount;
                // Every record gets the 0x4500C header before the call, not just the first.
                for (int i = 0; i < appCount; i++) Marshal.WriteInt32(apps, i * ApplicationV4Size, 0x4500C);
                // inOut goes in as the capacity and comes back as the number of records written.
                appStatus = Get<Applications>(0x7fa2173a)(session, profile, 0, ref inOut, apps);
                // A short read only marks the list incomplete and skips decoding; a count above
                // capacity throws next even when the status is nonzero.
                appRead = appStatus == 0 && inOut == appCount;
                if (inOut > appCount) throw new InvalidDataException("NVIDIA application count exceeded allocated buffer");
                if (appRead) for (int i = 0; i < appCount; i++)
                {
                    // Each record is hashed whole, and its name, flags and the presence of
                    // launcher, folder-condition and command-line text come from fixed offsets;
                    // HasPath is set when the raw name contains a slash or backslash.
                    nint p = nint.Add(apps, i * ApplicationV4Size); string file = Text(p, 8);
                    byte[] recordBytes = new byte[ApplicationV4Size]; Marshal.Copy(p, recordBytes, 0, recordBytes.Length);
                    appList.Add(new(NameHint(file, Marshal.ReadInt32(p, 4) != 0), SameFileName(file, game), Marshal.ReadInt32(p, 4) != 0, Text(p, 8200).Length > 0, Text(p, 12296).Length > 0, (uint)Marshal.ReadInt32(p, 16392), Text(p, 16396).Length > 0, Convert.ToHexString(SHA256.HashData(recordBytes)), file.Contains('/') || file.Contains('\\')));
                }
            }
            var (settingCountsMatch, settingListSha, settingSha, settingError, settingTolerance) = SettingsSnapshot(query, session, profile, Marshal.ReadInt32(info, 4112));
            int frameStatus = Get<Setting>(0x73bf8338)(session, profile, FrameRateLimiter, setting);
            // The limiter counts as read only when the call succeeds and the int at 4104 is zero;
            // otherwise Value and UserDefined stay null.
            bool frameRead = frameStatus == 0 && Marshal.ReadInt32(setting, 4104) == 0;
            // UserDefined is true when the ints at 4108 and 4112 are both zero, and the profile
            // name is reported only as a hash.
            return new(token, Marshal.ReadInt32(info, 4104) != 0, appCount, Marshal.ReadInt32(info, 4112), Hash(Text(info, 4)), appStatus, appRead, appList.ToArray(), frameStatus, frameRead, frameRead ? (uint?)Marshal.ReadInt32(setting, 8220) : null, frameRead ? Marshal.ReadInt32(setting, 4108) == 0 && Marshal.ReadInt32(setting, 4112) == 0 : null,
                NvidiaGameSettings.ProfileExclusion(token, appCount), settingListSha, settingSha, settingCountsMatch, settingError, settingTolerance);
        }
        finally { foreach (nint p in new[] { info, apps, setting }) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
    }

    /// <summary>
    /// Id, type, location and the two predefined fields come from offsets 4100 to 4116; ValueSha
    /// covers the bytes from 4120 to the end and FullSha the whole record, so equal records have
    /// matching record hashes.
    /// </summary>
    private static SettingRecord ToRecord(nint p, int stride)
    {
        byte[] record = new byte[stride]; Marshal.Copy(p, record, 0, stride);
        return new(unchecked((uint)Marshal.ReadInt32(p, 4100)), Marshal.ReadInt32(p, 4104), Marshal.ReadInt32(p, 4108), Marshal.ReadInt32(p, 4112), Marshal.ReadInt32(p, 4116), Convert.ToHexString(SHA256.HashData(record.AsSpan(4120))), Convert.ToHexString(SHA256.HashData(record)));
    }
    /// <summary>
    /// Eight uppercase hex digits, culture-invariant, so 0x10835002 prints as "10835002".
    /// </summary>
    private static string Id8(uint id) => id.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>
    /// Joins ID:value pairs with '|' in the order given; the pair (0x10835002, "AB") yields
    /// "10835002:AB".
    /// </summary>
    internal static string CanonicalPairs(IEnumerable<KeyValuePair<uint, string>> values) => string.Join('|', values.Select(v => Id8(v.Key) + ":" + v.Value));

    /// <summary>
    /// With exactly the expected number of bulk records the IDs must be unique and hashes are built
    /// in ID order. Otherwise the paged read must hold expected records, cover exactly the bulk
    /// IDs, agree with bulk on each ID's first record, and explain the shortfall only by identical
    /// repeats. For example, expected 5, bulk A,B,C,D and paged A,B,B,C,D give one repeat, matching
    /// 5 - 4 distinct, so it passes with tolerance Ids [B], Count 1.
    /// </summary>
    internal static (bool Matched, string? ListSha, string? SettingSha, string? Error, DuplicateSettingTolerance? Tolerance) EvaluateInventory(
        int expected, IReadOnlyList<SettingRecord> bulk, IReadOnlyList<SettingRecord>? paged, bool pagedEndConfirmed)
    {
        string Canonical(IEnumerable<SettingRecord> values) => string.Join('|', values.Select(v => Id8(v.Id) + ":" + v.FullSha));
        // Also taken when expected and bulk are both zero, which yields hashes of empty text.
        if (bulk.Count == expected)
        {
            var values = new SortedDictionary<uint, string>();
            foreach (SettingRecord r in bulk)
                if (!values.TryAdd(r.Id, r.FullSha))
                    return (false, null, null, "DUPLICATE_SETTING_ID:" + Id8(r.Id), null);
            // The list hash leaves out the frame-rate limiter; the setting hash covers every value.
            return (true, Hash(CanonicalPairs(values.Where(v => v.Key != FrameRateLimiter))), Hash(CanonicalPairs(values)), null, null);
        }
        // The error names the counts unless the only failure is the unconfirmed end of the paged
        // list.
        if (bulk.Count == 0 || bulk.Count > expected || paged is null || !pagedEndConfirmed)
            return (false, null, null, paged is null || bulk.Count == 0 || bulk.Count > expected ? $"EXPECTED={expected}; returned={bulk.Count}" : "PAGED_END_NOT_CONFIRMED", null);
        if (paged.Count != expected)
            return (false, null, null, $"PAGED_COUNT={paged.Count}; expected={expected}", null);
        var groups = paged.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.ToArray());
        // Bulk IDs must be distinct and form the same set as the paged IDs.
        if (groups.Count != bulk.Count || bulk.Any(b => !groups.ContainsKey(b.Id)) || bulk.Select(b => b.Id).Distinct().Count() != bulk.Count)
            return (false, null, null, "PAGED_IDS_DIFFER_FROM_BULK", null);
        // Record equality compares every field, including both hashes.
        foreach (SettingRecord b in bulk)
            if (groups[b.Id][0] != b) return (false, null, null, "PAGED_RECORD_DIFFERS_FROM_BULK:" + Id8(b.Id), null);
        var duplicates = new List<uint>(); int duplicateCount = 0;
        foreach (SettingRecord[] g in groups.Values)
        {
            if (g.Length == 1) continue;
            // A malicious inventory must not be able to collapse an unrelated setting into one ID.
            if (g.Any(r => r != g[0])) return (false, null, null, "DUPLICATE_SETTING_MISMATCH:" + Id8(g[0].Id), null);
            duplicates.Add(g[0].Id); duplicateCount += g.Length - 1;
        }
        // The repeats must account for the whole gap between expected and distinct IDs.
        if (duplicateCount == 0 || duplicateCount != expected - groups.Count) return (false, null, null, $"DUPLICATE_COUNT_MISMATCH: expected-distinct={expected - groups.Count}; duplicates={duplicateCount}", null);
        // A repeated limiter record is rejected even when its copies are identical.
        if (duplicates.Contains(FrameRateLimiter)) return (false, null, null, "DUPLICATE_TARGET_SETTING:" + Id8(FrameRateLimiter), null);
        // These hashes follow paged order, not ID order, and carry the "DUP-V1|" prefix, so their
        // format differs from the exact-count branch.
        return (true, Hash("DUP-V1|" + Canonical(paged.Where(r => r.Id != FrameRateLimiter))), Hash("DUP-V1|" + Canonical(paged)), null, new DuplicateSettingTolerance(duplicates.OrderBy(static i => i).Select(Id8).ToArray(), duplicateCount));
    }

    /// <summary>
    /// Reads settings with one bulk call and, if it returns fewer than expected, once per index
    /// from 0 to expected - 1, then probes index expected, which must return -7 to confirm the end.
    /// Expected must be 0..512, and capacity is at least one record, so expected 0 still allocates
    /// one. Early failures return a message with the native status and counts.
    /// </summary>
    private static (bool, string?, string?, string?, DuplicateSettingTolerance?) SettingsSnapshot(Func<uint, nint> query, nint session, nint profile, int expected)
    {
        if (expected < 0 || expected > 512) return (false, null, null, "SETTING_COUNT_OUT_OF_BOUNDS", null);
        nint Prepare(int capacity)
        {
            // Each 12320-byte record is zeroed, its header set to 0x13020 and the ints at 4120 and
            // 8220 set to 4096; 512 records take 6,307,840 bytes.
            nint p = Marshal.AllocHGlobal(capacity * 12320); Marshal.Copy(new byte[capacity * 12320], 0, p, capacity * 12320);
            for (int i = 0; i < capacity; i++) { int o = i * 12320; Marshal.WriteInt32(p, o, 0x13020); Marshal.WriteInt32(p, o + 4120, 4096); Marshal.WriteInt32(p, o + 8220, 4096); }
            return p;
        }
        int capacityCount = Math.Max(1, expected);
        nint inventory = Prepare(capacityCount);
        try
        {
            nint bulk = query(0xae3039dau);
            if (bulk == IntPtr.Zero) return (false, null, null, "INTERFACE_MISSING", null);
            var enumerate = Marshal.GetDelegateForFunctionPointer<Applications>(bulk);
            uint inOut = (uint)capacityCount;
            int bulkStatus = enumerate(session, profile, 0, ref inOut, inventory);
            // An empty profile reporting -7 counts as complete, with both hashes of empty text.
            if (expected == 0 && bulkStatus == -7) return (true, Hash(""), Hash(""), null, null);
            // Zero returned records fail even with a success status, and a count above capacity is
            // rejected before any record is read.
            if (bulkStatus != 0 || inOut > capacityCount || inOut == 0) return (false, null, null, $"NVAPI={bulkStatus}; expected={expected}; returned={inOut}", null);
            var bulkRecords = new List<SettingRecord>();
            for (int i = 0; i < (int)inOut; i++) bulkRecords.Add(ToRecord(nint.Add(inventory, i * 12320), 12320));
            List<SettingRecord>? paged = null; bool terminated = false;
            // When inOut equals expected, paged stays null and EvaluateInventory takes its
            // exact-count path.
            if (inOut < expected)
            {
                paged = new(); for (uint start = 0; start < (uint)expected; start++)
                {
                    // Each page uses its own one-record buffer, freed before the next index; a
                    // failing status or a count other than one ends the read.
                    nint pageBuffer = Prepare(1);
                    try { uint inPage = 1; int pageStatus = enumerate(session, profile, start, ref inPage, pageBuffer); if (pageStatus != 0 || inPage != 1) return (false, null, null, $"PAGED_NVAPI={pageStatus}; start={start}; returned={inPage}", null); paged.Add(ToRecord(pageBuffer, 12320)); }
                    finally { Marshal.FreeHGlobal(pageBuffer); }
                }
                nint probe = Prepare(1);
                // terminated is true only when the index just past the last expected record
                // returns -7.
                try { uint inProbe = 1; terminated = enumerate(session, profile, (uint)expected, ref inProbe, probe) == -7; }
                finally { Marshal.FreeHGlobal(probe); }
            }
            return EvaluateInventory(expected, bulkRecords, paged, terminated);
        }
        finally { Marshal.FreeHGlobal(inventory); }
    }

    /// <summary>
    /// The two hash strings let whole native records be compared by value without keeping their
    /// bytes.
    /// </summary>
    internal readonly record struct SettingRecord(uint Id, int Type, int Location, int CurrentPredefined, int PredefinedValid, string ValueSha, string FullSha);
    /// <summary>
    /// Sorted hex IDs that appeared more than once, and the total number of extra copies.
    /// </summary>
    internal readonly record struct DuplicateSettingTolerance(string[] Ids, int Count);

    /// <summary>
    /// Native signatures for interfaces resolved by ID; Applications is also used for the bulk and
    /// paged setting reads, and only Query returns a pointer instead of a status.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Applications(nint session, nint profile, uint start, ref uint count, nint apps);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Create(out nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int Find(nint session, string app, out nint profile, nint info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Info(nint session, nint profile, nint info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NoArgs();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Query(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Session(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Setting(nint session, nint profile, uint id, nint value);
}
