using Microsoft.Win32;

namespace PCOptimizer;

/// <summary>
/// The current user's Run key, HKCU\Software\Microsoft\Windows\CurrentVersion\Run, where the
/// launchers StartupManager allows register themselves.
/// </summary>
internal sealed class RegistryStartupStore : IStartupStore
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static RegistryKey Open(bool writable) =>
        Registry.CurrentUser.OpenSubKey(RunKey, writable) ?? throw new IOException("Başlangıç anahtarı açılamadı.");

    internal IEnumerable<string> Names()
    {
        using RegistryKey key = Open(false);
        return key.GetValueNames();
    }

    /// <summary>
    /// DoNotExpandEnvironmentNames keeps an ExpandString command in its stored form, so it
    /// compares equal to what was written. A missing or non-string value reads as null.
    /// </summary>
    public StartupEntry? Read(string name)
    {
        using RegistryKey key = Open(false);
        return key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string command
            ? new(name, command, key.GetValueKind(name)) : null;
    }

    public void Delete(string name)
    {
        using RegistryKey key = Open(true);
        key.DeleteValue(name, false);
    }

    public void Write(StartupEntry entry)
    {
        using RegistryKey key = Open(true);
        key.SetValue(entry.Name, entry.Command, entry.Kind);
    }
}
