using System.Management;

namespace PCOptimizer;

/// <summary>
/// Windows System Restore for the driver install: asks for a device-driver restore point and
/// then reads the restore points back, because Windows may skip creating one (for example within
/// its creation-frequency window, or with protection off) and still report success. Only a point
/// that really exists from this call counts.
/// </summary>
internal sealed class SystemRestorePoints : IRestorePoints
{
    private const int DeviceDriverInstall = 10, BeginSystemChange = 100;

    public RestorePointResult Ensure(string description, DateTime nowLocal)
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\default");
            using (var restore = new ManagementClass(scope, new ManagementPath("SystemRestore"), null))
            using (var input = restore.GetMethodParameters("CreateRestorePoint"))
            {
                input["Description"] = description;
                input["RestorePointType"] = DeviceDriverInstall;
                input["EventType"] = BeginSystemChange;
                using var output = restore.InvokeMethod("CreateRestorePoint", input, null);
                uint code = Convert.ToUInt32(output["ReturnValue"]);
                if (code != 0) return new(false, "CREATE_FAILED_0x" + code.ToString("X8"), null);
            }
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Description,CreationTime FROM SystemRestore"));
            using var points = searcher.Get();
            DateTime? created = null;
            foreach (ManagementObject point in points)
                using (point)
                {
                    var at = ManagementDateTimeConverter.ToDateTime(point["CreationTime"]?.ToString() ?? "");
                    // A minute of slack covers the clock's resolution between the request and the
                    // point's time stamp.
                    if (point["Description"]?.ToString() == description && at >= nowLocal.AddMinutes(-1) && (created is null || at > created)) created = at;
                }
            return created is { } time ? new(true, "CREATED", time) : new(false, "NOT_CREATED", null);
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException or NotImplementedException or PlatformNotSupportedException or ArgumentException)
        {
            return new(false, "UNAVAILABLE_" + ex.GetType().Name, null);
        }
    }
}
