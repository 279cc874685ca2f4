/*
 * Gates risky features behind build-time constants that tests can override, and throws a dedicated
 * NotSupportedException subtype when a gated feature is off.
 */
namespace PCOptimizer;

internal static class RiskyFeatures
{
    internal const bool BuildEnabled = false;
    internal static bool? TestOverride;
    internal const int ExitDisabled = 15;

    internal const bool PerGameBuildEnabled = true;
    internal static bool? PerGameTestOverride;

    /// <summary>
    /// A null override falls back to the build constant, so general risky features stay off unless
    /// a test sets the override to true; per-game ones stay on unless it is set to false.
    /// </summary>
    internal static bool Enabled => TestOverride ?? BuildEnabled;
    internal static bool PerGameNvidiaEnabled => PerGameTestOverride ?? PerGameBuildEnabled;

    internal static void RequirePerGame(string feature)
    {
        if (!PerGameNvidiaEnabled) throw new RiskyFeatureDisabledException(feature);
    }

    internal static void Require(string feature)
    {
        if (!Enabled) throw new RiskyFeatureDisabledException(feature);
    }

    /// <summary>
    /// Exact, case-sensitive match; only this one argument counts as risky.
    /// </summary>
    internal static bool IsRiskyCommand(string argument) => argument == "--setup-drivers";
}

internal sealed class RiskyFeatureDisabledException : NotSupportedException
{
    public RiskyFeatureDisabledException(string feature)
        : base($"RISKY_FEATURE_DISABLED: {feature} is not available in this build.") { }
}
