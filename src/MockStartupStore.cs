namespace PCOptimizer;

/// <summary>Test double for the startup store, with an injectable failure after deletion.</summary>
sealed class MockStartupStore : IStartupStore
{
    /// <summary>
    /// Names match case-insensitively, so differently cased names address one entry.
    /// </summary>
    readonly Dictionary<string, StartupEntry> entries = new(StringComparer.OrdinalIgnoreCase);
    internal bool FailAfterDelete { get; set; }
    public StartupEntry? Read(string name) => entries.TryGetValue(name, out StartupEntry? e) ? e : null;
    public void Write(StartupEntry entry) => entries[entry.Name] = entry;
    public void Delete(string name)
    {
        // Removal happens before the throw, so callers see the entry already gone when the failure
        // is reported.
        entries.Remove(name);
        if (FailAfterDelete) throw new IOException("simulated failure after deletion");
    }
}
