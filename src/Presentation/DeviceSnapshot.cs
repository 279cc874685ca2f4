using System;
using System.Collections.Generic;
using System.Management;

namespace PCOptimizer.Presentation;

/// <summary>A device probe that could not be read, and whether access was denied.</summary>
internal sealed record ReadIssue(string Item, bool Denied)
{   // Access denied (UnauthorizedAccessException / Win32 5 / WMI 0x80041003) is flagged
    // as Denied; the item that failed is named, in data.
    internal static ReadIssue From(string item, System.Exception e)
        => new(item, e is UnauthorizedAccessException
           or System.ComponentModel.Win32Exception { NativeErrorCode: 5 }
           or ManagementException { ErrorCode: ManagementStatus.AccessDenied });
}

/// <summary>
/// Lists are kept as given, and record equality compares them by reference, not by content.
/// </summary>
internal sealed record DeviceSnapshot(string Cpu, string Os, double TotalRam, double AvailableRam,
    string PowerCode, string ChassisCode,
    IReadOnlyList<DiskFact> Disks, IReadOnlyList<VolumeFact> Volumes,
    IReadOnlyList<string> Displays, IReadOnlyList<GpuFeature> Gpus,
    string Technical, string Fingerprint,
    double? CpuUsage = null, string? PowerPlan = null,
    // Probes that could not be read; null = nothing unreadable.
    IReadOnlyList<ReadIssue>? ReadIssues = null)
{
    /// <summary>
    /// Each read builds a new placeholder: dash text, zero RAM, "Unknown" codes, empty lists and
    /// null optional readings.
    /// </summary>
    internal static DeviceSnapshot Empty => new("—", "—", 0, 0, "Unknown", "Unknown",
        Array.Empty<DiskFact>(), Array.Empty<VolumeFact>(), Array.Empty<string>(),
        Array.Empty<GpuFeature>(), "", "unavailable");
}
