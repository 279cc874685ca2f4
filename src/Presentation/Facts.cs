/*
 * Value records describing a disk and a volume's free and total space.
 */
namespace PCOptimizer.Presentation;

internal record DiskFact(string Name, string Media, string Bus);
internal record VolumeFact(string Name, double FreeGb, double TotalGb);
