/*
 * Turns raw records (system facts, monitor modes, GPU feature reads, planned actions, journal
 * proofs and cleanup history) into row objects whose displayed strings are looked up in the shared
 * UiCatalog each time they are read. Each row keeps its raw record and builds every column from it
 * on demand, so the text follows the catalog's current language. ActionRow is the only row with
 * mutable state. Its selection is limited by CanSelect, and each effective change is reported
 * through the supplied callback. Kind strings such as Cleanup, ShaderCache or PowerPlan drive most
 * column choices, and unmatched kinds fall back to generic keys.
 */
using System.Globalization;
using System.Text.Json;

namespace PCOptimizer.Presentation;

internal sealed class FactRow(string name, string value) : Notify
{
    public string Name => name;
    public string Value => value;
}

internal sealed class MonitorRow(UiCatalog t, string label, string current, string modes, int modeCount) : Notify
{
    public string Label => label;
    public string Current => current;
    public string Modes => modes;
    /// <summary>
    /// HasModes is false when modeCount is zero or negative. ModesHeader passes the count into the
    /// catalog format, so a modeCount of 3 formats the MonitorModes entry with 3.
    /// </summary>
    public bool HasModes => modeCount > 0;
    public string ModesHeader => t.Get("MonitorModes", modeCount);
}

