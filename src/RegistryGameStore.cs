using Microsoft.Win32;

namespace PCOptimizer;

/// <summary>
/// Windows Game Mode as the per-user registry holds it: HKCU\Software\Microsoft\GameBar,
/// AutoGameModeEnabled (DWORD). Read is Engine.ReadGameMode.
/// </summary>
internal sealed class RegistryGameStore : IGameStore
{
    private const string Value = "AutoGameModeEnabled";

    public (bool, int?) Read() => Engine.ReadGameMode();

    public void Write(int value)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(Engine.GameKey, true) ?? throw new IOException("Game Mode anahtarı açılamadı.");
        key.SetValue(Value, value, RegistryValueKind.DWord);
    }

    /// <summary>
    /// A missing key already means a missing value, so there is nothing to remove then.
    /// </summary>
    public void Remove()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Engine.GameKey, true);
        key?.DeleteValue(Value, false);
    }
}
