/*
 * Runs a GPU setting validation in child copies of the same executable, each handed its JSON
 * request as one line over an inheritable anonymous pipe. Supervisor reads and checks the request,
 * holds an exclusive host lock and records the request and a Pending result in the run folder. It
 * then has RunWorkers start an action worker with a time limit and, if that doesn't reach a
 * terminal success, one recovery worker. Parent and children exchange outcomes only through
 * result.json and the transaction journal, and any unverified outcome becomes CriticalNeedsReview
 * with exit code 2.
 */
namespace PCOptimizer;

using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.IO.Pipes;
using Microsoft.Win32;

internal static class PhysicalGpuProcess
{
    /// <summary>
    /// True only for PHYSICAL_GPU evidence when the worker was killed at timeout or a journal entry
    /// was still mid-apply. For example, exited with applyingJournal false gives false, and not
    /// exited gives true.
    /// </summary>
    internal static bool NativeCompletionUnverified(
        bool actionEnded,
        string evidence,
        bool applyingJournal) => evidence == "PHYSICAL_GPU" && (!actionEnded || applyingJournal);

    /// <summary>
    /// The caller owns the returned process and must dispose it. The request is written after the
    /// child starts, so the child blocks in ReadAuthorized until the line arrives.
    /// </summary>
    internal static async Task<Process> StartAuthorized(string mode,
        PhysicalRequest request)
    {
        using var pipe = new AnonymousPipeServerStream(
            PipeDirection.Out, HandleInheritability.Inheritable);
        var start = new ProcessStartInfo(
            System.Windows.Forms.Application.ExecutablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        start.ArgumentList.Add(mode);
        start.ArgumentList.Add(pipe.GetClientHandleAsString());
        var process = Process.Start(start) ??
            throw new System.IO.IOException("Validation process unavailable");
        // Closing the parent's copy of the client handle leaves the child holding the only read
        // end, so a dead child makes the write fail instead of waiting forever.
        pipe.DisposeLocalCopyOfClientHandle();
        try
        {
            using var writer = new System.IO.StreamWriter(
                pipe, new UTF8Encoding(false), 4096, leaveOpen: true);
            // The serializer writes compact JSON with no raw newlines, so the one trailing newline
            // marks the end of the request for the reader.
            await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(request));
            await writer.FlushAsync();
            return process;
        }
        catch
        {
            // A child that never got its request is killed and disposed before the error is
            // rethrown, so it can't linger.
            try { process.Kill(); } catch { }
            process.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Reads one character at a time until a newline or end of stream, within 10 seconds overall.
    /// The newline is not counted, so at most 65535 characters are accepted.
    /// </summary>
    internal static async Task<PhysicalRequest> ReadAuthorized(string handle)
    {
        using var pipe = new AnonymousPipeClientStream(
            PipeDirection.In, handle);
        using var reader = new System.IO.StreamReader(pipe, Encoding.UTF8);
        var buffer = new char[65537];
        int count = 0;
        using var limit = new System.Threading.CancellationTokenSource(
            TimeSpan.FromSeconds(10));
        while (count < buffer.Length)
        {
            int read = await reader.ReadAsync(buffer.AsMemory(count, 1), limit.Token);
            if (read == 0 || buffer[count] == '\n') break;
            count += read;
        }
        // An empty line, immediate end of stream, or 65536 characters without a newline is
        // rejected. A line of exactly 65535 characters passes.
        if (count == 0 || count >= 65536)
            throw new System.IO.InvalidDataException("Invalid consent channel");
        return System.Text.Json.JsonSerializer.Deserialize<PhysicalRequest>(
            new string(buffer, 0, count)) ??
            throw new System.IO.InvalidDataException("Consent request missing");
    }

    /// <summary>
    /// Returns true if the process exits within the timeout. Otherwise it kills the process and
    /// returns false once the exit is seen. If that second 5-second wait also times out, the
    /// TimeoutException escapes to the caller.
    /// </summary>
    internal static async Task<bool> WaitBounded(Process process, TimeSpan timeout)
    {
        try
        {
            await process.WaitForExitAsync().WaitAsync(timeout);
            return true;
        }
        catch (TimeoutException)
        {
            process.Kill();
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            return false;
        }
    }
    internal static async Task<int> Supervisor(string inheritedHandle)
    {
        PhysicalRequest? request = null;
        bool accepted = false;
        try
        {
            request = await ReadAuthorized(inheritedHandle);
            PhysicalGpuValidation.ValidateRequest(request);
            string dir = PhysicalGpuValidation.RunFolder(request.RunId);
            // The lock is held with FileShare.None for the whole run, so a second supervisor fails
            // here and returns 2 without touching any run folder.
            using var hostLock = new System.IO.FileStream(
                System.IO.Path.Combine(PhysicalGpuValidation.Root, "host.lock"),
                System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.None);
            // A recovery approval is honoured only if machine, SID, run ID and the JSON-serialized
            // plan all equal the request saved by the first run.
            if (request.Recovery)
            {
                var original = PhysicalGpuValidation.Load<PhysicalRequest>(
                    System.IO.Path.Combine(dir, "request.json"));
                if (original.Machine != request.Machine ||
                    original.Sid != request.Sid || original.RunId != request.RunId ||
                    System.Text.Json.JsonSerializer.Serialize(original.Plan) !=
                    System.Text.Json.JsonSerializer.Serialize(request.Plan))
                    throw new System.IO.InvalidDataException("Recovery approval does not match saved plan");
            }
            else
            {
                // A fresh run needs an unused run ID and no pending validation runs or GPU
                // operations left from earlier work.
                if (System.IO.File.Exists(System.IO.Path.Combine(dir, "request.json")))
                    throw new InvalidOperationException("One-time validation ID already consumed");
                if (PhysicalGpuValidation.PendingRuns().Length != 0 ||
                    GpuOperationStore.PendingCount() > 0)
                    throw new InvalidOperationException("Existing GPU recovery must be reviewed first");
                PhysicalGpuValidation.Save(
                    System.IO.Path.Combine(dir, "request.json"), request);
                // The Pending result is saved before any worker starts, so an interrupted run
                // leaves a non-terminal record behind rather than nothing.
                PhysicalGpuValidation.Save(System.IO.Path.Combine(dir, "result.json"),
                    new PhysicalResult(request.RunId, "PHYSICAL_GPU", "Pending",
                    false, false, false, false, null,
                    "Explicitly approved single-setting validation", null, null));
            }
            // Set only after the request is persisted. Failures before this point leave
            // result.json alone, and failures after it overwrite it.
            accepted = true;
            int code = await RunWorkers(request, dir,
                r => StartAuthorized("--physical-action", r), TimeSpan.FromSeconds(35));
            var result = PhysicalGpuValidation.Load<PhysicalResult>(
                System.IO.Path.Combine(dir, "result.json"));
            PhysicalGpuValidation.WriteReport(request, result);
            PhysicalGpuValidation.RecordTestEvent(request, result);
            return code;
        }
        catch (Exception ex)
        {
            if (accepted && request is not null)
            {
                try
                {
                    string dir = PhysicalGpuValidation.RunFolder(request.RunId);
                    var result = new PhysicalResult(request.RunId, "PHYSICAL_GPU",
                        "CriticalNeedsReview", false, false, false, false, null,
                        ex.GetType().Name + ": " + DataPaths.Mask(ex.Message), null, null);
                    PhysicalGpuValidation.Save(System.IO.Path.Combine(dir, "result.json"), result);
                    PhysicalGpuValidation.WriteReport(request, result);
                }
                catch (Exception evidenceError)
                {
                    // If even the failure record can't be written, both errors go to stderr and
                    // the exit code is still 2.
                    Console.Error.WriteLine("Failed result could not be recorded: " +
                        RollbackNotice.Describe(evidenceError) + " | original: " +
                        RollbackNotice.Describe(ex));
                }
            }
            return 2;
        }
    }

    /// <summary>
    /// The start delegate decides how workers are launched. There is at most one action attempt and
    /// one recovery attempt, and the result is 0 only after a verified terminal status.
    /// </summary>
    internal static async Task<int> RunWorkers(
        PhysicalRequest request,
        string dir,
        Func<PhysicalRequest, Task<Process>> start,
        TimeSpan timeout,
        string evidence = "PHYSICAL_GPU")
    {
        var worker = await start(request);
        bool exited;
        try
        {
            exited = await WaitBounded(worker, timeout);
            // A worker that exits after writing CriticalNeedsReview ends the run at once, with no
            // recovery attempt.
            if (exited && FailClosed(dir)) return 2;
            if (exited && worker.ExitCode == 0 && TerminalSuccess(dir, request, evidence)) return 0;
        }
        finally
        {
            worker.Dispose();
        }
        // If any transaction file is still Applying or RollingBack, the native operation may not
        // have finished. An unreadable journal is treated the same way.
        bool applying = false;
        try
        {
            string txDir = System.IO.Path.Combine(dir, "Transactions");
            if (System.IO.Directory.Exists(txDir))
                applying = System.IO.Directory.EnumerateFiles(txDir, "*.json")
                    .Any(p => {
                        string state = PhysicalGpuValidation.Load<GpuTransaction>(p).State;
                        return state == "Applying" || state == "RollingBack";
                    });
        }
        catch { applying = true; }
        bool completionUnverified = NativeCompletionUnverified(exited, evidence, applying);
        // A run that is already a recovery gets no second recovery and falls through to the
        // CriticalNeedsReview record.
        if (!request.Recovery)
        {
            worker = await start(request with { Recovery = true });
            try
            {
                if (await WaitBounded(worker, timeout) && worker.ExitCode == 0 &&
                    TerminalSuccess(dir, request, evidence))
                {
                    // For example, the action worker times out and recovery then reports
                    // RecoveredOriginalVerified with exit 0. The original state was seen, but a
                    // late driver write can't be ruled out, so the result is downgraded and 2 is
                    // returned.
                    if (completionUnverified)
                    {
                        string resultPath = System.IO.Path.Combine(dir, "result.json");
                        var result = PhysicalGpuValidation.Load<PhysicalResult>(resultPath);
                        PhysicalGpuValidation.Save(resultPath, result with
                        {
                            Status = "CriticalNeedsReview",
                            Detail = "Original state observed during recovery, but native " +
                                "operation completion is unverified after timeout/interruption; " +
                                "late driver completion cannot be excluded. All new changes remain blocked."
                        });
                        return 2;
                    }
                    return 0;
                }
            }
            finally
            {
                worker.Dispose();
            }
        }
        // Any path not proven successful overwrites the result, including a recovery worker's own
        // non-terminal status.
        PhysicalGpuValidation.Save(System.IO.Path.Combine(dir, "result.json"),
            new PhysicalResult(request.RunId, evidence, "CriticalNeedsReview",
                false, false, false, false, null,
                "Validation or recovery worker timed out/failed; no new changes allowed",
                null, null));
        return 2;
    }
    /// <summary>
    /// The exit code only reports whether Action threw. The real outcome is whatever Action leaves
    /// in the run folder.
    /// </summary>
    internal static async Task<int> Worker(string inheritedHandle)
    {
        try
        {
            var request = await ReadAuthorized(inheritedHandle);
            PhysicalGpuValidation.Action(request);
            return 0;
        }
        catch { return 2; }
    }

    /// <summary>
    /// The child receives the vendor, the target and a unique output path, and has 30 seconds to
    /// write its JSON there. The output file is deleted whether or not loading succeeds.
    /// </summary>
    internal static async Task<PhysicalProbe> Probe(string vendor, string target)
    {
        string output = System.IO.Path.Combine(
            PhysicalGpuValidation.Root, "probe-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var start = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (string value in new[] { "--physical-probe", vendor, target, output })
                start.ArgumentList.Add(value);
            using var process = Process.Start(start) ??
                throw new System.IO.IOException("Probe unavailable");
            if (!await WaitBounded(process, TimeSpan.FromSeconds(30)) || process.ExitCode != 0)
                throw new System.IO.IOException("Readonly GPU probe failed or timed out");
            return PhysicalGpuValidation.Load<PhysicalProbe>(output);
        }
        finally
        {
            if (System.IO.File.Exists(output)) System.IO.File.Delete(output);
        }
    }
    /// <summary>
    /// A status such as Pending or CriticalNeedsReview, or a result from another run or evidence
    /// kind, is not success, even if the worker exited with 0.
    /// </summary>
    static bool TerminalSuccess(string dir, PhysicalRequest request, string evidence)
    {
        if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "result.json")))
            return false;
        var r = PhysicalGpuValidation.Load<PhysicalResult>(
            System.IO.Path.Combine(dir, "result.json"));
        return r.RunId == request.RunId && r.Evidence == evidence &&
            (r.Status == "RestoredVerified" || r.Status == "FailedOriginalConfirmed" ||
             r.Status == "RecoveredOriginalVerified" || r.Status == "AbortedNoWrite");
    }
    /// <summary>
    /// A result that can't be loaded counts as not failed-closed, so RunWorkers goes on to its
    /// success check and recovery instead of stopping here.
    /// </summary>
    static bool FailClosed(string dir)
    {
        try
        {
            return PhysicalGpuValidation.Load<PhysicalResult>(
                System.IO.Path.Combine(dir, "result.json")).Status == "CriticalNeedsReview";
        }
        catch { return false; }
    }
}
/// <summary>
/// Describes one setting change on one vendor target, with the observed Before state and the
/// Desired state. Recovery compares plans by their serialized JSON, so field values must match
/// exactly.
/// </summary>
internal record PhysicalGpuPlan(
    string Vendor,
    string Target,
    string Setting,
    string? Device,
    string? Driver,
    GpuSettingState Before,
    GpuSettingState Desired);
/// <summary>
/// HostEligible defaults to false when the probe output leaves it out.
/// </summary>
internal record PhysicalProbe(
    PhysicalGpuPlan[] Plans,
    string[] Notes,
    bool HostEligible = false);
