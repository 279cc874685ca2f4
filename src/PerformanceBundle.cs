using System.Globalization;

namespace PCOptimizer;

/// <summary>
/// The Gaming plan's performance rows: Game Mode, window animation, mouse acceleration, PCI
/// Express power saving on AC, background game recording, Windows tips and search highlights.
/// Each row is an ordinary plan action (compare before write, verified read-back, journaled by
/// OptimizationPlan) that undoes only its own value. A row is not offered when writes are
/// blocked, when its setting is already owned by an earlier run (under its own key or an alias),
/// when it cannot be read, or when it already has the wanted value.
/// </summary>
internal static class PerformanceBundle
{
    internal const string Kind = "PerformanceSetting";
    private const string Prefix = "Performance/", Absent = "absent";
    private static readonly Guid PciExpress = new("501a4d13-42af-4429-9fd1-a8218c268e20"), LinkStatePower = new("ee12f906-d277-404b-b6da-e5fa1a576df5");

    private sealed record Setting(string Id, string TitleTr, string TitleEn, string WhyTr, string WhyEn, string Desired,
        Func<IPerformanceSystem, string> Read, Action<IPerformanceSystem, string> Write, Func<string, bool, string> Describe, string[] Aliases)
    {
        internal string Key => Prefix + Id;
    }

    private static string OnOff(string value, bool tr) => value switch
    {
        "1" => tr ? "Açık" : "On",
        "0" => tr ? "Kapalı" : "Off",
        _ => value,
    };

    /// <summary>A current-user DWORD; "absent" when Windows has no value and uses its default.</summary>
    private static Setting Registry(string id, string subKey, string name, string titleTr, string titleEn, string whyTr, string whyEn) =>
        new(id, titleTr, titleEn, whyTr, whyEn, "0",
            system => system.GetValue(subKey, name) is not { } value ? Absent
                : value.Item1 == "DWord" ? value.Item2 : throw new NotSupportedException("PERFORMANCE_VALUE_TYPE"),
            (system, value) => { if (value == Absent) system.DeleteValue(subKey, name); else system.SetValue(subKey, name, "DWord", value); },
            OnOff, []);

    private static readonly Setting[] Settings =
    [
        new("GameMode", "Windows Oyun Modu'nu aç", "Turn on Windows Game Mode",
            "Ayarlar > Oyun > Oyun Modu. Geri alınabilir; FPS kazanımı ölçülmedi.", "Settings > Gaming > Game Mode. Can be undone; no FPS gain measured.", "1",
            // An absent value is not a known state, as for the other Game Mode rows.
            system => system.Game.Read() is (true, int value) ? value.ToString(CultureInfo.InvariantCulture) : throw new NotSupportedException("GAME_MODE_VALUE"),
            (system, value) => system.Game.Write(int.Parse(value, CultureInfo.InvariantCulture)),
            OnOff, ["Windows/GameMode", "WindowsGameMode"]),
        new("WindowAnimation", "Pencere animasyonunu kapat", "Turn off window animation",
            "Pencere küçültme/geri getirme animasyonu. Görünüm tercihi; geri alınabilir.", "Window minimize/restore animation. Appearance preference; can be undone.", "0",
            system => system.ReadAnimation().ToString(CultureInfo.InvariantCulture),
            (system, value) => system.SetAnimation(int.Parse(value, CultureInfo.InvariantCulture), true),
            OnOff, ["Windows/WindowAnimation"]),
        new("Mouse", "Fare işaretçisi hassasiyetini artırmayı kapat", "Turn off enhance pointer precision",
            "Ayarlar > Bluetooth ve cihazlar > Fare. Fare ivmesi kapanır, hareket doğrusal olur. Geri alınabilir.", "Settings > Bluetooth & devices > Mouse. Mouse acceleration is turned off for linear movement. Can be undone.", "0,0,0",
            system => { var (t1, t2, speed) = system.ReadMouse(); return string.Join(",", t1, t2, speed); },
            (system, value) => { var v = value.Split(',').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray(); system.SetMouse(v[0], v[1], v[2], true); },
            (value, tr) => value.EndsWith(",0", StringComparison.Ordinal) ? tr ? "Hassasiyet artırma kapalı" : "Pointer precision off"
                : tr ? "Hassasiyet artırma açık" : "Pointer precision on", []),
        new("PciExpressPower", "Prizdeyken PCI Express güç tasarrufunu kapat", "Turn off PCI Express power saving on AC",
            "Güç Seçenekleri > PCI Express > Bağlantı Durumu Güç Yönetimi, yalnız prizdeyken; pil tarafı değişmez. Güç tüketimi artabilir. Geri alınabilir.", "Power Options > PCI Express > Link State Power Management, plugged in only; battery stays as it is. Power use can rise. Can be undone.", "0",
            system => system.ReadAcPower(system.ActiveScheme(), PciExpress, LinkStatePower).ToString(CultureInfo.InvariantCulture),
            (system, value) => system.WriteAcPower(system.ActiveScheme(), PciExpress, LinkStatePower, uint.Parse(value, CultureInfo.InvariantCulture)),
            (value, tr) => value switch { "0" => tr ? "Kapalı" : "Off", "1" => tr ? "Orta güç tasarrufu" : "Moderate power savings", "2" => tr ? "En yüksek güç tasarrufu" : "Maximum power savings", _ => value }, []),
        Registry("BackgroundRecording", @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled",
            "Arka planda oyun kaydını kapat", "Turn off background game recording",
            "Ayarlar > Oyun > Yakalamalar > Olanları kaydet. Oyun sırasında arka planda kayıt yapılmaz. Geri alınabilir.", "Settings > Gaming > Captures > Record what happened. Nothing is recorded in the background while playing. Can be undone."),
        Registry("WindowsTips", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338389Enabled",
            "Windows ipuçlarını ve önerilerini kapat", "Turn off Windows tips and suggestions",
            "Ayarlar > Sistem > Bildirimler > İpuçları ve öneriler. Geri alınabilir.", "Settings > System > Notifications > Tips and suggestions. Can be undone."),
        Registry("SearchHighlights", @"Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsDynamicSearchBoxEnabled",
            "Arama vurgularını kapat", "Turn off search highlights",
            "Ayarlar > Gizlilik ve güvenlik > Arama izinleri > Arama vurgularını göster. Geri alınabilir.", "Settings > Privacy & security > Search permissions > Show search highlights. Can be undone."),
    ];

