namespace PCOptimizer;

/// <summary>
/// A read-only review of the documented Windows settings that matter for the chosen profile: the
/// power plan, the AC power mode, the game's GPU preference, windowed-game optimizations, window
/// animation and Game Mode. Writes happen only through the plan's own accepted rows; this review
/// says what is already suitable and where the rest can be checked by hand. Restore serves only
/// journals of the older "WindowsApi" kind.
/// </summary>
internal static class DocumentedWindowsSettings
{
    private static readonly string[] Keys = ["PowerPlan", "PowerPolicy", "GameGpuPreference", "CaptureAndWindowedGraphics", "WindowAnimation", "GameMode"];

    /// <summary>The reference custom plan is recognised by its GUID alone, never by its name.</summary>
    internal static bool IsReferencePowerPlan(string? plan) => Guid.TryParse(plan, out var id) && id == AcceptedPowerPlan.Previous;

    internal static IReadOnlyList<WindowsSettingRow> Analyze(OptimizationMode mode, WindowsHost host, IWindowsSettingsStore store)
    {
        bool gaming = mode == OptimizationMode.Gaming;
        var rows = new List<WindowsSettingRow>();
        void Add(string key, string desired, bool applies, bool admin = false)
        {
            if (!applies || !store.Supported(key)) { rows.Add(new(key, "UNSUPPORTED", null, desired)); return; }
            string current;
            try { current = store.Read(key); }
            catch (Exception) { rows.Add(new(key, "UNVERIFIED", null, desired)); return; }
            rows.Add(new(key, current == desired ? "ALREADY_SUITABLE" : admin && !host.Administrator ? "ADMIN_REQUIRED" : "READ_ONLY", current, desired));
        }
        Add("PowerPlan", AcceptedPowerPlan.Target.ToString(), host.PowerKnown, admin: true);
        Add("PowerPolicy", (gaming ? WindowsPowerMode.BestPerformance : WindowsPowerMode.Balanced).ToString(), host.PowerKnown && host.OnAc);
        // The per-game preference is a row of the Gaming plan; here it is only named, and only
        // when a game is chosen on a PC with more than one GPU.
        rows.Add(new("GameGpuPreference", gaming && host.ValidGame && host.GpuCount > 1 ? "READ_ONLY" : "UNSUPPORTED", null, "GpuPreference=2;"));
        Add("CaptureAndWindowedGraphics", "1", host.Build >= 22000);
        Add("WindowAnimation", "0", true);
        Add("GameMode", "1", gaming);
        return rows;
    }

    /// <summary>Where to check a setting by hand; nothing for one that is already suitable.</summary>
    internal static string Explain(WindowsSettingRow row) => row.Status == "ALREADY_SUITABLE" ? "" : row.Key switch
    {
        "PowerPlan" => Words.T("Denetim Masası > Güç Seçenekleri", "Control Panel > Power Options"),
        "PowerPolicy" => Words.T("Ayarlar > Sistem > Güç > Güç modu (prizdeyken)", "Settings > System > Power > Power mode (plugged in)"),
        "GameGpuPreference" => Words.T("Ayarlar > Sistem > Ekran > Grafik", "Settings > System > Display > Graphics"),
        "CaptureAndWindowedGraphics" => Words.T("Ayarlar > Sistem > Ekran > Grafik > Pencereli oyunlar için iyileştirmeler", "Settings > System > Display > Graphics > Optimizations for windowed games"),
        "WindowAnimation" => Words.T("Ayarlar > Erişilebilirlik > Görsel efektler > Animasyon efektleri", "Settings > Accessibility > Visual effects > Animation effects"),
        _ => Words.T("Ayarlar > Oyun > Oyun Modu", "Settings > Gaming > Game Mode"),
    };

    /// <summary>
    /// Writes back only while the value is still the one the journal set; a Prepared journal is
    /// only checked.
    /// </summary>
    internal static bool Restore(PlanProof proof, IWindowsSettingsStore store)
    {
        if (proof.Kind != "WindowsApi" || !Keys.Contains(proof.Key) || proof.Before == proof.Desired)
            throw new InvalidDataException("Unexpected Windows setting journal");
        var current = store.Read(proof.Key);
        if (current == proof.Before) return true;
        if (proof.State == "Prepared" || current != proof.Desired) return false;
        store.Write(proof.Key, proof.Before);
        return store.Read(proof.Key) == proof.Before;
    }
}
