/*
 * Tracks an uninstall process that may outlive its timeout, both in memory and in a JSON lock
 * file, so later checks can tell whether a removal is still going. Reserve records this program's
 * own process as the lock holder. Register and Begin record an external process by pid, start time
 * and name. End and Reset remove the file. State first polls the in-memory process under the gate
 * lock and then falls back to the file, where Probe decides whether the recorded pid still names
 * the same process. LockPath and Probe are replaceable delegates, so the file location and the
 * process lookup can be swapped.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
namespace PCOptimizer;
/// <summary>
/// Thrown by OnTimeout when a tracked process could not be confirmed as exited; by then it is
/// registered, so State reports Running.
/// </summary>
internal sealed class UninstallStillRunningException : Exception
{
    internal UninstallStillRunningException() : base("Kaldırma süreci hâlâ çalışıyor") { }
}
internal static partial class RunningUninstall
{
    private static readonly object gate = new();
    private static IRunningProcess? current;
    internal static Func<string> LockPath = DefaultLockPath;
    /// <summary>
    /// Alive is false only when GetProcessById throws ArgumentException. Name or start-time
    /// failures are swallowed and leave "" or null, which FileState treats as not contradicting the
    /// lock.
    /// </summary>
    internal static Func<int, (bool Alive, DateTime? StartUtc, string Name)> Probe = static pid =>
    {
        try { using var p = Process.GetProcessById(pid);
            var name = "";
            DateTime? start = null;
            try { name = p.ProcessName; } catch (Exception) { }
            try { start = p.StartTime.ToUniversalTime(); } catch (Exception) { }
            return (true, start, name); }
        catch (ArgumentException) { return (false, null, ""); }
    };
    /// <summary>
    /// Uncertain means a lock file exists but cannot be read or fails validation.
    /// </summary>
    internal enum LockState { Free, Running, Uncertain }
    private sealed record LockFile(string Kind, int Pid, long? StartTicksUtc, string Name);
    private const string Reserved = "Reserved";
    private const string Tracked = "Tracked";
    internal static string DefaultLockPath()
    {
        var dir = DataPaths.Root;
        Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, "pco-uninstall-running.json");
    }
    internal static void Register(IRunningProcess process)
    {
        // Memory is set before the file write, so a failed write (swallowed here) still leaves the
        // process tracked for this run.
        lock (gate) current = process;
        try { Begin(process); }
        catch (InvalidOperationException) { }
    }
    internal static void ResetForTests()
    {
        lock (gate) current = null;
        DeleteLock();
    }
    internal static void ForgetMemoryForTests()
    {
        // Clears only memory and keeps the file, so the next State read depends on FileState
        // alone.
        lock (gate) current = null;
    }

    private static void WriteLock(string kind, int pid, DateTime? start, string name)
    {
        try
        {
            File.WriteAllText(LockPath(), JsonSerializer.Serialize(new LockFile(kind, pid, start?.Ticks, name)));
        }
        catch (Exception e)
        {
            // Every write failure surfaces as InvalidOperationException; Register swallows it,
            // while Reserve and Begin let it reach their callers.
            throw new InvalidOperationException("Kaldırma kilidi yazılamadı; kaldırma başlatılmadı", e);
        }
    }

    internal static void Reserve()
    {
        using var p = Process.GetCurrentProcess();
        DateTime? start = null;
        try { start = p.StartTime.ToUniversalTime(); } catch (Exception) { }
        WriteLock(Reserved, p.Id, start, p.ProcessName);
    }

    internal static void Begin(IRunningProcess process)
    {
        // Processes without IProcessIdentity get no file entry and are tracked only through
        // memory.
        if (process is not IProcessIdentity id) return;
        WriteLock(Tracked, id.Pid, id.StartUtc, id.ProcessName);
    }
    internal static void End() => DeleteLock();
    internal static bool Reset()
    {
        lock (gate) current = null;
        try
        {
            var path = LockPath();
            if (File.Exists(path)) File.Delete(path);
            // Returns true only if the file is gone after the delete; any exception gives false.
            return !File.Exists(path);
        }
        catch (Exception) { return false; }
    }
    private static void DeleteLock()
    {
        try { var path = LockPath(); if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
    }
    internal static void OnTimeout(ITimedProcess process, bool track)
    {
        var killed = false;
        // Kill, then wait up to 5000 ms. If Kill throws because the process cannot be killed,
        // HasExited decides instead.
        try { process.Kill(); killed = process.WaitForExit(5000); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            try { killed = process.HasExited; } catch (Exception) { }
        }
        // Every path through OnTimeout ends in a throw: UninstallStillRunningException for a
        // tracked survivor, TimeoutException otherwise.
        if (!killed && track) { Register(process); throw new UninstallStillRunningException(); }
        // A killed process is forgotten before its disposal, so State does not poll a disposed one.
        if (killed && track) { lock (gate) if (ReferenceEquals(current, process)) current = null; End(); }
        if (process is IDisposable d && killed) d.Dispose();
        throw new TimeoutException("winget zaman aşımı");
    }

    internal static bool IsRunning => State != LockState.Free;
    internal static bool IsUncertain => State == LockState.Uncertain;

    internal static LockState State
    {
        get
        {
            lock (gate)
            {
                if (current is not null)
                {
                    bool exited;
                    // A HasExited failure counts as Running rather than freeing the lock.
                    try { exited = current.HasExited; }
                    catch (Exception) { return LockState.Running; }
                    if (!exited) return LockState.Running;
                    (current as IDisposable)?.Dispose();
                    current = null;
                    DeleteLock();
                }
                return FileState();
            }
        }
    }

    /// <summary>
    /// No file is Free; an unreadable or malformed one is Uncertain, which offers Reset. A pid
    /// that is gone, or now names another process (other start time or name), is a stale lock:
    /// the file is removed and the state is Free. Otherwise the recorded process still runs.
    /// </summary>
    private static LockState FileState()
    {
        LockFile? file;
        try
        {
            var path = LockPath();
            if (!File.Exists(path)) return LockState.Free;
            file = JsonSerializer.Deserialize<LockFile>(File.ReadAllText(path));
        }
        catch (Exception) { return LockState.Uncertain; }
        // The file must name a known kind, a positive pid and a non-null name, or it is Uncertain.
        if (file is null || file.Kind is not (Reserved or Tracked) || file.Pid <= 0 || file.Name is null) return LockState.Uncertain;
        var (alive, start, name) = Probe(file.Pid);
        // Example: the file records pid 4242 with name "winget", and Probe reports "notepad" for
        // that pid, so the pid was reused and the lock is stale. A check is skipped when either
        // side's start time or name is missing.
        if (!alive || file.StartTicksUtc is { } ticks && start is { } started && started.Ticks != ticks
            || file.Name.Length > 0 && name.Length > 0 && !string.Equals(file.Name, name, StringComparison.OrdinalIgnoreCase))
        {
            DeleteLock();
            return LockState.Free;
        }
        return LockState.Running;
    }
}
