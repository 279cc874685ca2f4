using System.Text.Json;
using PCOptimizer.Presentation;

namespace PCOptimizer;

/// <summary>
/// The Windows power mode used while plugged in (the AC power overlay), offered in the Gaming
/// plan as "best performance". Battery mode and the power plan itself stay as they are. The state
/// is journaled as PowerModeState JSON, and undo writes back only the AC mode this row set.
/// </summary>
internal static class WindowsPowerMode
{
    internal const string Kind = "WindowsAcPowerMode";
    internal const string Key = "Windows/AcPowerMode";
    internal static readonly Guid BestEfficiency = new("961cc777-2547-4f9d-8174-7d86181b8a7a"), Balanced = Guid.Empty,
        BetterPerformance = new("3af9b8d9-7c97-431d-ad78-34a8bfea439f"), BestPerformance = new("ded574b5-45a0-4f42-8737-46345c09c238");

    internal static PowerModeDecision Analyze(OptimizationMode mode, IPowerModeStore store)
    {
        if (mode != OptimizationMode.Gaming) return new("NOT_REQUESTED", "Gaming profile only", null, null);
        if (!store.Supported) return new("UNSUPPORTED", "Power mode not available on this Windows", null, null);
        var state = store.Read();
        return state.Ac == BestPerformance ? new("ALREADY_SUITABLE", "Best performance already set on AC", BestPerformance, state)
            : !store.OnAc ? new("ON_BATTERY", "Changed only while plugged in", BestPerformance, state)
            : !store.PhysicalAcceptance ? new("READ_ONLY", "Power mode writes not accepted", BestPerformance, state)
            : new("APPLICABLE", "AC power mode can be set to best performance", BestPerformance, state);
    }

    private static string Encode(PowerModeState state) => JsonSerializer.Serialize(state);

    internal static PowerModeState? Decode(string json)
    {
        try { return JsonSerializer.Deserialize<PowerModeState>(json); }
        catch (JsonException) { return null; }
    }

    internal static PlanAction ActionFor(PowerModeDecision decision, IPowerModeStore store)
    {
        var before = decision.Before ?? throw new InvalidOperationException("Power mode state missing");
        var desired = before with { Ac = decision.Target ?? throw new InvalidOperationException("Power mode target missing") };
        var (title, why) = (UiCatalog.Entries["AcPowerTitle"], UiCatalog.Entries["AcPowerReason"]);
        return new(Key, title.Tr, title.En, why.Tr, why.En, false, Kind, "", Encode(before), Encode(desired),
            () => Encode(store.Read()),
            () =>
            {
                UserAgreement.RequireAccepted();
                // Rechecked at apply time: the power source or the mode may have changed.
                if (!store.PhysicalAcceptance || !store.OnAc || Encode(store.Read()) != Encode(before))
                    throw new PlanPreconditionException("POWER_MODE_CHANGED");
                store.WriteAc(desired.Ac);
            },
            () => RestoreState(store, before, desired, true));
    }

    /// <summary>
    /// Writes back only while the AC mode is still the one this row set, the plan is unchanged
    /// and the PC is plugged in; verified by reading back.
    /// </summary>
    private static bool RestoreState(IPowerModeStore store, PowerModeState before, PowerModeState desired, bool allowWrite)
    {
        var current = store.Read();
        if (current.Ac == before.Ac) return true;
        if (!allowWrite || current.Ac != desired.Ac || current.Scheme != desired.Scheme || !store.OnAc) return false;
        store.WriteAc(before.Ac);
        return store.Read().Ac == before.Ac;
    }

    internal static bool Restore(PlanProof proof, IPowerModeStore store)
    {
        if (proof.Kind != Kind || proof.Key != Key || proof.Payload != "" || Decode(proof.Before) is not { } before || Decode(proof.Desired) is not { } desired
            || before.Dc != desired.Dc || before.Scheme != desired.Scheme || before.Ac == desired.Ac || desired.Ac != BestPerformance)
            throw new InvalidDataException("Unexpected power mode journal");
        // A Prepared proof was never confirmed as written, so it is only checked.
        return proof.State switch
        {
            "Prepared" => RestoreState(store, before, desired, false),
            "Applying" or "AppliedVerified" or "CriticalNeedsReview" or "RollbackFailed" => RestoreState(store, before, desired, true),
            _ => false
        };
    }

    internal static string Label(Guid ac, bool tr) =>
        ac == BestEfficiency ? tr ? "En iyi güç verimliliği" : "Best power efficiency"
        : ac == Balanced ? tr ? "Dengeli" : "Balanced"
        : ac == BetterPerformance ? tr ? "Daha iyi performans" : "Better performance"
        : ac == BestPerformance ? tr ? "En iyi performans" : "Best performance"
        : (tr ? "Bilinmeyen mod " : "Unknown mode ") + ac;

    internal static string Describe(PowerModeDecision decision, bool tr) =>
        (tr ? "Prizdeyken güç modu: " : "Plugged-in power mode: ")
        + (decision.Before is { } before ? Label(before.Ac, tr) : "—")
        + (decision.Target is { } target ? " → " + Label(target, tr) : "") + " · "
        + decision.Status switch
        {
            "APPLICABLE" => tr ? "seçilebilir" : "selectable",
            "ALREADY_SUITABLE" => tr ? "zaten uygun" : "already suitable",
            "ON_BATTERY" => tr ? "yalnız prizdeyken değişir" : "changes only while plugged in",
            "READ_ONLY" => tr ? "salt okunur" : "read-only",
            "UNSUPPORTED" => tr ? "bu Windows'ta yok" : "not available on this Windows",
            _ => tr ? "yalnız Oyun profilinde" : "Gaming profile only",
        };
}
