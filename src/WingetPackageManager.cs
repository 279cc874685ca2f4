using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace PCOptimizer;

/// <summary>
/// The Setup page's package manager: winget through its per-user app alias. Install returns
/// winget's raw exit code; a running install is not interrupted by Cancel. Uninstall is offered
/// only for ids the signed ledger says this program installed, runs under RunningUninstall's
/// global lock, and always releases that lock on paths that started no child.
/// </summary>
internal sealed class WingetPackageManager(InstallLedger ledger) : IPackageManager
{
    private static readonly TimeSpan UninstallTimeout = TimeSpan.FromMinutes(10);
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    private static string Winget => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");

    private static ProcessStartInfo Start(string arguments) => new(Winget, arguments) { UseShellExecute = false, CreateNoWindow = true };

    public bool Available
    {
        get
        {
            if (!File.Exists(Winget)) return false;
            try
            {
                using var process = Process.Start(Start("--version"))!;
                if (process.WaitForExit(10_000)) return process.ExitCode == 0;
                process.Kill();
                return false;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
        }
    }

    /// <summary>The installed winget ids, from winget's own export.</summary>
    public IReadOnlySet<string> InstalledIds(CancellationToken token)
    {
        var export = Path.Combine(Path.GetTempPath(), "pco-winget-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            using (var process = Process.Start(Start($"export -o \"{export}\" --source winget --accept-source-agreements --disable-interactivity"))!)
            {
                if (!process.WaitForExit(120_000)) { process.Kill(); throw new TimeoutException("winget export timed out"); }
                if (process.ExitCode != 0) throw new IOException("winget export failed: 0x" + process.ExitCode.ToString("X8"));
            }
            token.ThrowIfCancellationRequested();
            if (new FileInfo(export).Length > 8 * 1024 * 1024) throw new InvalidDataException("winget export too large");
            using var document = JsonDocument.Parse(File.ReadAllText(export));
            var ids = document.RootElement.GetProperty("Sources").EnumerateArray()
                .SelectMany(source => source.GetProperty("Packages").EnumerateArray())
                .Select(package => package.GetProperty("PackageIdentifier").GetString())
                .OfType<string>();
            return new ReadOnlyHashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        }
        finally { if (File.Exists(export)) File.Delete(export); }
    }

    public async Task<int> InstallAsync(string wingetId, CancellationToken token)
    {
        if (!WingetUninstall.IsSafeId(wingetId)) throw new InvalidOperationException("Güvenli olmayan paket kimliği reddedildi");
        token.ThrowIfCancellationRequested();
        using var process = Process.Start(Start($"install --id \"{wingetId}\" --exact --source winget --silent --accept-package-agreements --accept-source-agreements --disable-interactivity"))!;
        // Cancel applies before the next program: an install that started runs to its end.
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    public Task<int> UninstallAsync(string wingetId, CancellationToken token)
    {
        if (!ledger.Ids().Contains(wingetId)) throw new InvalidOperationException("Bu program bu uygulama tarafından kurulmadı; kaldırılmadı.");
        if (RunningUninstall.IsRunning) throw new UninstallStillRunningException();
        token.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            bool tracked = false;
            int Run(ProcessStartInfo info, TimeSpan timeout)
            {
                var process = new TrackedProcess(Process.Start(info) ?? throw new IOException("winget did not start"));
                RunningUninstall.Register(process);
                tracked = true;
                if (!process.WaitForExit((int)timeout.TotalMilliseconds)) RunningUninstall.OnTimeout(process, track: true);
                var code = process.ExitCode;
                RunningUninstall.End();
                return code;
            }
            RunningUninstall.Reserve();
            try
            {
                bool elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                return WingetUninstall.Execute(Winget, wingetId, elevated, Run, () => Run(Start(WingetUninstall.BuildArguments(wingetId)), UninstallTimeout), UninstallTimeout);
            }
            finally
            {
                // A declined prompt or a failed start tracked no child, so the reservation goes.
                if (!tracked) RunningUninstall.End();
            }
        });
    }

    /// <summary>
    /// The Add/Remove Programs entries with a display name, from both machine views and the
    /// current user, each subkey prefixed with where it was found.
    /// </summary>
    public IReadOnlyList<ArpRecord> ArpRecords()
    {
        var records = new List<ArpRecord>();
        foreach (var (prefix, hive, view) in new[] { ("HKLM64", RegistryHive.LocalMachine, RegistryView.Registry64), ("HKLM32", RegistryHive.LocalMachine, RegistryView.Registry32), ("HKCU", RegistryHive.CurrentUser, RegistryView.Default) })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(Uninstall, false);
            if (uninstall is null) continue;
            foreach (var name in uninstall.GetSubKeyNames())
            {
                using var entry = uninstall.OpenSubKey(name, false);
                if (entry?.GetValue("DisplayName") is string display && display.Length > 0) records.Add(new ArpRecord(prefix + "\\" + name, display));
            }
        }
        return records;
    }

    public IReadOnlyList<(string SubKey, string Name)> ArpEntries() => ArpRecords().Select(r => (r.SubKey, r.Name)).ToArray();

    public bool UninstallStillRunning => RunningUninstall.IsRunning;
    public bool UninstallStateUnknown => RunningUninstall.IsUncertain;
    public bool ResetUninstallLock() => RunningUninstall.Reset();
}
