/*
 * Builds a read-only review of NVIDIA driver profile settings. Build walks the settings catalog,
 * matches each setting to a single observed GPU feature and picks target, status and reason
 * catalog keys; Render turns those rows into localized text. A value is shown only when it was
 * read successfully, had a location from 0 to 3, and parses as a plain unsigned decimal.
 */
using System.Globalization;

namespace PCOptimizer.Presentation;

internal sealed record NvidiaReviewDecision(uint SettingId, string TitleKey,
    GpuFeature Observation, string TargetKey, string StatusKey, string ReasonKey)
{
    /// <summary>
    /// No decision can be applied; each row is for display only.
    /// </summary>
    internal bool CanApply => false;
    /// <summary>
    /// NumberStyles.None accepts digits only, so a sign, whitespace or hex text makes the value
    /// Unknown even when the read itself succeeded.
    /// </summary>
    internal string Current(UiCatalog t) => Observation is
    {
        Stage: GpuStage.Read,
        Nvidia: { ReadStatus: NvidiaSettingReadStatus.Read, Location: >= 0 and <= 3 } info
    } && uint.TryParse(Observation.Value, NumberStyles.None, CultureInfo.InvariantCulture, out uint value)
        ? NvidiaReview.Value(SettingId, value, t) + " · " + t[info.ExplicitOverride ? "NvExplicit" : "NvInherited"]
        : t["Unknown"];
}

/// <summary>Read-only review of NVIDIA driver profile settings.</summary>
internal static class NvidiaReview
{
    private const uint PowerModeId = 274197361, ShaderCacheId = 1675263, ShaderCacheSizeId = 11306135,
        RefreshRateId = 6600001, GdiTripleId = 544392611, RefreshRateLimitId = 277041154, VSyncId = 11041231;
    private const uint VSyncForceOff = 138504007, VSyncForceOn = 1199655232, VSyncPassive = 1620202130;

    /// <summary>
    /// Any id not listed, including VSyncId, gets the "GpuSync" title.
    /// </summary>
    internal static string TitleKey(uint id) => id switch
    {
        PowerModeId => "NvPower",
        ShaderCacheId => "NvCache",
        ShaderCacheSizeId => "NvCacheSize",
        RefreshRateId => "NvRefresh",
        GdiTripleId => "NvGdi",
        RefreshRateLimitId => "NvCap",
        _ => "GpuSync"
    };

