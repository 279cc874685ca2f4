using System.Globalization;
using Microsoft.Win32;

namespace PCOptimizer;

/// <summary>
/// The documented Windows settings DocumentedWindowsSettings reviews, read and written through
/// the same native paths the plan's rows use.
/// </summary>
internal sealed class NativeWindowsSettings : IWindowsSettingsStore
{
    private const string DirectX = @"Software\Microsoft\DirectX\UserGpuPreferences", Global = "DirectXUserGlobalSettings", Windowed = "SwapEffectUpgradeEnable=";

    /// <summary>
    /// Like the GamingAcceptance flags, a build constant: the legacy Windows writes (Game Mode
    /// through Engine.Apply, startup entries through DisableVerified, the optional Windows rows)
    /// have no physical apply/readback/restore acceptance in this build, so they stay locked.
    /// </summary>
    public bool PhysicalAcceptance => false;

    /// <summary>The per-game GPU preference needs its game and is read by the plan's row instead.</summary>
    public bool Supported(string key) => key switch
    {
        "PowerPlan" or "WindowAnimation" or "GameMode" => true,
        "PowerPolicy" => new NativePowerModeStore().Supported,
        "CaptureAndWindowedGraphics" => Environment.OSVersion.Version.Build >= 22000,
        _ => false,
    };

    private static string DirectXGlobal()
    {
        using var key = Registry.CurrentUser.OpenSubKey(DirectX, false);
        return key?.GetValue(Global) as string ?? "";
    }

    public string Read(string key) => key switch
    {
        "PowerPlan" => PowerPlan.Active().ToString(),
        "PowerPolicy" => new NativePowerModeStore().Read().Ac.ToString(),
        // "1" or "0" from the windowed-games entry of the DirectX global settings; "absent"
        // while Windows uses its default.
        "CaptureAndWindowedGraphics" => DirectXGlobal().Split(';').FirstOrDefault(p => p.StartsWith(Windowed, StringComparison.Ordinal))?[Windowed.Length..] ?? GamingSettings.Absent,
        "WindowAnimation" => new NativePerformanceSystem().ReadAnimation().ToString(CultureInfo.InvariantCulture),
        "GameMode" => new NativeGameModeStore().Read(),
        _ => throw new NotSupportedException("Windows setting unsupported: " + key),
    };

    public void Write(string key, string value)
    {
        PackageSafety.RequireUnpackaged();
        CleanupExecutionContext.RequireSupported();
        switch (key)
        {
            case "PowerPlan": PowerPlan.Set(Guid.Parse(value)); break;
            case "PowerPolicy": new NativePowerModeStore().WriteAc(Guid.Parse(value)); break;
            case "WindowAnimation": new NativePerformanceSystem().SetAnimation(int.Parse(value, CultureInfo.InvariantCulture), true); break;
            case "GameMode": new NativeGameModeStore().Write(Read(key), value); break;
            case "CaptureAndWindowedGraphics":
                var parts = DirectXGlobal().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(p => !p.StartsWith(Windowed, StringComparison.Ordinal)).ToList();
                if (value != GamingSettings.Absent) parts.Add(Windowed + value);
                using (var directX = Registry.CurrentUser.CreateSubKey(DirectX, true) ?? throw new IOException("DirectX preferences unavailable"))
                    directX.SetValue(Global, parts.Count == 0 ? "" : string.Join(";", parts) + ";", RegistryValueKind.String);
                break;
            default: throw new NotSupportedException("Windows setting unsupported: " + key);
        }
    }
}
