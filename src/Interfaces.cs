/*
 * Declares the contracts through which the program's logic reaches drivers, per-executable setting
 * profiles, setting stores, power values, processes, startup entries and restore points; none is
 * implemented here. Some contracts nest: IPerformanceSystem hands out an IGameStore through Game,
 * ITimedProcess extends IRunningProcess, and IDrsSession extends IDisposable, so each session
 * obtained should be disposed after use.
 */
using System;
using System.Collections.Generic;

namespace PCOptimizer;

internal interface IDriverSource
{
    IReadOnlyList<DriverUpdate> Search();
    /// <summary>
    /// The result for each item comes back as the list, while the need to reboot comes through the
    /// out parameter, which the caller reads after the call returns.
    /// </summary>
    IReadOnlyList<DriverItemResult> Install(IReadOnlyList<DriverUpdate> updates, out bool rebootRequired);
}

internal interface IDrsSession : IDisposable
{
    DrsProfile FindProfile(string executable);
    DrsValue GetSetting(uint id);
    uint[] AvailableValues(uint id);
    void SetSetting(uint id, uint value);
    void DeleteSetting(uint id);
    void Save();
}

internal interface IGameStore
{
    (bool, int?) Read();
    void Write(int value);
    void Remove();
}

internal interface IGamingSettingStore
{
    bool Accepted { get; }
    string Read();
    /// <summary>
    /// Takes an expected value beside the new one, the same shape as CompareWrite on
    /// IGpuSettingBackend.
    /// </summary>
    void Write(string expected, string value);
}

internal interface IGpuAdapter
{
    string Vendor { get; }
    IReadOnlyList<GpuFeature> Inspect();
}

internal interface IGpuSettingBackend
{
    string Identity { get; }
    bool WriteAuthorized { get; }
    GpuSettingState ReadFresh();
    void ValidateDesired(GpuSettingState current, GpuSettingState desired);
    void CompareWrite(GpuSettingState expected, GpuSettingState desired);
}

internal interface IPerformanceSystem
{
    string BlockReason { get; }
    void RequireWritable();
    (string, string)? GetValue(string subKey, string name);
    void SetValue(string subKey, string name, string kind, string data);
    void DeleteValue(string subKey, string name);
    IGameStore Game { get; }
    int ReadAnimation();
    void SetAnimation(int value, bool persist);
    (int, int, int) ReadMouse();
    void SetMouse(int threshold1, int threshold2, int speed, bool persist);
    /// <summary>
    /// Returns a Guid of the kind that ReadAcPower and WriteAcPower take as their scheme argument.
    /// </summary>
    Guid ActiveScheme();
    uint ReadAcPower(Guid scheme, Guid subgroup, Guid setting);
    void WriteAcPower(Guid scheme, Guid subgroup, Guid setting, uint value);
}

internal interface IPowerModeStore
{
    bool PhysicalAcceptance { get; }
    bool Supported { get; }
    bool OnAc { get; }
    PowerModeState Read();
    void WriteAc(Guid value);
}

internal interface IProcessIdentity
{
    int Pid { get; }
    /// <summary>
    /// Nullable, so any code using the start time must handle its absence.
    /// </summary>
    DateTime? StartUtc { get; }
    string ProcessName { get; }
}

internal interface IRestorePoints
{
    RestorePointResult Ensure(string description, DateTime nowLocal);
}

internal interface IRunningProcess
{
    bool HasExited { get; }
}

internal interface IStartupStore
{
    StartupEntry Read(string name);
    void Delete(string name);
    void Write(StartupEntry entry);
}

internal interface ITimedProcess : IRunningProcess
{
    int ExitCode { get; }
    bool WaitForExit(int milliseconds);
    void Kill();
}

internal interface IWindowsSettingsStore
{
    bool PhysicalAcceptance { get; }
    bool Supported(string key);
    string Read(string key);
    void Write(string key, string value);
}
