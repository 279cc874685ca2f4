using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;

namespace PCOptimizer;

/// <summary>
/// Driver installation runs in an elevated child of this program (--setup-drivers REQUEST
/// RESULT), because installing needs administrator rights the page does not have. The parent
/// writes the selected update ids, starts the child through UAC and reads its result back; the
/// child re-searches and installs through DriverInstallFlow after a restore point, and always
/// writes a result.
/// </summary>
internal static class ElevatedDriverJob
{
    private sealed record Request(IReadOnlyList<string> Ids);

    internal static async Task<DriverInstallResult> LaunchAsync(IReadOnlyCollection<string> ids, CancellationToken token)
    {
        var job = Guid.NewGuid().ToString("N");
        var request = Path.Combine(DataPaths.Folder("Logs"), "driver-request-" + job + ".json");
        var result = Path.Combine(DataPaths.Folder("Logs"), "driver-result-" + job + ".json");
        try
        {
            PhysicalGpuValidation.Save(request, new Request(ids.ToArray()));
            Process process;
            try
            {
                process = Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, $"--setup-drivers \"{request}\" \"{result}\"")
                { UseShellExecute = true, Verb = "runas" }) ?? throw new IOException("Driver job did not start");
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return new("UAC_DECLINED", null, [], false); }
            using (process)
            {
                // The token stops only this wait; the elevated child is not interrupted.
                await process.WaitForExitAsync().WaitAsync(Timeout.InfiniteTimeSpan, token).ConfigureAwait(false);
                if (!File.Exists(result)) return new("NO_RESULT_EXIT_" + process.ExitCode, null, [], false);
            }
            if (new FileInfo(result).Length > 1_048_576) throw new InvalidDataException("Driver result exceeds bound");
            return JsonSerializer.Deserialize<DriverInstallResult>(File.ReadAllText(result)) ?? throw new InvalidDataException("Driver result missing");
        }
        finally
        {
            foreach (var file in new[] { request, result }) if (File.Exists(file)) File.Delete(file);
        }
    }

    /// <summary>
    /// The elevated child. It writes a result whatever happens and returns 0 once it has.
    /// </summary>
    internal static int Child(string request, string result)
    {
        DriverInstallResult outcome;
        try
        {
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                outcome = new("NOT_ELEVATED", null, [], false);
            else
            {
                var ids = PhysicalGpuValidation.Load<Request>(request).Ids;
                outcome = DriverInstallFlow.Run(ids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), new WindowsUpdateDrivers(), new SystemRestorePoints(), DateTime.Now);
            }
        }
        catch (Exception ex) { outcome = new("FAILED_" + ex.GetType().Name, null, [], false); }
        PhysicalGpuValidation.Save(result, outcome);
        return 0;
    }
}