    /// <summary>
    /// Power mode values 0 to 5 map to names with the raw number appended, so 1 shows as the
    /// NvMaximum text followed by "(1)". Out-of-range values, and every shader cache size value,
    /// fall through to eight-digit uppercase hex: 255 becomes "000000FF".
    /// </summary>
    internal static string Value(uint id, uint value, UiCatalog t) => id switch
    {
        PowerModeId => t[value switch
        {
            0 => "NvAdaptive", 1 => "NvMaximum",
            2 => "NvDriver", 3 => "NvConsistent",
            4 => "NvMinimum", 5 => "NvOptimal", _ => "Unknown"
        }] + " (" + value + ")",
        ShaderCacheId when value <= 1u => t[value == 0u ? "Disabled" : "Enabled"],
        RefreshRateId when value <= 1u => t[value == 0u ? "NvApplication" : "NvHighest"],
        GdiTripleId when value <= 2u =>
            t[value == 0u ? "NvGdiDisabled" : value == 1u ? "NvGdiEnabled" : "NvAutomatic"],
        RefreshRateLimitId => value == 0u ? t["Disabled"] : t.Get("NvCapValue", value),
        VSyncId when value is VSyncForceOff or VSyncForceOn or VSyncPassive =>
            t[value == VSyncPassive ? "NvApplication" : value == VSyncForceOff ? "Disabled" : "Enabled"],
        _ => t.Get("NvRawValue", value.ToString("X8", CultureInfo.InvariantCulture))
    };
    internal static NvidiaReviewDecision[] Build(OptimizationMode mode, string power,
        IEnumerable<GpuFeature> features)
    {
        // The vendor must equal "NVIDIA" exactly, with matching case.
        GpuFeature[] selected = features.Where(x => x.Vendor == "NVIDIA").ToArray();
        // If no NVIDIA feature names a real device (anything other than "None" or "Unknown"), the
        // review is empty.
        if (!selected.Any(x => x.Device is not "None" and not "Unknown"))
            return Array.Empty<NvidiaReviewDecision>();
        return NvidiaSettingsCatalog.Settings.Select(setting =>
        {
            uint id = setting.Id;
            GpuFeature[] matches = selected.Where(x => x.Nvidia?.Id == id).ToArray();
            // Zero matches, or several features with the same id, leave result null, so that
            // setting is reported as unavailable.
            GpuFeature result = matches.Length == 1 ? matches[0] : null;
            if (result is { Stage: GpuStage.Read, Nvidia: { ReadStatus: NvidiaSettingReadStatus.Read, Location: >= 0 and <= 3 } info }
                && uint.TryParse(result.Value, NumberStyles.None, CultureInfo.InvariantCulture, out uint value))
            {
                // These defaults stand unless a branch below replaces them.
                string target = "NvKeep", status = "Observed", reason = "NvKeepReason";
                if (id == PowerModeId)
                {
                    // The checks run in order: outside Gaming mode the power setting is only
                    // noted; when not on AC power it becomes read-only; a value of 1 is reported
                    // as already observed; if 1 is among the available values it is a locked
                    // candidate; otherwise it is unverified.
                    if (mode != OptimizationMode.Gaming) reason = "NvGeneralPower";
                    else if (power != "Ac") { status = "ReadOnly"; reason = power == "Battery" ? "NvBatteryPower" : "NvUnknownPower"; }
                    else if (value == 1u) reason = "NvMaximumObserved";
                    else if (info.ValuesStatus == NvidiaPowerModeAvailabilityReadStatus.Read
                        && info.Values?.Contains(1u) == true)
                    {
                        target = "NvMaximumCandidate"; status = "Locked"; reason = "NvPowerGate";
                    }
                    else { status = "Unverified"; reason = "NvValueUnsupported"; }
                }
                else if (id == RefreshRateId) { reason = "NvRefreshGate"; status = "ReadOnly"; }
                else if (id == ShaderCacheSizeId) { reason = "NvCacheSizeReason"; status = "ReadOnly"; }
                else if (id == ShaderCacheId)
                { reason = value == 0u ? "NvCacheDisabledReason" : "NvCacheKeepReason"; status = value == 0u ? "Locked" : "Observed"; }
                else if (id == GdiTripleId) { reason = "NvGdiReason"; status = "ReadOnly"; }
                else if (id == RefreshRateLimitId)
                    reason = value == 0u ? "NvCapOffReason" : "NvCapRetainReason";
                else { reason = "NvSyncReason"; status = "ReadOnly"; }
                return new NvidiaReviewDecision(id, TitleKey(id), result, target, status, reason);
            }
            // A null result or a failed read gives Unverified with NvReadUnavailable, while a
            // feature at the Unsupported stage gives NotSupported instead.
            return new NvidiaReviewDecision(id, TitleKey(id), result,
                "NvKeep", result?.Stage == GpuStage.Unsupported ? "NotSupported" : "Unverified",
                result?.Stage == GpuStage.Unsupported ? "NvSettingUnsupported" : "NvReadUnavailable");
        }).ToArray();
    }
    /// <summary>
    /// Rows are separated by blank lines; each row is "title · current → target · status" with its
    /// reason on the next line.
    /// </summary>
    internal static string Render(OptimizationMode mode, DeviceSnapshot device, UiCatalog text) =>
        string.Join(Environment.NewLine + Environment.NewLine, Build(mode, device.PowerCode, device.Gpus).Select(row =>
            text[row.TitleKey] + " · " + row.Current(text) + " → " + text[row.TargetKey] + " · " + text[row.StatusKey] + Environment.NewLine + text[row.ReasonKey]));
}