/// <summary>
/// Shows one GPU feature probe as read-only information. Its Write, Risk and Rollback columns are
/// fixed labels for every stage, so the row never proposes a change.
/// </summary>
internal sealed class CapabilityRow(UiCatalog t, GpuFeature raw) : Notify
{
    public GpuFeature Raw => raw;
    public string Vendor => raw.Vendor;
    public string Device => NoDevice ? t["GpuNotDetected"]
        : raw.Device;
    public string Driver => raw.Driver;
    /// <summary>
    /// A device reported as exactly "None" under Unsupported means no GPU was found, not that a
    /// feature is unsupported.
    /// </summary>
    private bool NoDevice =>
        raw.Stage == GpuStage.Unsupported && raw.Device == "None";
    private bool ReadFailed => raw.Stage == GpuStage.Failed;
    public string Feature
    {
        get
        {
            // NVIDIA settings carry their own id, so their title comes from NvidiaReview whatever
            // the Feature text says.
            if (raw.Nvidia is { } setting) return t[NvidiaReview.TitleKey(setting.Id)];
            // Known feature names map to catalog keys, and the two AMD features show fixed brand
            // text. Anything else shows the API name, reduced to "Intel IGCL" when the API
            // contains IGCL in any letter case.
            return raw.Feature switch
            {
                "Power management" => t["GpuPower"],
                "Frame rate limiter" => t["GpuFrameLimit"],
                "VSync" => t["GpuSync"],
                "GPU type" => t["GpuType"],
                "Runtime" => t["ApiRuntime"],
                "Chill" => "Radeon Chill",
                "Anti-Lag" => "AMD Anti-Lag",
                "Conflict snapshot" => t["AmdConflictSnapshot"],
                _ => raw.Api.Contains("IGCL", StringComparison.OrdinalIgnoreCase) ? "Intel IGCL" : raw.Api,
            };
        }
    }
    public string Current
    {
        get
        {
            // NumberStyles.None accepts only plain digits, so " 5" or "-1" falls through to the
            // generic mapping below instead of the NVIDIA decoder.
            if (raw.Stage == GpuStage.Read && raw.Nvidia is { } setting
                && uint.TryParse(raw.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                return NvidiaReview.Value(setting.Id, value, t);

            // Any stage other than Read shows a dash.
            if (raw.Stage != GpuStage.Read) return "—";
            // Only boolean words and a few known type words are translated. Any other read value,
            // such as "42" for a non-NVIDIA feature, is not shown as-is but as the ReadOnly label.
            return raw.Value switch
            {
                "True" or "true" => t["Yes"],
                "False" or "false" => t["No"],
                "Enabled" => t["Enabled"],
                "Disabled" => t["Disabled"],
                "Integrated" => t["Integrated"],
                "Discrete" => t["Discrete"],
                _ => t["ReadOnly"],
            };
        }
    }
    /// <summary>
    /// NoDevice is a subset of Unsupported, so it must be tested first. Any stage that is not
    /// Read, Unsupported or Failed reads as Unverified.
    /// </summary>
    public string Support => t[raw.Stage == GpuStage.Read ? "ReadOnly"
        : NoDevice ? "GpuNotDetected" : raw.Stage == GpuStage.Unsupported ? "NotSupported" : ReadFailed ? "GpuNotRead" : "Unverified"];
    public string Write => t["Locked"];
    public string Risk => t["Untouched"];
    public string Rollback => t["PhysicalUnverified"];
    /// <summary>
    /// Reasons are chosen in order: NVIDIA scope note, then the AMD conflict snapshot (read only
    /// when its value is exactly "True"), then missing device, then failed read. Everything else,
    /// including successfully read features, gets the unsupported reason.
    /// </summary>
    public string Reason => raw.Nvidia is not null ? t["NvScopeNote"]
        : raw.Feature == "Conflict snapshot"
        ? t[raw.Value == "True" ? "AmdConflictRead" : "AmdConflictUnverified"]
        : NoDevice ? t["GpuNotDetectedReason"] : ReadFailed ? t["GpuNotReadReason"]
        : t["UnsupportedReason"];
}

/// <summary>
/// Row for one proposed plan step, or a placeholder when Action is null. It keeps the user's
/// selection and builds its columns from the action kind, an optional NVIDIA decision and an
/// optional cleanup issue.
/// </summary>
internal sealed class ActionRow : Notify
{
    private readonly UiCatalog t;
    private readonly Action changed;
    /// <summary>
    /// The constructor sets the initial value without consulting CanSelect. Later changes go
    /// through IsSelected or AllowOptional, which both re-check it.
    /// </summary>
    private bool selected;
    /// <summary>
    /// Only this flag unlocks Startup and GameMode actions for selection.
    /// </summary>
    private bool optionalAllowed;
    private readonly CleanupIssue? issue;
    private readonly NvidiaReviewDecision? nvidia;
    internal ActionRow(UiCatalog t, PlanAction? action, string code, string? name, Action changed, bool optional = false,
        CleanupIssue? issue = null, NvidiaReviewDecision? nvidia = null)
    {
        this.t = t;
        this.issue = issue;
        this.nvidia = nvidia;
        Action = action;
        Code = code;
        Name = name ?? "";
        this.changed = changed;
        optionalAllowed = optional;
        // Recommended cleanups and PerformanceSetting actions start selected, and the changed
        // callback is not invoked at construction.
        selected = action is { Kind: "Cleanup", Recommended: true } or { Kind: "PerformanceSetting" };
    }
    internal PlanAction? Action { get; }
    /// <summary>
    /// Blocked disables selection for any kind, but only ShaderCache rows show the blocked note.
    /// Setting it does not clear a selection already made.
    /// </summary>
    internal bool Blocked { get; set; }
    public bool IsBlocked => Blocked && Action?.Kind == "ShaderCache";
    public string BlockNote => IsBlocked ? t["ShaderRunningShort"] : "";
    public bool HasExtraNote => Action?.Kind == "ShaderCache";
    public string ExtraNote => HasExtraNote ? t["ShaderRowHint"] : "";
    internal string Code { get; }
    internal string Name { get; }
    /// <summary>
    /// In the last clause the pattern `is "Startup" or "GameMode"` binds as one pattern, so it
    /// reads as optionalAllowed AND (Startup or GameMode). A Startup row with optionalAllowed false
    /// is therefore not selectable.
    /// </summary>
    public bool CanSelect => nvidia is null && Action is { } a && !Blocked && (a.Kind is "Cleanup" or "ShaderCache"
            or "WindowsAcPowerMode" or "PowerPlan" or "VerifiedStartup" or "WindowAnimation"
        || GamingSettings.IsKind(a.Kind) || (optionalAllowed && a.Kind is "Startup" or "GameMode"));
    public bool IsSelected
    {
        get => selected;
        // A true value is masked by CanSelect, so selecting an ineligible row stores false. The
        // callback runs only when Set returns true.
        set { if (Set(ref selected, value && CanSelect)) changed(); }
    }
    /// <summary>
    /// Title precedence is NVIDIA decision key, then the gaming-setting title in the catalog
    /// language, then a per-kind title. Unknown kinds show Name, unless Code is GameModeEnabled.
    /// </summary>
    public string Title => nvidia is not null ? t[nvidia.TitleKey]
        : GamingSettings.IsKind(Action?.Kind) ? (t.Turkish ? Action!.TitleTr : Action!.TitleEn)
        : Action?.Kind switch
        {
            "Startup" => DisplayNames.Startup(Name, t.Turkish),
            "Cleanup" => Name,
            "ShaderCache" => t["ShaderCacheTitle"],
            "GameMode" => "Windows Game Mode",
            "WindowsAcPowerMode" => t["AcPowerTitle"],
            "PowerPlan" => t["AcceptedPowerTitle"],
            "VerifiedStartup" => DisplayNames.Startup(Name, t.Turkish),
            "WindowAnimation" => t["AnimationTitle"],
            _ => Code == "GameModeEnabled" ? "Windows Game Mode" : Name,
        };
    /// <summary>
    /// The GameModeEnabled code is checked before the kind switch and shows Enabled. Cleanup and
    /// ShaderCache deserialize the JSON payload on every read to show sizes, and WindowsAcPowerMode
    /// decodes Before and shows its AC part. All three require a payload or Before value that
    /// decodes to non-null.
    /// </summary>
    public string Current => nvidia is not null ? nvidia.Current(t)
        : GamingSettings.IsKind(Action?.Kind)
            ? GamingSettings.Describe(Action!.Kind, Action.Before, t.Turkish, Action.Key)
        : Code == "GameModeEnabled" ? t["Enabled"]
        : Action?.Kind switch
        {
            "Startup" => t["StartupCurrent"],
            "Cleanup" => t.Get("CleanupCurrent",
                Format.Bytes(JsonSerializer.Deserialize<CleanItem>(Action.Payload)!.Size)),
            "ShaderCache" => ShaderCache.Describe(
                JsonSerializer.Deserialize<ShaderGroup>(Action.Payload)!, t.Turkish, Format.Bytes),
            "GameMode" => "0",
            "VerifiedStartup" => t["StartupCurrent"],
            "WindowAnimation" => t["Enabled"],
            "WindowsAcPowerMode" => WindowsPowerMode.Label(
                WindowsPowerMode.Decode(Action.Before)!.Ac, t.Turkish),
            "PowerPlan" => t["AcceptedPowerCurrent"] + PowerPlanNames.Suffix(Action.Before),
            _ => "—",
        };
    /// <summary>
    /// Mirrors Current but reads Desired instead of Before. Kinds with no proposal show Untouched.
    /// </summary>
    public string Proposed => nvidia is not null ? t[nvidia.TargetKey]
        : GamingSettings.IsKind(Action?.Kind) ? GamingSettings.Describe(Action!.Kind, Action.Desired, t.Turkish, Action.Key)
        : Action?.Kind switch
        {
            "Startup" => t["StartupProposed"],
            "Cleanup" => t["CleanupProposed"],
            "ShaderCache" => t["ShaderCleanupProposed"],
            "GameMode" => "1",
            "VerifiedStartup" => t["StartupProposed"],
            "WindowAnimation" => t["Disabled"],
            "WindowsAcPowerMode" => WindowsPowerMode.Label(
                WindowsPowerMode.Decode(Action.Desired)!.Ac, t.Turkish),
            "PowerPlan" => t["AcceptedPowerTarget"],
            _ => t["Untouched"],
        };
    /// <summary>
    /// File risk applies to Cleanup and ShaderCache, Windows risk to every other real action, and
    /// Untouched to a placeholder.
    /// </summary>
    public string Risk => t[Action?.Kind is "Cleanup" or "ShaderCache" ? "FileRisk" : Action is null ? "Untouched" : "WindowsRisk"];
    /// <summary>
    /// Cleanup maps to EncryptedBackup, ShaderCache to ShaderNoRecovery, and every other action
    /// kind to SettingBackup.
    /// </summary>
    public string Recovery => Action is null ? "—" : t[Action.Kind == "Cleanup" ? "EncryptedBackup"
        : Action.Kind == "ShaderCache" ? "ShaderNoRecovery" : "SettingBackup"];
    /// <summary>
    /// Keys are tried in order. Codes starting with Perf build a key by appending Status, so a code
    /// PerfX looks up PerfXStatus. After that come GameModeEnabled, any issue, file kinds, the
    /// placeholder and the verified setting kinds, with TestKeyOnly as the last fallback.
    /// </summary>
    public string Validation => nvidia is not null ? t[nvidia.StatusKey]
        : t[Code.StartsWith("Perf", StringComparison.Ordinal) ? Code + "Status"
        : Code == "GameModeEnabled" ? "Observed"
        : issue is not null ? "Skipped"
        : Action?.Kind is "Cleanup" or "ShaderCache" ? "SafeFileChecks"
        : Action is null ? "Unverified"
        : Action.Kind is "WindowsAcPowerMode" or "PowerPlan"
            or "VerifiedStartup" or "WindowAnimation"
            || GamingSettings.IsKind(Action.Kind) ? "AcceptedPowerVerification" : "TestKeyOnly"];
    /// <summary>
    /// A cleanup issue's description overrides the per-kind text. For an unknown kind the raw Code
    /// itself is used as the catalog key.
    /// </summary>
    public string Reason => nvidia is not null ? t[nvidia.ReasonKey]
        : GamingSettings.IsKind(Action?.Kind) ? (t.Turkish ? Action!.WhyTr : Action!.WhyEn)
        : issue?.DescribeUser(t.Turkish) ?? t[Action?.Kind switch
        {
            "Startup" => "StartupReason",
            "Cleanup" => "CleanupReason",
            "ShaderCache" => "ShaderCacheReason",
            "GameMode" => "UnsupportedReason",
            "WindowsAcPowerMode" => "AcPowerReason",
            "PowerPlan" => "AcceptedPowerReason",
            "VerifiedStartup" => "StartupReason",
            "WindowAnimation" => "AnimationReason",
            _ => Code,
        }];
    /// <summary>
    /// Writes selected directly instead of through IsSelected, so the callback runs exactly once
    /// after Refresh, even when nothing changed.
    /// </summary>
    internal void AllowOptional(bool allowed)
    {
        optionalAllowed = allowed;
        if (!CanSelect) selected = false;
        Refresh();
        changed();
    }
}

/// <summary>
/// Shows one journal entry for a change, with a user-facing reason and a technical block that holds
/// the id, kind, state and hashed before, after and restore evidence.
/// </summary>
internal sealed class ProofRow(UiCatalog t, PlanProof raw) : Notify
{
    internal PlanProof Raw => raw;
    public string Id => raw.Id;
    /// <summary>
    /// Created is parsed with the current culture. An unparsable value shows a dash; a valid one is
    /// converted to local time and shown in short general date-time form.
    /// </summary>
    public string Date => DateTimeOffset.TryParse(raw.Created, out var date) ? date.LocalDateTime.ToString("g") : "—";
    public string Profile => t[raw.Mode == "Custom" ? "CustomProfile" : raw.Mode == "Gaming" ? "Gaming" : "General"];
    /// <summary>
    /// Startup keys must begin with the "Startup/" or "VerifiedStartup/" prefix, which is sliced
    /// off to get the entry name. The slice requires the key to be at least as long as the prefix.
    /// </summary>
    public string Title => GamingSettings.IsKind(raw.Kind) ? (t.Turkish ? raw.TitleTr : raw.TitleEn)
        : raw.Kind == "GameMode" ? "Windows Game Mode"
        : raw.Kind == "Startup" ? DisplayNames.Startup(raw.Key["Startup/".Length..], t.Turkish)
        : raw.Kind == "Cleanup" ? t["Cleanup"]
        : raw.Kind == "ShaderCache" ? t["ShaderCacheTitle"]
        : raw.Kind == "PowerPlan" ? t["AcceptedPowerTitle"]
        : raw.Kind == "VerifiedStartup" ? DisplayNames.Startup(raw.Key["VerifiedStartup/".Length..], t.Turkish)
        : raw.Kind == "WindowAnimation" ? t["AnimationTitle"]
        : raw.Kind == "WindowsAcPowerMode" ? t["AcPowerTitle"]
        : raw.Kind == "WindowsApi" ? t["WindowsSettingKind"]
        : t["OtherChange"];
    public string Status => t[Format.StateKey(raw.State)];
    public string Before => raw.Kind == "PowerPlan"
        ? t["AcceptedPowerCurrent"] + PowerPlanNames.Suffix(raw.Before)
        : raw.Kind == "Cleanup" ? t["Cleanup"]
        : raw.Kind == "ShaderCache" ? t["ShaderCacheTitle"] : t["Current"];
    /// <summary>
    /// Uses the recorded issue if there is one. Setting kinds skipped as SkippedChanged or
    /// SkippedNoChange get no issue. Any other skipped or errored entry gets a
    /// LEGACY_REASON_UNKNOWN issue, for example a Cleanup entry in state Skipped with no issue.
    /// </summary>
    private CleanupIssue? IssueForTechnical => raw.Issue ?? ((raw.Kind is "WindowsAcPowerMode" or "PowerPlan"
            or "VerifiedStartup" or "WindowAnimation" || GamingSettings.IsKind(raw.Kind))
        && raw.State is "SkippedChanged" or "SkippedNoChange"
        ? null : raw.State.StartsWith("Skipped", StringComparison.Ordinal)
        || raw.Error is not null ? new CleanupIssue("LEGACY_REASON_UNKNOWN", "LegacyJournal") : null);
    private string? LogFailure
    {
        get
        {
            var error = raw.Error;
            // Returns the text after the 11-character "log=FAILED " marker. A missing error or
            // missing marker gives null.
            var index = error?.IndexOf("log=FAILED ", StringComparison.Ordinal) ?? -1;
            return index < 0 ? null : error![(index + 11)..];
        }
    }
    public string Reason
    {
        get
        {
            // A failed rollback gets a kind-specific hint, plus the logged message when the error
            // carries the log failure marker.
            if (raw.State == "RollbackFailed")
                return t["RollbackFailedTitle"] + " " + t[RollbackNotice.HintKey(raw.Kind)]
                    + (LogFailure is { } message ? " " + t.Get("RollbackLogFailed", message) : "");
            // Follows the same order as IssueForTechnical, with two additions. A verified
            // ShaderCache entry is marked irreversible, and the remaining states map to
            // verified-by-readback, restored-by-readback or no-change text.
            return raw.Issue?.DescribeUser(t.Turkish) ?? (raw.Kind == "ShaderCache" && raw.State == "AppliedVerified"
                ? t["ShaderIrreversible"]
                : (raw.Kind is "WindowsAcPowerMode" or "PowerPlan"
                    or "VerifiedStartup" or "WindowAnimation" || GamingSettings.IsKind(raw.Kind))
                    && raw.State is "SkippedChanged" or "SkippedNoChange"
                    ? t["SettingStale"]
                    : raw.State.StartsWith("Skipped", StringComparison.Ordinal) || raw.Error is not null
                        ? new CleanupIssue(
                            "LEGACY_REASON_UNKNOWN", "LegacyJournal").DescribeUser(t.Turkish)
                        : t[raw.State == "AppliedVerified" ? "VerifiedByReadback" : raw.State == "RestoredVerified" ? "RestoredByReadback" : "NoChange"]);
        }
    }
    public string ReasonCode => IssueForTechnical?.CodeLine(t.Turkish) ?? "";
    /// <summary>
    /// Lines are joined by newlines. PowerPlan entries add a raw before → after → restored chain.
    /// Evidence values appear only as OptimizationPlan hashes, with a dash for a missing after or
    /// restore value.
    /// </summary>
    public string Technical => raw.Id + "\n" + raw.Kind
        + (IssueForTechnical is { } code ? "\n" + code.CodeLine(t.Turkish) : "")
        + (raw.Kind == "PowerPlan" ? "\n" + raw.Before + " → " + (raw.After ?? "—") + " → "
            + (raw.Restored ?? "—") : "")
        + "\n" + Status + "\n"
        + t["BeforeEvidence"] + ": " + OptimizationPlan.Hash(raw.Before) + "\n"
        + t["AfterEvidence"] + ": " + (raw.After is null ? "—" : OptimizationPlan.Hash(raw.After)) + "\n"
        + t["RestoreEvidence"] + ": " + (raw.Restored is null ? "—" : OptimizationPlan.Hash(raw.Restored))
        + (raw.State == "RollbackFailed" && raw.Error is not null ? "\n" + raw.Error : "");
    public bool CanRestore => ChangeLog.CanRestore(raw);
}

internal sealed class CleanupHistoryRow(UiCatalog t, CleanupRecord record) : Notify
{
    internal CleanupRecord Raw => record;
    public string Id => record.Id;
    /// <summary>
    /// A null source, or a path ending in a separator, has no file name, so the generic Cleanup
    /// title is shown.
    /// </summary>
    public string FileName => Path.GetFileName(record.Source) is { Length: > 0 } name ? name : t["Cleanup"];
    public string Title => t["Cleanup"];
    public string Size => Format.Bytes(record.Bytes);
    public string Status => t[Format.StateKey(record.State)];
    /// <summary>
    /// Restorable records without an issue get the legacy backup reason; other records map their
    /// state to readback or no-change text.
    /// </summary>
    public string Reason => record.Issue?.DescribeUser(t.Turkish)
        ?? (CanRestore ? new CleanupIssue(
            "LEGACY_REASON_UNKNOWN", "LegacyBackup").DescribeUser(t.Turkish)
        : t[record.State == "AppliedVerified" ? "VerifiedByReadback" : record.State == "RestoredVerified" ? "RestoredByReadback" : "NoChange"]);
    /// <summary>
    /// Restore is offered only for the listed intermediate or conflicted states, never for
    /// AppliedVerified or RestoredVerified.
    /// </summary>
    public bool CanRestore => record.State is "Quarantined" or "Deleting" or "NeedsRecovery" or "RestoreConflict" or "Restoring";
}
