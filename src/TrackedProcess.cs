using System.Diagnostics;

namespace PCOptimizer;

/// <summary>
/// A started process as RunningUninstall tracks it: its pid, start time and name are read once,
/// at start, so the lock file names this one process instance.
/// </summary>
internal sealed class TrackedProcess : ITimedProcess, IProcessIdentity, IDisposable
{
    private readonly Process process;

    internal TrackedProcess(Process process)
    {
        this.process = process;
        Pid = process.Id;
        // An elevated child may refuse these reads; a missing value still counts as alive.
        try { StartUtc = process.StartTime.ToUniversalTime(); } catch (Exception) { }
        try { ProcessName = process.ProcessName; } catch (Exception) { ProcessName = ""; }
    }

    public int Pid { get; }
    public DateTime? StartUtc { get; }
    public string ProcessName { get; } = "";
    public bool HasExited => process.HasExited;
    public int ExitCode => process.ExitCode;
    public bool WaitForExit(int milliseconds) => process.WaitForExit(milliseconds);
    public void Kill() => process.Kill();
    public void Dispose() => process.Dispose();
}
