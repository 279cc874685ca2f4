/*
 * Translates one NVIDIA per-game setting between driver sessions, stored strings and a journaled
 * transaction manager, limited to the power and frame-limit ids. ReadState looks up the
 * executable's profile, turns a missing or excluded profile into an unsupported state, and
 * otherwise builds a state whose context ties the full path to the profile identity.
 * NvidiaPerGameStore checks that the planned before/desired pair and context still match, then
 * hands an NvidiaPerGameBackend to GpuTransactionManager to apply or restore. The backend's
 * CompareWrite re-reads and compares before every write, and RecoverInterrupted rebuilds backends
 * from journal identities to restore transactions left unfinished.
 */
namespace PCOptimizer;

using System.Globalization;
using System.IO;

/// <summary>Testable NVIDIA per-game translation.</summary>
internal static class NvidiaPerGame
{
    /// <summary>
    /// Only this id and FrameLimitId pass IsAllowedId, which the read, key-parse, validation and
    /// write paths check.
    /// </summary>
    internal const uint PowerId = 274197361u;
    internal const uint FrameLimitId = 277041154u;
    internal const uint PowerAdaptive = 0u;
    internal const uint PowerPreferMax = 1u;
    internal const uint PowerOptimal = 5u;
    internal const string Prefix = "NvidiaGame/";
    internal const string BackendPrefix = "NVIDIA_PERGAME/";

    /// <summary>
    /// Default session factory; every caller here wraps the session in using, so one session is
    /// opened per read or write.
    /// </summary>
    internal static System.Func<IDrsSession> Native { get; } = () => new NvapiDrsSession();

    /// <summary>
    /// Journal manager built from the operation folder, this machine's name and Engine.Sid().
    /// </summary>
    internal static GpuTransactionManager DefaultManager() => new(GpuOperationStore.Folder, Environment.MachineName, Engine.Sid());

    internal static bool IsAllowedId(uint id) => id is PowerId or FrameLimitId;

    /// <summary>
    /// Apply accepts only PowerPreferMax for the power id, and for the frame limit only 0 or 30 to
    /// 360 inclusive; e.g. 29 or 361 fails, 0 passes.
    /// </summary>
    internal static bool ApplyAllowed(uint id, uint v)
        => id == PowerId ? v == PowerPreferMax : id == FrameLimitId && (v == 0 || (v >= 30 && v <= 360));

    /// <summary>
    /// Restore is looser than apply: any power value up to PowerOptimal (5) and any frame limit up
    /// to 1023, e.g. a frame limit of 20 passes here but not in ApplyAllowed.
    /// </summary>
    internal static bool RestoreAllowed(uint id, uint v)
        => id == PowerId ? v <= PowerOptimal : id == FrameLimitId && v <= 1023u;

    /// <summary>
    /// An undefined setting is stored as the literal "absent", which TryParse maps back to an
    /// undefined DrsValue.
    /// </summary>
    internal static string Encode(GpuSettingState state) => state.Defined ? state.Value : "absent";

