/*
 * Records real frame timings of one process by running the bundled PresentMon executable into a
 * CSV under Engine.Root\captures. StartAsync checks the executable, starts it with a fresh session
 * name and output path, and fails if it exits within 1.2 seconds. StopAsync ends that named
 * session through a second PresentMon run, or accepts a capture that already ended, and then
 * requires exit code 0 and a non-empty CSV. The process, its pending output reads and the session
 * name carry state between the two calls.
 */
using System.Diagnostics;
using System.Security.Cryptography;
namespace PCOptimizer;
/// <summary>Captures one bounded real-frame sample with signed PresentMon; no synthetic FPS.</summary>
internal sealed class PresentMonCapture : IDisposable
{
    private readonly string executable = Path.Combine(AppContext.BaseDirectory, "Tools", "PresentMon-2.6.0-x64.exe");
    /// <summary>
    /// Compared ordinally with the output of Convert.ToHexString, which is uppercase hex, so this
    /// constant must stay uppercase to match.
    /// </summary>
    private const string ExpectedHash = "B2A706BC6AD475749E3B7E3409263AA1E6906D45BDCF993F6DBC0F660188F1AF";
    private Process? capture;
    private Task<string>? stdout, stderr;
    /// <summary>
    /// Set by StartAsync and reused by StopAsync, which can end only the ETW session it knows by
    /// this name.
    /// </summary>
    private string session = "";
    internal string OutputPath { get; private set; } = "";
    internal bool IsRunning => capture is not null && !capture.HasExited;
    private void Verify()
    {
        if (!File.Exists(executable)) throw new FileNotFoundException("İmzalı PresentMon bileşeni bulunamadı.", executable);
        using var stream = File.OpenRead(executable);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), ExpectedHash, StringComparison.Ordinal))
            throw new InvalidDataException("PresentMon SHA-256 uyuşmuyor; kayıt başlatılmadı.");
    }
    private ProcessStartInfo StartInfo(params string[] args)
    {
        // Both streams are redirected so PresentMon's own error text can be reported. ArgumentList
        // passes each item as a separate argument, so an output path containing spaces stays one
        // argument.
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) info.ArgumentList.Add(a);
        return info;
    }
    internal async Task<string> StartAsync(int pid)
    {
        if (IsRunning) throw new InvalidOperationException("Zaten bir FPS kaydı çalışıyor.");
        // A capture that has already exited is released here before a new one replaces it.
        capture?.Dispose(); capture = null; Verify();
        using var target = Process.GetProcessById(pid);
        if (target.HasExited) throw new InvalidOperationException("Seçili süreç kapandı.");
        Directory.CreateDirectory(Path.Combine(Engine.Root, "captures"));
        session = "PCOptimizer_" + Guid.NewGuid().ToString("N");
        OutputPath = Path.Combine(Engine.Root, "captures", $"fps-{Guid.NewGuid():N}.csv");
        // --timed 300 caps the recording at 300 seconds, which is the five minutes named in the
        // returned message.
        capture = Process.Start(StartInfo("--process_id", pid.ToString(), "--output_file", OutputPath, "--session_name", session,
            "--v1_metrics", "--no_console_stats", "--timed", "300", "--terminate_after_timed", "--terminate_on_proc_exit"))
            ?? throw new InvalidOperationException("PresentMon başlatılamadı.");
        // Both pipes are read from the start, so PresentMon never blocks on a full buffer and the
        // text is ready if it exits early or when StopAsync runs.
        stdout = capture.StandardOutput.ReadToEndAsync();
        stderr = capture.StandardError.ReadToEndAsync();
        await Task.Delay(1200);
        if (capture.HasExited) { string error = await stderr; string output = await stdout; throw new InvalidOperationException($"PresentMon erken kapandı ({capture.ExitCode}): {error} {output}"); }
        return "Kayıt başlatıldı. ETW erişimi yoksa PresentMon hata ile durur. En fazla 5 dakika.";
    }
    internal async Task<string> StopAsync()
    {
        if (capture is null) return "Atlandı: etkin kayıt yok.";
        // Checked again because the same executable is launched a second time to stop the session.
        Verify();
        if (!capture.HasExited)
        {
            using Process stop = Process.Start(StartInfo("--session_name", session, "--terminate_existing_session")) ?? throw new InvalidOperationException("Kayıt durdurma başlatılamadı.");
            var stopOut = stop.StandardOutput.ReadToEndAsync(); var stopErr = stop.StandardError.ReadToEndAsync();
            // WaitAsync throws TimeoutException after 15 seconds instead of waiting for ever,
            // while the reads started just before drain the stop process's pipes.
            await stop.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
            Task[] tasks = [stopOut, stopErr]; await Task.WhenAll(tasks);
            if (stop.ExitCode != 0) { string error = await stopErr; throw new InvalidOperationException("Kayıt durdurma başarısız: " + error); }
            await capture.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
        // A capture that ended by itself, through --timed or the target's exit, comes straight
        // here and is judged the same way.
        string errors = stderr is null ? "" : await stderr!;
        if (stdout is not null) await stdout;
        int code = capture.ExitCode;
        if (code != 0 || !File.Exists(OutputPath) || new FileInfo(OutputPath).Length == 0)
            throw new InvalidOperationException($"FPS kaydı tamamlanmadı. Çıkış kodu: {code} {errors}");
        return $"Kayıt tamamlandı: {OutputPath}\r\nCSV analizi için FPS CSV düğmesini kullanın.";
    }
    /// <summary>
    /// A recording still running is ended with its owner, not left to its five-minute limit.
    /// </summary>
    public void Dispose()
    {
        try { if (IsRunning) capture!.Kill(); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        capture?.Dispose();
    }
}
