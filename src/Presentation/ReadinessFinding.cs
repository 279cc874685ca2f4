namespace PCOptimizer.Presentation;

/// <summary>User-facing readiness finding with a catalog key.</summary>
internal sealed record ReadinessFinding(string Key, string State, string Message);
