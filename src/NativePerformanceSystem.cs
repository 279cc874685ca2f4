/*
 * Implements IPerformanceSystem over Windows APIs. Reads run without gates, while every setter
 * here first calls RequireWritable, which throws before anything is written. Registry values under
 * HKCU round-trip as a RegistryValueKind name plus an invariant-culture string. Animation and
 * mouse go through SystemParametersInfo, and AC power indexes of a scheme go through powrprof; a
 * failed native call becomes a Win32Exception.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PCOptimizer;

/// <summary>
/// The Windows side of the performance rows: current-user registry values, Game Mode, the window
/// animation and mouse parameters through SystemParametersInfo, and AC power values of the active
/// scheme through powrprof. Every write first passes the package and session gates.
/// </summary>
internal sealed class NativePerformanceSystem : IPerformanceSystem
{
    /// <summary>
    /// The layout must match ANIMATIONINFO: the size field first, then the animation flag, in
    /// sequential order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AnimationInfo { public int Size; public int MinAnimate; }
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref AnimationInfo info, uint update);
    /// <summary>
    /// This overload passes the three-int array directly as the pointer argument for the mouse
    /// actions.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, int[] mouse, uint update);
    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(nint root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);
    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(nint root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);

    /// <summary>SPIF_UPDATEINIFILE | SPIF_SENDCHANGE when the change must outlive the session.</summary>
    private static uint Update(bool persist) => persist ? 3u : 0u;

    /// <summary>
    /// Reports the same gates as RequireWritable without throwing. A packaged build wins; otherwise
    /// it is Check's code, or "" when Check reports nothing.
    /// </summary>
    public string BlockReason => PackageSafety.Restricted ? "MSIX_PACKAGED" : CleanupExecutionContext.Check()?.Code ?? "";

    public void RequireWritable()
    {
        PackageSafety.RequireUnpackaged();
        CleanupExecutionContext.RequireSupported();
    }

    /// <summary>(kind, data) of a current-user value, or null when it is absent.</summary>
    public (string, string)? GetValue(string subKey, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKey, false);
        // Returns null both for a missing key and for a missing value. DoNotExpandEnvironmentNames
        // keeps %VAR% text exactly as stored.
        if (key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not { } value) return null;
        // A DWord of 1 reads as ("DWord", "1"), which SetValue can parse back.
        return (key.GetValueKind(name).ToString(), Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
    }

    public void SetValue(string subKey, string name, string kind, string data)
    {
        RequireWritable();
        // kind must be a RegistryValueKind name; Enum.Parse throws on any other text.
        var valueKind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), kind);
        using var key = Registry.CurrentUser.CreateSubKey(subKey, true) ?? throw new IOException("Registry key could not be opened: " + subKey);
        // Only DWord data is parsed as an int, so ("DWord", "0") stores the number 0. Every other
        // kind stores the text as given.
        key.SetValue(name, valueKind == RegistryValueKind.DWord ? int.Parse(data, CultureInfo.InvariantCulture) : data, valueKind);
    }

    public void DeleteValue(string subKey, string name)
    {
        RequireWritable();
        using var key = Registry.CurrentUser.OpenSubKey(subKey, true);
        // A missing key or value is a no-op, so deleting twice does not throw.
        key?.DeleteValue(name, false);
    }

    public IGameStore Game { get; } = new RegistryGameStore();

    public int ReadAnimation()
    {
        // SPI_GETANIMATION
        var info = new AnimationInfo { Size = Marshal.SizeOf<AnimationInfo>() };
        // The size goes in both the struct and the parameter; 0 as the last argument asks for no
        // profile update.
        if (!SystemParametersInfo(0x0048, (uint)info.Size, ref info, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return info.MinAnimate;
    }

    public void SetAnimation(int value, bool persist)
    {
        RequireWritable();
        // SPI_SETANIMATION
        var info = new AnimationInfo { Size = Marshal.SizeOf<AnimationInfo>(), MinAnimate = value };
        if (!SystemParametersInfo(0x0049, (uint)info.Size, ref info, Update(persist))) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>The two acceleration thresholds and the acceleration ("enhance pointer precision").</summary>
    public (int, int, int) ReadMouse()
    {
        // SPI_GETMOUSE
        var mouse = new int[3];
        // The parameter is unused here; Windows fills the three array slots.
        if (!SystemParametersInfo(0x0003, 0, mouse, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // The order is first threshold, second threshold, acceleration.
        return (mouse[0], mouse[1], mouse[2]);
    }

    public void SetMouse(int threshold1, int threshold2, int speed, bool persist)
    {
        RequireWritable();
        // SPI_SETMOUSE
        if (!SystemParametersInfo(0x0004, 0, new[] { threshold1, threshold2, speed }, Update(persist))) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public Guid ActiveScheme() => PowerPlan.Active();

    public uint ReadAcPower(Guid scheme, Guid subgroup, Guid setting)
    {
        // A zero root handle; any non-zero status becomes a Win32Exception with that code.
        uint status = PowerReadACValueIndex(0, ref scheme, ref subgroup, ref setting, out uint value);
        return status == 0 ? value : throw new Win32Exception((int)status);
    }

    /// <summary>Writes the AC value and re-activates the scheme so Windows applies it.</summary>
    public void WriteAcPower(Guid scheme, Guid subgroup, Guid setting, uint value)
    {
        RequireWritable();
        uint status = PowerWriteACValueIndex(0, ref scheme, ref subgroup, ref setting, value);
        if (status != 0) throw new Win32Exception((int)status);
        // If the write succeeds but re-activation throws, the new AC value is already stored.
        PowerPlan.Set(scheme);
    }
}
