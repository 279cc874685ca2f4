using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PCOptimizer;

/// <summary>
/// The Windows power mode (power overlay) for AC and battery and the active power plan, as
/// Windows keeps them under HKLM\SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes. A write
/// sets the mode for the current power source, so it is refused unless the PC is plugged in.
/// </summary>
internal sealed class NativePowerModeStore : IPowerModeStore
{
    private const string Schemes = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
    private readonly bool authorizedTest;

    [StructLayout(LayoutKind.Sequential)]
    private struct Power { internal byte Ac, Battery, Percent, Reserved; internal uint Life, Full; }
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out Power status);
    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveOverlayScheme(Guid overlay);

    internal NativePowerModeStore(bool authorizedTest = false) => this.authorizedTest = authorizedTest;

    public bool PhysicalAcceptance => !PackageSafety.Restricted && (GamingAcceptance.PowerMode || authorizedTest);

    public bool Supported
    {
        get
        {
            try { Read(); return true; }
            catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
        }
    }

    public bool OnAc => GetSystemPowerStatus(out var status) && status.Ac == 1;

    public PowerModeState Read()
    {
        using var key = Registry.LocalMachine.OpenSubKey(Schemes, false) ?? throw new IOException("Power scheme key unavailable");
        Guid Value(string name) => key.GetValue(name) is string text ? Guid.Parse(text) : throw new IOException("Power mode value missing: " + name);
        return new(Value("ActiveOverlayAcPowerScheme"), Value("ActiveOverlayDcPowerScheme"), Value("ActivePowerScheme"));
    }

    public void WriteAc(Guid value)
    {
        PackageSafety.RequireUnpackaged();
        CleanupExecutionContext.RequireSupported();
        if (!OnAc) throw new InvalidOperationException("POWER_MODE_AC_REQUIRED");
        uint status = PowerSetActiveOverlayScheme(value);
        if (status != 0) throw new Win32Exception((int)status);
    }
}
