namespace PCOptimizer;

/// <summary>
/// The outcome for one driver; Status has a "DriverResult" + Status UI text.
/// </summary>
internal sealed record DriverItemResult(string UpdateId, string Title, string Status);
