namespace PCOptimizer;

/// <summary>
/// NvidiaSettingInfo.ReadStatus holds the raw NVAPI status of the setting read; 0 is success.
/// </summary>
internal static class NvidiaSettingReadStatus
{
    internal const int Read = 0;
}
