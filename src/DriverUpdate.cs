namespace PCOptimizer;

/// <summary>
/// One driver offered by the driver source. Manufacturer and DriverClass are "" when unknown.
/// </summary>
internal sealed record DriverUpdate(string UpdateId, string Title, string Manufacturer, string DriverClass, DateTime? Date);
