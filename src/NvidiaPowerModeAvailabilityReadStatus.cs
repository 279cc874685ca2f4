namespace PCOptimizer;

/// <summary>
/// NvidiaSettingInfo.ValuesStatus holds the raw NVAPI status of the advertised-values read; 0 is
/// success.
/// </summary>
internal static class NvidiaPowerModeAvailabilityReadStatus
{
    internal const int Read = 0;
}