    internal static bool TryParse(string value, out DrsValue parsed)
    {
        parsed = new DrsValue(false, 0);
        if (value == "absent") return true;
        // NumberStyles.None rejects signs and spaces, and the round-trip check rejects leading
        // zeros such as "007", so each value has exactly one string form and state strings can be
        // compared directly.
        if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out uint id) || id.ToString(CultureInfo.InvariantCulture) != value) return false;
        parsed = new DrsValue(true, id);
        return true;
    }

    /// <summary>
    /// Uses eight uppercase hex digits, e.g. id 255 ends the key with "/000000FF".
    /// </summary>
    internal static string Key(string exe, uint id) => Prefix + exe + "/" + id.ToString("X8", CultureInfo.InvariantCulture);
    internal static bool TryParseKey(string key, string exe, out uint id)
    {
        id = 0;
        const string marker = "/";
        string expectedPrefix = Prefix + exe + marker;
        // Accepts only the exact output of Key for this exe and an allowed id; the final equality
        // rejects lowercase hex that the hex parse would otherwise accept.
        return key.StartsWith(expectedPrefix, StringComparison.Ordinal) && key.Length == expectedPrefix.Length + 8
            && uint.TryParse(key[expectedPrefix.Length..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out id)
            && IsAllowedId(id) && Key(exe, id) == key;
    }
    /// <summary>
    /// Journal backend identity; RecoverInterrupted splits it at the last '/' to get the full path
    /// and the hex id back.
    /// </summary>
    internal static string Identity(string exe, uint id) => BackendPrefix + Path.GetFullPath(exe) + "/" + id.ToString("X8", CultureInfo.InvariantCulture);
    internal static string Exclusion(DrsProfile p) => NvidiaGameSettings.ProfileExclusion(p.GpuMask, p.AppCount);

    internal static GpuSettingState ReadState(IDrsSession s, string exe, uint id)
    {
        if (!IsAllowedId(id)) throw new NotSupportedException("NVIDIA_PERGAME_SETTING_NOT_ALLOWED");
        DrsProfile? profile = s.FindProfile(exe);
        // A missing or excluded profile yields an unsupported state whose context carries the
        // reason code instead of an identity.
        if (profile == null) return new("", false, "NVIDIA_PROFILE_NOT_FOUND", false);
        string? exclusion = Exclusion(profile);
        if (exclusion != null) return new("", false, exclusion, false);
        DrsValue v = s.GetSetting(id);
        // Context is "NVPG|" plus the upper-cased full path and the profile identity, so a later
        // state matches only for the same path, ignoring case, and the same profile.
        return new(v.Defined ? v.Value.ToString(CultureInfo.InvariantCulture) : "", v.Defined, "NVPG|" + Path.GetFullPath(exe).ToUpperInvariant() + "|" + profile.Identity, true);
    }

    internal static NvidiaGameProbe Probe(string exe, uint id, Func<IDrsSession> open, Func<bool>? restricted = null)
    {
        // The restricted check runs before any session opens; a caller-supplied predicate takes
        // the place of PackageSafety.Restricted.
        if (restricted?.Invoke() ?? PackageSafety.Restricted) return new(NvidiaGameStatus.Blocked, "MSIX_PACKAGED", "");
        using IDrsSession s = open();
        GpuSettingState state = ReadState(s, exe, id);
        // On Ready the reason is empty and State holds the encoded value; on NoProfile the context
        // string becomes the reason.
        return state.Supported ? new(NvidiaGameStatus.Ready, "", Encode(state), state.Context) : new(NvidiaGameStatus.NoProfile, state.Context, "");
    }

    internal static string Payload(string exe, string context) => exe + "|" + context;
    internal static bool TrySplitPayload(string payload, out string exe, out string context)
    {
        // Splits at the first '|' so the context keeps its inner separators; the exe must be fully
        // qualified and end in .exe, and the context must start with "NVPG|".
        int separator = payload.IndexOf('|');
        exe = separator <= 0 ? "" : payload[..separator];
        context = separator <= 0 ? "" : payload[(separator + 1)..];
        return separator > 0 && context.StartsWith("NVPG|", StringComparison.Ordinal) && Path.IsPathFullyQualified(exe) && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    internal static NvidiaPerGameStore StoreFor(PlanProof proof, Func<IDrsSession>? open = null,
        GpuTransactionManager? manager = null, Func<bool>? restricted = null)
    {
        // A proof whose payload or key does not match what Payload and Key produce is treated as a
        // corrupted journal.
        if (!TrySplitPayload(proof.Payload, out string exe, out string context)
            || !TryParseKey(proof.Key, exe, out uint id))
            throw new InvalidDataException("GAMING_SETTING_JOURNAL");
        return new(exe, id, proof.Before, proof.Desired, context, open, manager, restricted, proof.RecoveryId);
    }

    /// <summary>
    /// Returns 0 when no manager is injected and the folder is absent; otherwise falls back to the
    /// default manager and native sessions.
    /// </summary>
    internal static int RecoverPending(Func<IDrsSession>? open = null,
        GpuTransactionManager? manager = null, Func<bool>? restricted = null)
    {
        // Never create the operation folder during scan or startup.
        return manager == null && !Directory.Exists(GpuOperationStore.Folder) ? 0
            : RecoverInterrupted(manager ?? DefaultManager(), open ?? Native, restricted);
    }

    internal static int RecoverInterrupted(GpuTransactionManager manager, Func<IDrsSession> open,
        Func<bool>? restricted = null)
    {
        int restored = 0;
        // Journals without the per-game backend prefix are skipped; the returned count covers only
        // journals passed to Restore.
        foreach (string id in manager.InterruptedIds())
        {
            GpuTransaction journal = manager.Inspect(id);
            if (!journal.Backend.StartsWith(BackendPrefix, StringComparison.Ordinal)) continue;
            int slash = journal.Backend.LastIndexOf('/');
            // Identity is prefix, full path, '/', hex id, so the path lies between the prefix and
            // the last slash.
            string executable = journal.Backend[BackendPrefix.Length..slash];
            uint settingId = uint.Parse(journal.Backend[(slash + 1)..], NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture);
            manager.Restore(new NvidiaPerGameBackend(executable, settingId, open, restricted), id);
            restored++;
        }
        return restored;
    }

    internal static string Describe(string value, bool tr, string? key)
    {
        // The option id comes from the key's last 8 hex characters; a null, short or non-hex key
        // falls back to the power descriptions.
        uint id = key?.Length > 8 && uint.TryParse(key[^8..], NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out uint optionId) ? optionId : PowerId;
        // Values that are neither "absent" nor canonical decimal are shown unchanged.
        if (!TryParse(value, out DrsValue drs)) return value;
        // An undefined frame limit or 0 reads as no cap; when tr is true the Turkish strings are
        // returned.
        if (id == FrameLimitId)
            return drs.Defined && drs.Value != 0u
                ? tr ? drs.Value + " FPS sınırı" : drs.Value + " FPS cap"
                : tr ? "Kare sınırı yok" : "No frame cap";
        return !drs.Defined ? tr ? "Sürücü varsayılanı" : "Driver default"
            : drs.Value == PowerPreferMax ? tr ? "En yüksek performans" : "Maximum performance"
            : drs.Value == PowerOptimal ? tr ? "Sürücü varsayılanı (optimal güç)" : "Driver default (optimal power)"
            : drs.Value == PowerAdaptive ? tr ? "Uyarlanabilir" : "Adaptive"
            : tr ? "Diğer (" + drs.Value + ")" : "Other (" + drs.Value + ")";
    }
}

/// <summary>
/// Backend for one executable and setting id; each read and write opens and disposes its own
/// session.
/// </summary>
internal sealed class NvidiaPerGameBackend(string executable, uint settingId, Func<IDrsSession> open,
    Func<bool>? restricted = null) : IGpuSettingBackend
{
    public string Identity => NvidiaPerGame.Identity(executable, settingId);
    internal string Executable => executable;
    /// <summary>
    /// Rechecked at the start of every CompareWrite, so a restriction that turns on later blocks
    /// writes.
    /// </summary>
    public bool WriteAuthorized => NvidiaPerGame.IsAllowedId(settingId) && !(restricted?.Invoke() ?? PackageSafety.Restricted);
    public GpuSettingState ReadFresh()
    {
        using IDrsSession s = open();
        return NvidiaPerGame.ReadState(s, executable, settingId);
    }
    public void ValidateDesired(GpuSettingState current, GpuSettingState desired)
    {
        if (!NvidiaPerGame.IsAllowedId(settingId)) throw new NotSupportedException("NVIDIA_PERGAME_SETTING_NOT_ALLOWED");
        // Both states must be supported and carry the same path-and-profile context.
        if (!current.Supported || !desired.Supported || current.Context != desired.Context)
            throw new NotSupportedException("Profile/driver/game identity changed");
        // The target must be defined, canonical and pass the stricter apply rules, e.g. a frame
        // limit of 20 is rejected here.
        if (!desired.Defined || !NvidiaPerGame.TryParse(desired.Value, out DrsValue target) || !NvidiaPerGame.ApplyAllowed(settingId, target.Value))
            throw new NotSupportedException("NVIDIA_PERGAME_VALUE_NOT_ALLOWED");
        using IDrsSession s = open();
        uint[] advertised = s.AvailableValues(settingId);
        // The target must also pass AdvertisedValue against the driver's AvailableValues list for
        // this setting.
        if (!NvidiaGameSettings.AdvertisedValue(settingId, advertised, target.Value))
            throw new NotSupportedException("Value not enumerated by this driver");
        // An existing override must itself be restorable and advertised so it can be put back; an
        // undefined original is later restored by deleting the setting.
        if (current.Defined)
        {
            if (!NvidiaPerGame.TryParse(current.Value, out DrsValue original) || !NvidiaPerGame.RestoreAllowed(settingId, original.Value)
                || !NvidiaGameSettings.AdvertisedValue(settingId, advertised, original.Value))
                throw new NotSupportedException("Original NVIDIA override cannot be safely restored");
        }
    }
    public void CompareWrite(GpuSettingState expected, GpuSettingState desired)
    {
        if (!WriteAuthorized) throw new NotSupportedException("NVIDIA_PERGAME_WRITE_BLOCKED");
        using IDrsSession s = open();
        // Reads through the same session that writes; any difference from expected in value,
        // definedness or context raises a conflict and leaves the external change in place.
        GpuSettingState now = NvidiaPerGame.ReadState(s, executable, settingId);
        if (!now.Supported) throw new NotSupportedException("Unsupported or shared NVIDIA profile: " + now.Context);
        if (now != expected) throw new GpuConflictException("NVIDIA compare failed; external changes preserved");
        if (!desired.Supported || desired.Context != expected.Context) throw new InvalidDataException("NVIDIA identity mismatch");
        // An undefined desired state deletes the override instead of writing a value; Save runs in
        // both cases.
        if (desired.Defined)
        {
            // Only the looser RestoreAllowed is checked here; the stricter ApplyAllowed check is
            // in ValidateDesired.
            if (!NvidiaPerGame.TryParse(desired.Value, out DrsValue value) || !value.Defined || !NvidiaPerGame.RestoreAllowed(settingId, value.Value))
                throw new NotSupportedException("NVIDIA_PERGAME_VALUE_NOT_ALLOWED");
            if (!NvidiaGameSettings.AdvertisedValue(settingId, s.AvailableValues(settingId), value.Value))
                throw new NotSupportedException("NVIDIA value unsupported");
            s.SetSetting(settingId, value.Value);
        }
        else s.DeleteSetting(settingId);
        s.Save();
    }
}

/// <summary>
/// Adapts one planned change to IGamingSettingStore; only the before-to-desired apply and its exact
/// reverse are performed.
/// </summary>
internal sealed class NvidiaPerGameStore(string executable, uint settingId, string before, string desired,
    string context, Func<IDrsSession>? open = null, GpuTransactionManager? manager = null,
    Func<bool>? restricted = null, string? transactionId = null) : IGamingSettingStore
{
    /// <summary>
    /// Set by ApplyNew and required by RestoreOld; it may start from a recovered transaction id.
    /// </summary>
    public string? TransactionId { get; private set; } = transactionId;
    private Func<IDrsSession> Open => open ?? NvidiaPerGame.Native;
    private NvidiaPerGameBackend Backend() => new(executable, settingId, Open, restricted);
    private GpuTransactionManager Manager() => manager ?? NvidiaPerGame.DefaultManager();
    public bool Accepted => RiskyFeatures.PerGameNvidiaEnabled && !(restricted?.Invoke() ?? PackageSafety.Restricted);

    public string Read()
    {
        using IDrsSession s = Open();
        GpuSettingState state = NvidiaPerGame.ReadState(s, executable, settingId);
        // Fails if the profile is missing, excluded, or no longer matches the context captured at
        // planning time.
        if (!state.Supported) throw new NotSupportedException("NVIDIA_PERGAME_PROFILE: " + state.Context);
        if (state.Context != context) throw new NotSupportedException("NVIDIA_PERGAME_PROFILE_IDENTITY_CHANGED");
        return NvidiaPerGame.Encode(state);
    }

    public void Write(string expected, string value)
    {
        // Only the planned swap and its exact reverse are accepted; e.g. Write(before, desired)
        // applies and Write(desired, before) restores.
        if (expected == before && value == desired) ApplyNew();
        else if (expected == desired && value == before) RestoreOld();
        else throw new NotSupportedException("NVIDIA_PERGAME_WRITE_SCOPE");
    }

    private void ApplyNew()
    {
        if (!NvidiaPerGame.TryParse(desired, out DrsValue value) || !value.Defined)
            throw new NotSupportedException("NVIDIA_PERGAME_VALUE_NOT_ALLOWED");
        NvidiaPerGameBackend backend = Backend();
        GpuSettingState current = backend.ReadFresh();
        if (!current.Supported) throw new NotSupportedException("NVIDIA_PERGAME_PROFILE: " + current.Context);
        string now = NvidiaPerGame.Encode(current);
        // Refuses to apply if the game or profile changed or the value drifted since planning.
        if (current.Context != context || now != before) throw new PlanPreconditionException("GAMING_SETTING_CHANGED");
        // The desired state reuses the fresh context so the backend's context checks compare like
        // with like.
        string id = Manager().ApplyPerGame(backend, current with { Value = desired, Defined = true }, true);
        // An "AlreadySuitable" result keeps no transaction id, so a later RestoreOld throws
        // NVIDIA_PERGAME_NO_JOURNAL.
        TransactionId = id == "AlreadySuitable" ? null : id;
    }

    private void RestoreOld()
    {
        string id = TransactionId ?? throw new NotSupportedException("NVIDIA_PERGAME_NO_JOURNAL");
        NvidiaPerGameBackend backend = Backend();
        GpuSettingState current = backend.ReadFresh();
        if (!current.Supported) throw new NotSupportedException("NVIDIA_PERGAME_PROFILE: " + current.Context);
        if (current.Context != context || NvidiaPerGame.Encode(current) != desired)
            throw new PlanPreconditionException("GAMING_SETTING_CHANGED");
        GpuTransactionManager execution = Manager();
        GpuTransaction journal = execution.Inspect(id);
        // The journal must name this exact backend, values and context before restoring, so a
        // mismatched id cannot revert a different change.
        if (journal.Backend != backend.Identity || NvidiaPerGame.Encode(journal.Before) != before
            || NvidiaPerGame.Encode(journal.Desired) != desired || journal.Before.Context != context
            || journal.Desired.Context != context)
            throw new InvalidDataException("NVIDIA_PERGAME_JOURNAL_MISMATCH");
        execution.Restore(backend, id);
    }
}
