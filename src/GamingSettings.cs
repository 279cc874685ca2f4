/*
 * Builds undoable plan actions for Gaming mode: turning on Windows Game Mode, a per-game
 * high-performance GPU preference, NVIDIA global maximum-performance power, and a per-game NVIDIA
 * profile setting. Every setting is exchanged as a string through an IGamingSettingStore, and an
 * action is offered only when the current value differs from the target. Each action's apply step
 * re-reads the store and writes only if the value still equals the one seen at planning, and its
 * undo writes back only if the value still equals the target. Restore rebuilds a store from a
 * journaled proof after checking that the proof's fields fit its kind.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PCOptimizer;

internal static class GamingAcceptance
{
    /// <summary>
    /// All four flags are true, so each native store's Accepted is true whatever its test argument.
    /// </summary>
    internal static readonly bool PowerMode = true;
    internal static readonly bool GameMode = true;
    internal static readonly bool GpuPreference = true;
    internal static readonly bool NvidiaPower = true;
}

internal static class GamingSettings
{
    /// <summary>
    /// Store value meaning the setting does not exist; the GPU store deletes its registry value
    /// when asked to write it.
    /// </summary>
    internal const string Absent = "absent";
    internal const string GameModeKind = "AcceptedGameMode";
    internal const string GpuKind = "GameGpuPreference";
    internal const string NvidiaKind = "NvidiaMaximumPower";
    internal const string GpuPrefix = "GameGpuPreference/";
    internal const string GameModeKey = "Windows/GameMode";
    internal const string NvidiaKey = "Nvidia/GlobalPower";
    internal const string NvidiaGameKind = "NvidiaGameSetting";
    private const uint NvidiaPowerSettingId = 274197361u;

    internal static bool IsKind(string kind)
        => kind is GameModeKind or GpuKind or NvidiaKind or NvidiaGameKind or "PerformanceSetting";

    internal static PlanAction? NvidiaGame(OptimizationMode mode, string game, string name, uint settingId, uint desiredValue, Func<IDrsSession> open, GpuTransactionManager? manager = null, Func<bool>? restricted = null)
    {
        // Any failing gate, including a path rejected by ValidGamePath, yields no action rather
        // than an error.
        if (mode != OptimizationMode.Gaming || !RiskyFeatures.PerGameNvidiaEnabled || !NvidiaPerGame.ApplyAllowed(settingId, desiredValue) || !ValidGamePath(game))
            return null;

        var probe = NvidiaPerGame.Probe(game, settingId, open, restricted);
        // Any probe status other than the default skips the game.
        if (probe.Status != default)
            return null;

        var before = probe.State;
        var desired = desiredValue.ToString(CultureInfo.InvariantCulture);
        // Skips when the current value cannot be parsed, already equals the target, or is a
        // defined value that RestoreAllowed would refuse, since undo must be able to write it
        // back.
        if (!NvidiaPerGame.TryParse(before, out var current) || before == desired || current.Defined && !NvidiaPerGame.RestoreAllowed(settingId, current.Value))
            return null;

        var store = new NvidiaPerGameStore(game, settingId, before, desired, probe.Context, open, manager, restricted, null);
        // The power setting id selects the maximum-performance wording; any other allowed id is
        // described as a frame cap showing the desired value.
        var power = settingId == NvidiaPowerSettingId;
        // The recovery callback reports the store's transaction id at the time it is called, not
        // at planning.
        return Action(
            NvidiaPerGame.Key(game, settingId),
            NvidiaGameKind,
            NvidiaPerGame.Payload(game, probe.Context),
            before,
            desired,
            false,
            store,
            power ? name + ": NVIDIA maksimum performans" : name + ": NVIDIA kare sınırı " + desired,
            power ? name + ": NVIDIA maximum performance" : name + ": NVIDIA frame cap " + desired,
            "Yalnız bu oyunun kendi NVIDIA profilinde değişir; başka oyunlar etkilenmez." + (power ? " Güç tüketimi ve ısı artabilir." : "") + " Geri alınabilir; FPS kazanımı ölçülmedi.",
            "Changes only this game's own NVIDIA profile; other games are not affected." + (power ? " Power use and heat can rise." : "") + " Can be undone; no FPS gain measured.",
            () => store.TransactionId);
    }

    internal static PlanAction? GameMode(OptimizationMode mode, IGamingSettingStore store)
    {
        // Only an exact "0" qualifies; "absent" or "1" yields no action.
        if (mode != OptimizationMode.Gaming || !store.Accepted || store.Read() != "0")
            return null;
        return Action(GameModeKey, GameModeKind, "", "0", "1", true, store,
            "Windows Oyun Modu'nu aç",
            "Turn on Windows Game Mode",
            "Oyun Modu kapalı bulundu. Geri alınabilir; FPS kazanımı ölçülmedi.",
            "Game Mode was found off. Can be undone; no FPS gain measured.");
    }

    internal static PlanAction? GpuPreference(OptimizationMode mode, string game, string name, IGamingSettingStore store)
    {
        if (mode != OptimizationMode.Gaming || !store.Accepted || !ValidGamePath(game))
            return null;
        var before = store.Read();
        // Desired is null when the existing string is too unusual to edit, and equals before when
        // GpuPreference=2 is already set; both skip.
        var desired = PreferHighPerformance(before);
        if (desired is null || desired == before)
            return null;
        return Action(GpuPrefix + game, GpuKind, game, before, desired, true, store,
            name + ": güçlü ekran kartını kullan",
            name + ": use the high-performance GPU",
            "Windows'un oyuna özel grafik tercihi. Geri alınabilir; sonraki oyun açılışında geçerlidir.",
            "Windows' per-game graphics preference. Can be undone; applies the next time the game starts.");
    }

    internal static PlanAction? NvidiaPower(OptimizationMode mode, bool onAc, IGamingSettingStore store)
    {
        // Also requires AC power and the risky-features switch, and the action is marked not
        // recommended.
        if (mode != OptimizationMode.Gaming || !onAc || !RiskyFeatures.Enabled || !store.Accepted)
            return null;
        var before = store.Read();
        // A value outside the NvidiaState format, or one already at 1|explicit, skips.
        if (!NvidiaState(before) || before == "1|explicit")
            return null;
        return Action(NvidiaKey, NvidiaKind, "", before, "1|explicit", false, store,
            "NVIDIA güç yönetimi: en yüksek performans",
            "NVIDIA power management: prefer maximum performance",
            "Tüm uygulamalar için geçerlidir; güç tüketimi ve ısı artabilir. Geri alınabilir; FPS kazanımı ölçülmedi.",
            "Applies to all apps; power use and heat can rise. Can be undone; no FPS gain measured.");
    }

    /// <summary>
    /// Wraps a store in a PlanAction whose read delegate is store.Read, whose apply is a
    /// compare-then-write from before to desired, and whose undo is RestoreValue with writing
    /// allowed.
    /// </summary>
    private static PlanAction Action(string key, string kind, string payload, string before, string desired, bool recommended, IGamingSettingStore store, string titleTr, string titleEn, string whyTr, string whyEn, Func<string>? recovery = null)
    {
        return new PlanAction(key, titleTr, titleEn, whyTr, whyEn, recommended, kind, payload, before, desired,
            store.Read,
            () =>
            {
                UserAgreement.RequireAccepted();
                // Re-checking against the planned before value stops the plan from overwriting a
                // change made after planning.
                if (!store.Accepted || store.Read() != before)
                    throw new PlanPreconditionException("GAMING_SETTING_CHANGED");
                store.Write(before, desired);
            },
            () => RestoreValue(before, desired, store, true),
            recovery,
            null,
            false);
    }

    internal static bool Restore(PlanProof proof, Func<PlanProof, IGamingSettingStore>? stores = null)
    {
        if (proof.Kind == "PerformanceSetting")
            return PerformanceBundle.Restore(proof, null);

        // Each kind's proof must match the exact shape its builder produces; for GpuKind the
        // desired value must be what PreferHighPerformance derives from before, so a journal
        // cannot name an arbitrary string to write.
        var valid = proof.Kind switch
        {
            GameModeKind => proof.Key == GameModeKey && proof.Payload == "" && proof.Before == "0" && proof.Desired == "1",
            GpuKind => proof.Key == GpuPrefix + proof.Payload && PreferHighPerformance(proof.Before) == proof.Desired && proof.Before != proof.Desired && Path.IsPathFullyQualified(proof.Payload),
            NvidiaKind => proof.Key == NvidiaKey && proof.Payload == "" && proof.Desired == "1|explicit" && NvidiaState(proof.Before) && proof.Before != proof.Desired,
            NvidiaGameKind => ValidNvidiaGame(proof),
            _ => false,
        };
        if (!valid)
            throw new InvalidDataException("GAMING_SETTING_JOURNAL");

        // Tests can inject a store; otherwise one is built from the proof with test authorization
        // off.
        var store = stores?.Invoke(proof) ?? NativeStore(proof);
        // A Prepared proof only reports whether the value is already back at before and never
        // writes; Applying and the later states may write before back while the current value
        // still equals desired; any other state returns false.
        return proof.State switch
        {
            "Prepared" => RestoreValue(proof.Before, proof.Desired, store, false),
            "Applying" or "AppliedVerified" or "CriticalNeedsReview" or "RollbackFailed" => RestoreValue(proof.Before, proof.Desired, store, true),
            _ => false,
        };
    }

    private static bool ValidNvidiaGame(PlanProof proof)
    {
        // Every parsed part must pass the same allow rules used at planning, and the key must
        // match the game named in the payload.
        if (NvidiaPerGame.TrySplitPayload(proof.Payload, out var game, out _)
            && NvidiaPerGame.TryParseKey(proof.Key, game, out var settingId)
            && NvidiaPerGame.TryParse(proof.Desired, out var desired)
            && desired.Defined
            && NvidiaPerGame.ApplyAllowed(settingId, desired.Value)
            && NvidiaPerGame.TryParse(proof.Before, out var before)
            && (!before.Defined || NvidiaPerGame.RestoreAllowed(settingId, before.Value)))
            return proof.Before != proof.Desired;
        return false;
    }

    /// <summary>
    /// Any kind other than the three named falls back to the NVIDIA global power store; Restore
    /// reaches here only for validated kinds.
    /// </summary>
    private static IGamingSettingStore NativeStore(PlanProof proof) => proof.Kind switch
    {
        GameModeKind => new NativeGameModeStore(false),
        GpuKind => new NativeGpuPreferenceStore(proof.Payload, false),
        NvidiaGameKind => NvidiaPerGame.StoreFor(proof, null, null, null),
        _ => new NativeNvidiaPowerStore(false),
    };

    /// <summary>
    /// Returns true when the value already equals before. Otherwise it writes only if allowed and
    /// the value still equals desired, so a user change is kept and reported as false; a fresh read
    /// confirms success.
    /// </summary>
    private static bool RestoreValue(string before, string desired, IGamingSettingStore store, bool allowWrite)
    {
        var current = store.Read();
        if (current == before)
            return true;
        if (!allowWrite || current != desired)
            return false;
        store.Write(desired, before);
        return store.Read() == before;
    }

    /// <summary>
    /// Accepts a fully qualified path ending in .exe, shorter than 260 characters, that
    /// ShellViewModel.ValidGame also accepts.
    /// </summary>
    internal static bool ValidGamePath(string path)
        => Path.IsPathFullyQualified(path)
           && path.Length < 260
           && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
           && PCOptimizer.Presentation.ShellViewModel.ValidGame(path);

    /// <summary>
    /// Edits a semicolon-separated name=value list. Examples: absent gives GpuPreference=2;, X=1
    /// gives X=1;GpuPreference=2;, GpuPreference=0;X=1; gives GpuPreference=2;X=1;, and
    /// GpuPreference=2; comes back unchanged.
    /// </summary>
    internal static string? PreferHighPerformance(string before)
    {
        if (before == Absent)
            return "GpuPreference=2;";
        if (before.Length > 512)
            return null;

        // Empty entries are dropped, so the result always ends with exactly one semicolon.
        var parts = before.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        // A part with zero or several equals signs makes the string unparseable here, so null is
        // returned.
        if (parts.Any(part => part.Count(c => c == '=') != 1))
            return null;

        var index = parts.FindIndex(part => part.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase));
        if (parts.Count(part => part.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase)) > 1)
            return null;

        if (index >= 0)
        {
            var value = parts[index].Substring("GpuPreference=".Length);
            if (value == "2")
                return before;
            // Any value other than 0 or 2, for example 1, is left alone by returning null.
            if (value != "0")
                return null;
            parts[index] = "GpuPreference=2";
        }
        else
        {
            parts.Add("GpuPreference=2");
        }
        return string.Join(";", parts) + ";";
    }

    /// <summary>
    /// Matches a digit 0 to 5 followed by |explicit or |inherited, or exactly none|inherited; for
    /// example 3|inherited matches and none|explicit does not.
    /// </summary>
    internal static bool NvidiaState(string value)
        => Regex.IsMatch(value, @"\A(?:[0-5]\|(?:explicit|inherited)|none\|inherited)\z", RegexOptions.CultureInvariant);

    internal static string Describe(string kind, string value, bool tr, string? key = null)
    {
        switch (kind)
        {
            case "PerformanceSetting":
                return PerformanceBundle.Describe(value, tr, key);
            case GameModeKind:
                if (value == "1")
                    return tr ? "Açık" : "On";
                return tr ? "Kapalı" : "Off";
            case GpuKind:
                // Contains ignores case, so any entry holding GpuPreference=2 reads as high
                // performance.
                if (value.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase))
                    return tr ? "Yüksek performans" : "High performance";
                return tr ? "Windows karar veriyor" : "Windows decides";
            case NvidiaGameKind:
                return NvidiaPerGame.Describe(value, tr, key);
            default:
                // The default branch covers NVIDIA global power values by their number prefix;
                // none| and 2 to 5 read as driver default.
                if (value.StartsWith("1|", StringComparison.Ordinal))
                    return tr ? "En yüksek performans" : "Maximum performance";
                if (value.StartsWith("0|", StringComparison.Ordinal))
                    return tr ? "Uyarlanabilir" : "Adaptive";
                return tr ? "Sürücü varsayılanı" : "Driver default";
        }
    }
}

internal sealed class NativeGameModeStore : IGamingSettingStore
{
    private readonly bool authorizedTest;

    public NativeGameModeStore(bool authorizedTest = false)
    {
        this.authorizedTest = authorizedTest;
    }

    public bool Accepted => GamingAcceptance.GameMode || authorizedTest;

    public string Read()
    {
        // A missing value maps to the shared absent string; any present value other than 0 or 1
        // throws instead of being shown.
        var (exists, value) = Engine.ReadGameMode();
        if (!exists)
            return GamingSettings.Absent;
        if (value is not (0 or 1))
            throw new NotSupportedException("GAME_MODE_VALUE");
        return value.Value.ToString();
    }

    public void Write(string expected, string value)
    {
        PackageSafety.RequireUnpackaged();
        CleanupExecutionContext.RequireSupported();
        // Compare-then-write: a value changed since the caller read it aborts the write.
        if (Read() != expected)
            throw new PlanPreconditionException("GAMING_SETTING_CHANGED");
        // Only 0 or 1 can be written, so writing absent throws here.
        if (value is not ("0" or "1"))
            throw new NotSupportedException("GAME_MODE_VALUE");
        new RegistryGameStore().Write(int.Parse(value));
    }
}

internal sealed class NativeGpuPreferenceStore : IGamingSettingStore
{
    private readonly string game;
    private readonly bool authorizedTest;
    private const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";

    public NativeGpuPreferenceStore(string game, bool authorizedTest = false)
    {
        this.game = game;
        this.authorizedTest = authorizedTest;
    }

    public bool Accepted => GamingAcceptance.GpuPreference || authorizedTest;

    public string Read()
    {
        // Each game is a value named by its full path under the per-user DirectX key; the name
        // lookup ignores case.
        using var key = Registry.CurrentUser.OpenSubKey(Key, false);
        if (key is null || !key.GetValueNames().Contains(game, StringComparer.OrdinalIgnoreCase))
            return GamingSettings.Absent;
        // A non-string value throws rather than being read as a preference list.
        if (key.GetValueKind(game) != RegistryValueKind.String)
            throw new NotSupportedException("GPU_PREFERENCE_TYPE");
        return (string)key.GetValue(game)!;
    }

    public void Write(string expected, string value)
    {
        PackageSafety.RequireUnpackaged();
        CleanupExecutionContext.RequireSupported();
        if (!Path.IsPathFullyQualified(game) || !game.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("GPU_PREFERENCE_PATH");
        if (Read() != expected)
            throw new PlanPreconditionException("GAMING_SETTING_CHANGED");

        using var key = Registry.CurrentUser.CreateSubKey(Key, true) ?? throw new UnauthorizedAccessException("GPU_PREFERENCE_KEY");
        // Writing absent removes the game's value, which is how undo returns to a never-set state;
        // DeleteValue with false does not throw when the value is already gone.
        if (value == GamingSettings.Absent)
        {
            key.DeleteValue(game, false);
            return;
        }
        key.SetValue(game, value, RegistryValueKind.String);
    }
}

internal sealed class NativeNvidiaPowerStore : IGamingSettingStore
{
    private readonly bool authorizedTest;

    public NativeNvidiaPowerStore(bool authorizedTest = false)
    {
        this.authorizedTest = authorizedTest;
    }

    public bool Accepted => GamingAcceptance.NvidiaPower || authorizedTest;

    public string Read() => NvidiaGlobalPowerSettings.UserState();

    public void Write(string expected, string value) => NvidiaGlobalPowerSettings.UserWrite(expected, value);
}