    /// <summary>
    /// The other keys that name the same physical setting, both ways: a row's aliases for its own
    /// key, and the row's key for one of its aliases.
    /// </summary>
    internal static IEnumerable<string> PhysicalAliases(string key) =>
        Settings.Where(s => s.Key == key).SelectMany(s => s.Aliases)
            .Concat(Settings.Where(s => s.Aliases.Contains(key)).Select(s => s.Key));

    internal static IReadOnlyList<PerfRow> AddToGamingPlan(OptimizationMode mode, IPerformanceSystem system, ISet<string> ownedKeys, List<PlanAction> actions)
    {
        if (mode != OptimizationMode.Gaming) return [];
        var blocked = system.BlockReason;
        var rows = new List<PerfRow>();
        foreach (var setting in Settings)
        {
            // A setting another row of this plan already changes is left to that row.
            if (actions.Any(a => a.Key == setting.Key || setting.Aliases.Contains(a.Key))) continue;
            string status = "Applicable";
            PlanAction? action = null;
            if (blocked.Length > 0) status = "Blocked";
            else if (ownedKeys.Contains(setting.Key) || setting.Aliases.Any(ownedKeys.Contains)) status = "Owned";
            else
            {
                string? before;
                try { before = setting.Read(system); }
                catch (Exception) { before = null; }
                if (before is null) status = "Unsupported";
                else if (before == setting.Desired) status = "AlreadySuitable";
                else actions.Add(action = Action(setting, system, before));
            }
            rows.Add(new PerfRow(setting.Id, setting.TitleTr, setting.TitleEn, status, action));
        }
        return rows;
    }

    private static PlanAction Action(Setting setting, IPerformanceSystem system, string before) =>
        new(setting.Key, setting.TitleTr, setting.TitleEn, setting.WhyTr, setting.WhyEn, true, Kind, "", before, setting.Desired,
            () => setting.Read(system),
            () =>
            {
                UserAgreement.RequireAccepted();
                system.RequireWritable();
                // The value must still be the one the plan showed.
                if (setting.Read(system) != before) throw new PlanPreconditionException("PERFORMANCE_SETTING_CHANGED");
                setting.Write(system, setting.Desired);
            },
            () => RestoreValue(setting, system, before, true));

    /// <summary>
    /// True when the value is back at before. Writes only when the value is still the one this
    /// row set, so a later change by the user is kept; the write is verified by reading back.
    /// </summary>
    private static bool RestoreValue(Setting setting, IPerformanceSystem system, string before, bool allowWrite)
    {
        var current = setting.Read(system);
        if (current == before) return true;
        if (!allowWrite || current != setting.Desired) return false;
        setting.Write(system, before);
        return setting.Read(system) == before;
    }

    internal static bool Restore(PlanProof proof, IPerformanceSystem? system)
    {
        var setting = Settings.SingleOrDefault(s => s.Key == proof.Key);
        if (proof.Kind != Kind || setting is null || proof.Payload != "" || proof.Desired != setting.Desired || proof.Before == proof.Desired)
            throw new InvalidDataException("PERFORMANCE_JOURNAL");
        system ??= new NativePerformanceSystem();
        // A Prepared proof was never confirmed as written, so it is only checked.
        return proof.State switch
        {
            "Prepared" => RestoreValue(setting, system, proof.Before, false),
            "Applying" or "AppliedVerified" or "CriticalNeedsReview" or "RollbackFailed" => RestoreValue(setting, system, proof.Before, true),
            _ => false,
        };
    }

    /// <summary>
    /// Runs each row as its own plan run and merges them; a cancelled or critical run stops the
    /// rows after it.
    /// </summary>
    internal static PlanRun RunEach(IReadOnlyList<PlanAction> actions, Func<PlanAction, PlanRun> run, CancellationToken token)
    {
        var runs = new List<PlanRun>();
        foreach (var action in actions)
        {
            if (token.IsCancellationRequested) break;
            var result = run(action);
            runs.Add(result);
            if (result.Cancelled || result.Critical) break;
        }
        string[]? Join(Func<PlanRun, string[]?> part) => runs.SelectMany(r => part(r) ?? []).ToArray() is { Length: > 0 } all ? all : null;
        return new PlanRun(runs.FirstOrDefault()?.Mode ?? OptimizationMode.Gaming.ToString(), runs.SelectMany(r => r.Proofs).ToArray(),
            token.IsCancellationRequested || runs.Any(r => r.Cancelled), runs.Any(r => r.Critical), Join(r => r.Notes), Join(r => r.Info));
    }

    internal static string Describe(string value, bool tr, string? key) =>
        value == Absent ? tr ? "Windows varsayılanı" : "Windows default"
        : Settings.SingleOrDefault(s => s.Key == key) is { } setting ? setting.Describe(value, tr) : value;
}
