using Microsoft.Win32;

namespace PCOptimizer;

/// <summary>
/// One Run-key value. A record, so a re-read entry compares equal only when name, command and
/// value kind are all unchanged.
/// </summary>
internal sealed record StartupEntry(string Name, string Command, RegistryValueKind Kind);
