/*
 * Holds the read-only results of an NVIDIA profile inspection and turns them into one status
 * sentence, handing a Turkish and an English form of each phrase to Words.T. Describe appends the
 * duplicate-tolerance note to the core sentence built from the private label properties.
 */
using System.Globalization;

namespace PCOptimizer;

internal record NvidiaApplicationScope(string NameHint, bool MatchesSelectedFileName, bool Predefined, bool HasLauncher, bool HasFolderCondition, uint Flags, bool HasCommandLine, string MetadataSha256, bool HasPath = false);

internal record NvidiaProfileScope(uint GpuMask, bool Predefined, int ApplicationCount, int SettingCount, string ProfileNameSha256, int EnumerationStatus, bool EnumerationComplete, NvidiaApplicationScope[] Applications, int SettingReadStatus, bool SettingReadable, uint? Value, bool? UserDefined, string WriteExclusion, string? OtherSettingsSha256 = null, string? AllSettingsSha256 = null, bool SettingInventoryComplete = false, string? SettingInventoryIssue = null, NvidiaProfileInspection.DuplicateSettingTolerance? DuplicateSettingTolerance = null)
{
    /// <summary>
    /// Always false, whatever the profile holds.
    /// </summary>
    public bool AutomaticWrite => false;

    /// <summary>
    /// True, false and null each map to their own label.
    /// </summary>
    private string Definition => UserDefined is true
        ? Words.T("açık kullanıcı ayarı", "explicit user override")
        : UserDefined is false ? Words.T("sürücü/miras", "driver/inherited") : Words.T("bilinmiyor", "unknown");

    /// <summary>
    /// An unreadable setting takes precedence over any value; a readable zero is labelled disabled,
    /// and other values print in invariant decimal.
    /// </summary>
    private string Limit => SettingReadable
        ? Value switch { null => Words.T("bilinmiyor", "unknown"), 0 => Words.T("kapalı (0)", "disabled (0)"), { } value => value.ToString(CultureInfo.InvariantCulture) }
        : Words.T("okunamadı", "unavailable");

    /// <summary>
    /// The issue text goes through DataPaths.Mask before it appears in brackets.
    /// </summary>
    private string SettingsState => SettingInventoryComplete
        ? Words.T("tam", "complete")
        : Words.T("eksik", "incomplete") + (SettingInventoryIssue is null ? "" : " [" + DataPaths.Mask(SettingInventoryIssue) + "]");

    /// <summary>
    /// Any code other than the three listed, including an empty one, falls to the
    /// single-application text.
    /// </summary>
    private string Policy => WriteExclusion switch
    {
        "NVIDIA_PROFILE_SHARED" => Words.T("birden fazla uygulama aynı ayarı paylaşır; tek oyun yazması engellendi", "multiple applications share this setting; single-game writing is blocked"),
        "NVIDIA_PROFILE_GEFORCE_NOT_ADVERTISED" => Words.T("profil GeForce desteği bildirmiyor", "profile does not advertise GeForce support"),
        "NVIDIA_PROFILE_APP_COUNT_UNVERIFIED" => Words.T("uygulama sayısı doğrulanamadı", "application count unverified"),
        _ => Words.T("tek uygulamalı; fiziksel kabul ayrıca gerekli", "single application; physical acceptance still required")
    };

    /// <summary>
    /// Starts with a space so it can be appended directly, and is empty when no tolerance was
    /// recorded.
    /// </summary>
    internal string DuplicateToleranceNote => DuplicateSettingTolerance is { } tolerated
        ? " DuplicateSettingTolerance: count=" + tolerated.Count.ToString(CultureInfo.InvariantCulture) + "; ids=" + string.Join(",", tolerated.Ids) + "; " + Words.T("birebir aynı yinelenen sürücü kayıtları kabul edildi (tek tek okundu).", "identical duplicate driver records tolerated (read one-by-one).")
        : "";

    internal string Describe()
    {
        return DescribeCore() + DuplicateToleranceNote;
    }

    private string DescribeCore()
    {
        // The application inventory word is chosen separately from SettingsState, so each sentence
        // reports both inventories independently.
        var text = $"NVIDIA oyun profili salt okunur: {ApplicationCount} uygulama kaydı; uygulama envanteri {(EnumerationComplete ? "tam" : "eksik")}; ayar envanteri {SettingsState}; sürücü FPS sınırı {Limit}; durum {Definition}; otomatik yazma kapalı. Profil ilkesi: {Policy}.";
        return Words.T(text, $"NVIDIA game profile read-only: {ApplicationCount} application entries; application inventory {(EnumerationComplete ? "complete" : "incomplete")}; setting inventory {SettingsState}; driver frame cap {Limit}; definition {Definition}; automatic writes locked. Profile policy: {Policy}.");
    }
}
