/*
 * Routes command-line switches to the program's entry points and holds an isolated self-test
 * suite. Main first applies the packaged-build restriction and EarlyGate, then matches a switch
 * together with its exact argument count. Most diagnostic and test commands write a report or JSON
 * file to a path argument and turn the outcome into an exit code. A call that passes the gates and
 * matches no switch opens the modern UI. SelfTest creates a scratch directory beside its report,
 * runs CSV-metric, cleanup, ACL, startup, Game Mode and pending-review fixtures in sequence, and
 * writes one PASS, SKIP or FAIL line per check.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace PCOptimizer;

internal static class Program
{
    /// <summary>
    /// The WinForms paths below (ProForm, MainForm, the GPU dialog and ModernUi) run on this
    /// thread, which needs the single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // In a restricted package, only a first argument that AllowedPackagedCommand accepts may
        // run. Anything else exits with 13 before EarlyGate or any handler runs. An empty argument
        // list skips this check and falls through to the UI.
        if (PackageSafety.Restricted && args.Length > 0 && !PackageSafety.AllowedPackagedCommand(args[0])) return 13;
        // EarlyGate returns a code only when the command must be blocked, and null lets dispatch
        // continue. It runs before every switch below, so a blocked command never starts its
        // handler.
        if (EarlyGate(args) is { } gate) return gate;

        // Every switch is matched together with its exact argument count. A known switch with the
        // wrong count is not rejected: it drops through to ModernUi.Run at the end of Main.
        if (args.Length == 3 && args[0] == "--setup-drivers")
            return ElevatedDriverJob.Child(args[1], args[2]);
        if (args.Length == 2 && args[0] == "--msix-policy-check") return PackageSafety.PolicyCheck(args[1]);
        if (args.Length == 2 && args[0] == "--msix-probe") return PackageSafety.Probe(args[1]);
        // The async supervisor and worker are run to completion on this thread. GetResult rethrows
        // a failure directly instead of wrapping it in an AggregateException, and it is not caught
        // here.
        if (args.Length == 2 && args[0] == "--physical-supervisor")
            return PhysicalGpuProcess.Supervisor(args[1]).GetAwaiter().GetResult();
        if (args.Length == 2 && args[0] == "--physical-action")
            return PhysicalGpuProcess.Worker(args[1]).GetAwaiter().GetResult();
        if (args.Length == 2 && args[0] == "--audit-ui-smoke")
        {
            try {
                // The WinForms application configuration has to be set up before ProForm builds
                // any control. On failure, the exception text becomes the report and the exit code
                // is 1.
                ApplicationConfiguration.Initialize();
                File.WriteAllText(args[1], ProForm.AuditSmoke());
                return 0;
            } catch (Exception ex) { File.WriteAllText(args[1], "FAIL: " + ex); return 1; }
        }
        if (args.Length == 2 && args[0] == "--acceptance-en")
        {
            try {
                // English output is forced by clearing Words.Tr before the run, and the report
                // goes through TechnicalLanguage.Text before it is written.
                Words.Tr = false;
                string report = Acceptance.RunAsync().GetAwaiter().GetResult();
                File.WriteAllText(args[1], TechnicalLanguage.Text(report));
                // BlockChanges and BlockFps are read only after RunAsync has finished. If either
                // is set, the exit code is 1 even though a full report was written.
                return Acceptance.BlockChanges || Acceptance.BlockFps ? 1 : 0;
            } catch (Exception ex) { File.WriteAllText(args[1], TechnicalLanguage.Error(ex)); return 1; }
        }
        if (args.Length == 2 && args[0] == "--physical-ui-smoke")
        {
            try {
                ApplicationConfiguration.Initialize();
                File.WriteAllText(args[1], PhysicalGpuDialog.Smoke());
                return 0;
            } catch (Exception ex) { File.WriteAllText(args[1], "FAIL: " + ex); return 1; }
        }
        if (args.Length == 4 && args[0] == "--physical-probe")
        {
            try
            {
                // Probe gets the two middle arguments and Save writes its result to the fourth.
                // Any failure exits with 2 and writes nothing.
                PhysicalGpuValidation.Save(args[3], PhysicalGpuValidation.Probe(args[1], args[2]));
                return 0;
            }
            catch
            {
                return 2;
            }
        }
        if (args.Length == 2 && args[0] == "--gpu-json")
        {
            try
            {
                // Adapter data goes out as indented JSON. On failure only the exception message is
                // serialized, as an error object, so the output file is JSON in both cases.
                File.WriteAllText(args[1], JsonSerializer.Serialize(GpuAdapters.Inspect(), new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(args[1], JsonSerializer.Serialize(new { error = ex.Message }));
                return 1;
            }
        }
        if (args.Length == 5 && args[0] == "--gpu-setting-read")
        {
            try
            {
                // The backend is chosen by vendor name. For NVIDIA the third argument is parsed as
                // invariant hexadecimal, so "1A" becomes 26. A malformed value, or any other
                // vendor, throws and lands in the catch below.
                IGpuSettingBackend backend = args[1] switch
                {
                    "NVIDIA" => new NvidiaGameSettings(args[2], uint.Parse(args[3], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)),
                    "AMD" => new AmdDeviceSettings(args[2], args[3]),
                    _ => throw new NotSupportedException("Unsupported setting reader")
                };
                GpuSettingState state = backend.ReadFresh();
                // The with expression copies the record with Context replaced by "SHA256:" plus
                // the uppercase hex digest of its UTF-8 bytes. The written JSON therefore carries
                // a fingerprint of the context, not the text itself.
                File.WriteAllText(args[4], JsonSerializer.Serialize(state with { Context = "SHA256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(state.Context))) }, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            catch (Exception ex)
            {
                // Failures are written as a fixed state label with the exception type name and a
                // message passed through DataPaths.Mask, and they exit with 2 rather than 1.
                File.WriteAllText(args[4], JsonSerializer.Serialize(new { state = "NOT_TESTED_OR_UNSUPPORTED", kind = ex.GetType().Name, message = DataPaths.Mask(ex.Message) }));
                return 2;
            }
        }
        if (args.Length == 2 && args[0] == "--check-csv")
        {
            try
            {
                // A CSV counts as usable only with at least 10 accepted samples, so 9 gives exit
                // code 1. Any parse exception, including a request to choose a group, also gives
                // 1.
                return Engine.ParseCsv(args[1]).Samples >= 10 ? 0 : 1;
            }
            catch
            {
                return 1;
            }
        }
        if (args.Length == 3 && args[0] == "--csv-inspect")
        {
            try {
                var results = new List<object>();
                // A plain parse is tried first. When the file mixes streams, ParseCsv throws
                // CsvGroupChoiceException, and each offered group is then parsed by its key.
                try { results.Add(Engine.ParseCsv(args[1])); }
                catch (CsvGroupChoiceException choice) {
                    // A group that fails with InvalidDataException is recorded as a group/error
                    // object, so the other groups still appear. Any other exception ends the
                    // command with a plain ERROR text file instead of JSON.
                    foreach (var group in choice.Groups)
                        try { results.Add(Engine.ParseCsv(args[1], group.Key)); }
                        catch (InvalidDataException ex) { results.Add(new { group = group.Key, error = ex.Message }); }
                }
                // The list can mix statistics objects and error objects, and it is serialized as
                // one indented UTF-8 JSON array.
                File.WriteAllText(args[2], JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
                return 0;
            } catch (Exception ex) { File.WriteAllText(args[2], "ERROR: " + ex.Message, Encoding.UTF8); return 1; }
        }
        if (args.Length == 2 && args[0] == "--inventory")
        {
            try
            {
                // Inventory text is written as UTF-8. On failure nothing is written and the exit
                // code is 1.
                File.WriteAllText(args[1], Engine.Inventory(), Encoding.UTF8);
                return 0;
            }
            catch
            {
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--self-test")
            return SelfTest(args[1]);
        if (args.Length == 2 && args[0] == "--acceptance-test")
        {
            try
            {
                string report = Acceptance.RunAsync().GetAwaiter().GetResult();
                // This is the same run as --acceptance-en, but it keeps the current language
                // setting and writes the report without TechnicalLanguage.Text.
                File.WriteAllText(args[1], report, Encoding.UTF8);
                return Acceptance.BlockChanges || Acceptance.BlockFps ? 1 : 0;
            }
            catch (Exception ex) { File.WriteAllText(args[1], "FAIL: " + ex, Encoding.UTF8); return 1; }
        }
        if (args.Length == 2 && args[0] == "--verify-authenticode")
        {
            // Only a successful validation gives 0. A false result and any exception both give 1.
            try { return Authenticode.Valid(args[1]) ? 0 : 1; }
            catch { return 1; }
        }
        if (args.Length == 4 && args[0] == "--junction-test")
        {
            try
            {
                // args[1] is the directory to preview, args[2] the junction inside it, and args[3]
                // the report path.
                var temp = Path.GetFullPath(args[1]);
                var junction = Path.GetFullPath(args[2]);
                // The target has to be a real reparse point. Otherwise the checks below would pass
                // without exercising junction handling at all.
                if ((File.GetAttributes(junction) & FileAttributes.ReparsePoint) == 0)
                    throw new Exception("Test hedefi junction değil.");
                bool rejected = false;
                // ValidateRoot is expected to refuse the junction with InvalidOperationException.
                // Any other exception type is not caught here and ends up as FAIL in the outer
                // catch.
                try { SafeCleanup.ValidateRoot(junction); }
                catch (InvalidOperationException) { rejected = true; }
                if (!rejected) throw new Exception("Junction kökü reddedilmedi.");
                // The separator is appended before the prefix match so that only entries inside
                // the junction count. A sibling whose name merely begins with the junction's name
                // does not match.
                if (SafeCleanup.Preview(temp, DateTime.UtcNow, 7).Any(x => x.Path.StartsWith(junction + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    throw new Exception("Junction takip edildi.");
                File.WriteAllText(args[3], "PASS: junction kökü reddedildi; önizleme junction içeriğini takip etmedi.");
                return 0;
            }
            catch (Exception ex) { File.WriteAllText(args[3], "FAIL: " + ex); return 1; }
        }

        if (args.Length == 1 && args[0] == "--classic-ui")
        {
            ApplicationConfiguration.Initialize();
            // Application.Run blocks until ProForm closes, and the exit code is 0 however the form
            // ends.
            Application.Run(new ProForm());
            return 0;
        }
        if (args.Length == 2 && args[0] == "--ui-smoke")
        {
            try
            {
                ApplicationConfiguration.Initialize();
                using var form = new MainForm();
                form.CreateControl();
                // Single requires exactly one FlowLayoutPanel directly on the form. None, or more
                // than one, throws and produces FAIL.
                var panel = form.Controls.OfType<FlowLayoutPanel>().Single();
                var names = panel.Controls.OfType<Button>().Select(x => x.Text).ToArray();
                // Every listed caption must be present among the panel's buttons. Extra buttons
                // are allowed, and matching is exact and case-sensitive.
                if (new[] { "Sistemimi Analiz Et", "Otomatik Optimize Et", "PC Temizle", "Disk Bakımı (Analiz)", "Oyun Performansı", "İşlemleri Geri Al", "FPS Kaydı Başlat", "FPS Kaydını Durdur", "Önce/Sonra Raporu", "Raporlar / Günlükler" }.Any(x => !names.Contains(x)))
                    throw new Exception("Bir veya daha fazla kontrol eksik.");
                File.WriteAllText(args[1], "PASS: Form ve temel kontroller oluşturuldu.");
                return 0;
            }
            catch (Exception ex) { File.WriteAllText(args[1], "FAIL: " + ex); return 1; }
        }
        if (args.Length == 2 && args[0] == "--telemetry-read")
        {
            // On failure only the exception type name is written, not its message.
            try { File.WriteAllText(args[1], NvidiaTelemetry.Describe()); return 0; }
            catch (Exception ex) { File.WriteAllText(args[1], ex.GetType().Name); return 1; }
        }
        // One test runner handles all three switches: it runs in full, or is limited to the shader
        // or free fixtures through its optional flags.
        if (args.Length == 2 && args[0] == "--ui-redesign-test") return PCOptimizer.Presentation.UiRedesignTests.Run(args[1]);
        if (args.Length == 2 && args[0] == "--ui-shader-fixture") return PCOptimizer.Presentation.UiRedesignTests.Run(args[1], shaderOnly: true);
        if (args.Length == 2 && args[0] == "--ui-free-fixture") return PCOptimizer.Presentation.UiRedesignTests.Run(args[1], freeOnly: true);
        // Reached with no arguments at all, or with arguments that no branch above matched.
        return PCOptimizer.Presentation.ModernUi.Run();
    }

    /// <summary>
    /// Returns an exit code that stops Main, or null to continue. The two acceptance switches need
    /// the user agreement. Risky commands check RiskyFeatures.Enabled first and the agreement
    /// second, so a disabled feature reports ExitDisabled even when the agreement is also missing.
    /// </summary>
    internal static int? EarlyGate(string[] args) {
        // The is pattern binds tighter than &&, so this reads: the first argument is either
        // acceptance switch, and the agreement has not been accepted.
        if (args.Length > 0 && args[0] is "--acceptance-test" or "--acceptance-en" && !UserAgreement.IsAccepted()) return UserAgreement.ExitRequired;
        if (args.Length > 0 && RiskyFeatures.IsRiskyCommand(args[0])) {
            if (!RiskyFeatures.Enabled) return RiskyFeatures.ExitDisabled;
            if (!UserAgreement.IsAccepted()) return UserAgreement.ExitRequired;
        }
        return null;
    }

    /// <summary>
    /// Returns 0 when every check passed or was skipped, and 1 when any check threw. Checks run in
    /// order, so a failure stops the rest, and the report ends with the exception that stopped it.
    /// </summary>
    internal static int SelfTest(string reportPath)
    {
        var lines = new List<string>();
        // The scratch directory sits beside the report and is named with a dashless GUID so that
        // parallel runs don't collide. It is removed non-recursively at the end, so every fixture
        // block below has to delete its own files.
        var temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(reportPath))!, "pcopt-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // This is set before any cleanup call and reset in the outer finally, so it is off
            // again even after a failed run.
            SafeCleanup.PermanentDeleteForFixtures = true;
            lines.Add("ENVIRONMENT: " + JsonSerializer.Serialize(CleanupAcceptance.EnvironmentEvidence(temp)));
            string file = Path.Combine(temp, "sample.csv");
            // 99 frames at 10 ms plus one at 20 ms give 1010 ms over 100 samples. That means an
            // average of 100 / 1.01 ≈ 99.01 FPS, a duration of 1.01 s and a 1% low of 1000 / 20 =
            // 50. All three percentiles are 10 ms, and the population deviation is sqrt((99·0.01 +
            // 98.01) / 100) ≈ 0.995.
            File.WriteAllLines(file, new[] { "Application,MsBetweenPresents" }.Concat(Enumerable.Repeat("game.exe,10", 99)).Concat(new[] { "game.exe,20" }));
            var stats = Engine.ParseCsv(file);
            if (stats.Samples != 100 || Math.Abs(stats.AverageFps - 99.01) > 0.01 || stats.LowOnePercent != 50 || stats.P50Ms != 10 || stats.P95Ms != 10 || stats.P99Ms != 10 || stats.DurationSeconds != 1.01 || Math.Abs(stats.StdDevMs - 0.995) > 0.001)
                throw new Exception("FPS/frametime metrics incorrect");
            lines.Add("PASS: average FPS, 1% low, frametime percentiles, duration and deviation");

            // The separator is a semicolon and the decimal mark a comma, so 16,667 must be read as
            // 16.667 ms per frame, about 60 FPS.
            File.WriteAllLines(file, new[] { "FrameTimeMs;Other" }.Concat(Enumerable.Repeat("16,667;x", 20)));
            stats = Engine.ParseCsv(file);
            if (Math.Abs(stats.AverageFps - 60) > 0.1) throw new Exception("Turkish decimal failed");
            lines.Add("PASS: Turkish decimal CSV");

            // Twenty valid frames plus one NaN: the bad row must be counted in Rejected and left
            // out of Samples, without failing the file.
            File.WriteAllLines(file, new[] { "MsBetweenPresents" }.Concat(Enumerable.Repeat("10", 20)).Concat(new[] { "NaN" }));
            stats = Engine.ParseCsv(file);
            if (stats.Samples != 20 || stats.Rejected != 1) throw new Exception("Single invalid frame was not counted");
            lines.Add("PASS: single invalid frame counted and skipped");

            // Three bad values (NaN, zero and negative) against 20 good ones must make ParseCsv
            // throw InvalidDataException. The case above shows a single bad row is tolerated.
            File.WriteAllLines(file, new[] { "MsBetweenPresents" }.Concat(Enumerable.Repeat("10", 20)).Concat(new[] { "NaN", "0", "-1" }));
            bool rejectedExcessiveInvalid = false;
            try { Engine.ParseCsv(file); }
            catch (InvalidDataException) { rejectedExcessiveInvalid = true; }
            if (!rejectedExcessiveInvalid) throw new Exception("Excess invalid frames accepted");
            lines.Add("PASS: excessive invalid frames rejected");

            // Two processes with 20 frames each must not be merged: ParseCsv has to throw
            // CsvGroupChoiceException with two groups. Parsing again with the game.exe key must
            // give 20 samples at exactly 100 FPS, untouched by the 20 ms rows.
            File.WriteAllLines(file, new[] { "Application,MsBetweenPresents" }
                .Concat(Enumerable.Repeat("game.exe,10", 20)).Concat(Enumerable.Repeat("other.exe,20", 20)));
            CsvGroupChoiceException? choice = null;
            try { Engine.ParseCsv(file); } catch (CsvGroupChoiceException ex) { choice = ex; }
            if (choice == null || choice.Groups.Count != 2) throw new Exception("Mixed process selection not requested");
            var selectedGroup = choice.Groups.Single(x => x.Key.Contains("game.exe", StringComparison.Ordinal));
            stats = Engine.ParseCsv(file, selectedGroup.Key);
            if (stats.Samples != 20 || stats.AverageFps != 100) throw new Exception("Selected group metrics incorrect");
            lines.Add("PASS: mixed streams require explicit selection and stay separate");

            // The application name holds a comma inside quotes. Getting all 20 samples shows the
            // quoted field was kept whole, leaving the frame column in place.
            File.WriteAllLines(file, new[] { "Application,MsBetweenPresents" }.Concat(Enumerable.Repeat("\"my, game.exe\",10", 20)));
            stats = Engine.ParseCsv(file);
            if (stats.Samples != 20) throw new Exception("Quoted CSV failed");
            lines.Add("PASS: quoted CSV fields");

            // One 60 ms frame among twenty 10 ms frames must be the only one counted as over 50
            // ms.
            File.WriteAllLines(file, new[] { "MsBetweenPresents" }.Concat(Enumerable.Repeat("10", 20)).Append("60"));
            stats = Engine.ParseCsv(file);
            if (stats.FramesOver50Ms != 1) throw new Exception("Stutter threshold count failed");
            lines.Add("PASS: 50 ms frame threshold");

            var clean = Path.Combine(temp, "cleanup");
            Directory.CreateDirectory(clean);
            // The checks below rely on this index order: 0 old, 1 locked, 2 changed, 3 recent, 4
            // keep.txt, 5 boundary, 6 zero.
            string[] cleanupFiles = new[] { "old.tmp", "locked.tmp", "changed.tmp", "recent.tmp", "keep.txt" }
                .Concat(new[] { "boundary.tmp", "zero.tmp" }).Select(x => Path.Combine(clean, x)).ToArray();
            try
            {
                foreach (var path in cleanupFiles) PrivateArtifactFile.WriteFixture(temp, path, "test");
                // old, locked and changed are aged 8 days, while recent and keep.txt keep their
                // fresh write times.
                foreach (var path in cleanupFiles.Take(3)) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-8));
                var cutoff = DateTime.UtcNow;
                // boundary sits exactly 7 days before the cutoff, and zero.tmp is rewritten empty
                // and aged 8 days. The preview must list 5 files (old, locked, changed, boundary
                // and zero), so the exact boundary and a zero-length file qualify.
                File.SetLastWriteTimeUtc(cleanupFiles[5], cutoff.AddDays(-7));
                PrivateArtifactFile.WriteFixture(temp, cleanupFiles[6], "");
                File.SetLastWriteTimeUtc(cleanupFiles[6], cutoff.AddDays(-8));
                var preview = SafeCleanup.Preview(clean, cutoff, 7);
                if (preview.Count != 5) throw new Exception("Cleanup preview cutoff or extension incorrect: " + preview.Count);
                // After the preview, changed.tmp gets a new write time and locked.tmp is held open
                // with FileShare.None. Execute must therefore recheck every candidate: 3 removed
                // (old, boundary, zero) and 2 skipped (locked, changed).
                File.SetLastWriteTimeUtc(cleanupFiles[2], DateTime.UtcNow);
                // The exclusive handle stays open for the whole Execute call, and leaving the
                // using block releases it before the later checks.
                using (var ownedLock = new FileStream(cleanupFiles[1], FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    var result = SafeCleanup.Execute(clean, preview, cutoff, CancellationToken.None, 7);
                    lines.Add("CLEANUP_DECISIONS: " + JsonSerializer.Serialize(result.Decisions));
                    // Decisions may be null, hence the empty fallback. Each decision that carries
                    // an Issue is added to the report, described in the current language.
                    foreach (var decision in result.Decisions ?? [])
                        if (decision.Issue != null) lines.Add(decision.File + " — " + decision.Issue.Describe(Words.Tr));
                    if (result.Removed != 3 || result.Skipped != 2 || File.Exists(cleanupFiles[0]) || File.Exists(cleanupFiles[5]) || File.Exists(cleanupFiles[6]) || !File.Exists(cleanupFiles[1]) || !File.Exists(cleanupFiles[2]))
                        throw new Exception($"Cleanup result unexpected: {result}; decisions=" + JsonSerializer.Serialize(result.Decisions));
                }
                if (!File.Exists(cleanupFiles[3]) || !File.Exists(cleanupFiles[4])) throw new Exception("Fresh or protected file deleted");
                lines.Add("PASS: cleanup exact seven-day boundary, empty file, lock, changed file and protected extension");

                // A token cancelled before Execute starts must yield Cancelled with nothing
                // removed, even though the fresh preview lists candidates.
                using var cts = new CancellationTokenSource();
                cts.Cancel();
                var cancelled = SafeCleanup.Execute(clean, SafeCleanup.Preview(clean, DateTime.UtcNow, 7), DateTime.UtcNow, cts.Token, 7);
                if (!cancelled.Cancelled || cancelled.Removed != 0) throw new Exception("Cleanup cancellation failed");
                lines.Add("PASS: cleanup cancellation");

                string outsideFile = Path.Combine(temp, "outside.tmp");
                PrivateArtifactFile.WriteFixture(temp, outsideFile, "protected");
                try {
                    var fi = new FileInfo(outsideFile);
                    // The candidate is built by hand with the file's real size and write time, so
                    // only the root check can reject it. Expected: 0 removed, 1 skipped, and the
                    // file still on disk.
                    var outside = new CleanItem(outsideFile, fi.Length, fi.LastWriteTimeUtc.Ticks);
                    var outsideResult = SafeCleanup.Execute(clean, new[] { outside }, DateTime.UtcNow);
                    if (outsideResult.Removed != 0 || outsideResult.Skipped != 1 || !File.Exists(outsideFile)) throw new Exception("Outside-root cleanup guard failed");
                    lines.Add("PASS: cleanup outside-root path rejected");
                }
                finally { File.Delete(outsideFile); }

                string link = Path.Combine(clean, "link.tmp");
                try {
                    // The link points at keep.txt, and Preview must leave the link itself out.
                    // Creating a symbolic link can be refused without the needed privilege, and
                    // that is recorded as SKIP rather than FAIL.
                    File.CreateSymbolicLink(link, cleanupFiles[4]);
                    try {
                        if (SafeCleanup.Preview(clean, DateTime.UtcNow, 7).Any(x => x.Path == link)) throw new Exception("Reparse point was included");
                        lines.Add("PASS: file symbolic link excluded");
                    }
                    finally { File.Delete(link); }
                } catch (UnauthorizedAccessException) { lines.Add("SKIP: symbolic link creation unavailable"); }
                  catch (IOException) { lines.Add("SKIP: symbolic link creation unavailable"); }
            }
            finally { foreach (var path in cleanupFiles) if (File.Exists(path)) File.Delete(path); Directory.Delete(clean); }

            var windowsTemp = Path.Combine(temp, "windows-temp-fixture");
            Directory.CreateDirectory(windowsTemp);
            // Files aged 13, 14 and 15 days against a 14-day window. Preview must list 2, so both
            // the exact 14-day file and the .temp extension qualify, and Execute must leave
            // thirteen.tmp in place.
            string[] tempFiles = { Path.Combine(windowsTemp, "thirteen.tmp"), Path.Combine(windowsTemp, "fourteen.tmp"), Path.Combine(windowsTemp, "fifteen.temp") };
            try {
                foreach (var path in tempFiles) PrivateArtifactFile.WriteFixture(temp, path, "fixture");
                var tempNow = DateTime.UtcNow;
                File.SetLastWriteTimeUtc(tempFiles[0], tempNow.AddDays(-13));
                File.SetLastWriteTimeUtc(tempFiles[1], tempNow.AddDays(-14));
                File.SetLastWriteTimeUtc(tempFiles[2], tempNow.AddDays(-15));
                var tempPreview = SafeCleanup.Preview(windowsTemp, tempNow, 14);
                if (tempPreview.Count != 2) throw new Exception("14-day preview boundary incorrect");
                var tempResult = SafeCleanup.Execute(windowsTemp, tempPreview, tempNow, CancellationToken.None, 14);
                lines.Add("CLEANUP_14DAY_DECISIONS: " + JsonSerializer.Serialize(tempResult.Decisions));
                if (tempResult.Removed != 2 || !File.Exists(tempFiles[0])) throw new Exception("14-day cleanup boundary incorrect: " + JsonSerializer.Serialize(tempResult.Decisions));
                lines.Add("PASS: optional Windows Temp 14-day policy on isolated fixture");
            } finally { foreach (var path in tempFiles) if (File.Exists(path)) File.Delete(path); Directory.Delete(windowsTemp); }

            // The file is aged 8 days so that the 7-day preview below includes it.
            string aclPath = Path.Combine(temp, "acl-test.tmp"); PrivateArtifactFile.WriteFixture(temp, aclPath, "acl fixture");
            File.SetLastWriteTimeUtc(aclPath, DateTime.UtcNow.AddDays(-8));
            var originalInfo = new FileInfo(aclPath);
            System.Security.AccessControl.FileSystemAccessRule? acl = null;
            bool acePlaced = false;
            try
            {
                var security = originalInfo.GetAccessControl();
                var identity = System.Security.Principal.WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("SID unavailable");
                // A deny-Delete rule for the current user's SID is added and then read back. The
                // test runs only if a matching deny entry is actually found; otherwise it is
                // recorded as SKIP.
                acl = new System.Security.AccessControl.FileSystemAccessRule(identity, System.Security.AccessControl.FileSystemRights.Delete, System.Security.AccessControl.AccessControlType.Deny);
                security.AddAccessRule(acl);
                originalInfo.SetAccessControl(security);
                acePlaced = true;
                var verifySecurity = originalInfo.GetAccessControl();
                // The two true arguments include explicit and inherited rules. Asking for
                // SecurityIdentifier as the target type makes the IdentityReference comparable
                // with identity.
                bool exactDenyRead = verifySecurity.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
                    .OfType<System.Security.AccessControl.FileSystemAccessRule>()
                    .Any(r => r.AccessControlType == System.Security.AccessControl.AccessControlType.Deny && r.IdentityReference.Equals(identity) && (r.FileSystemRights & System.Security.AccessControl.FileSystemRights.Delete) != 0);
                if (!exactDenyRead)
                {
                    lines.Add("SKIP: file ACL denial could not be established");
                }
                else
                {
                // Preview covers the whole scratch root, so its result is filtered down to the ACL
                // file. Execute must skip that file (0 removed, 1 skipped) and leave it on disk.
                var acaCandidates = SafeCleanup.Preview(temp, DateTime.UtcNow, 7).Where(x => x.Path == aclPath).ToArray();
                if (acaCandidates.Length != 1) throw new Exception("ACL test candidate missing");
                var denied = SafeCleanup.Execute(temp, acaCandidates, DateTime.UtcNow);
                if (denied.Removed != 0 || denied.Skipped != 1 || !File.Exists(aclPath))
                    throw new Exception("Denied file deletion was not skipped: " + denied + "; exists=" + File.Exists(aclPath));
                lines.Add("PASS: delete-denied file skipped");
                }
            }
            catch (UnauthorizedAccessException) { lines.Add("SKIP: file ACL modification unavailable"); }
            catch (PlatformNotSupportedException) { lines.Add("SKIP: file ACL modification unsupported"); }
            finally
            {
                // The deny rule is removed before the final File.Delete so that the fixture can be
                // deleted. acePlaced keeps this from touching an ACL that was never changed.
                if (acePlaced && acl != null && File.Exists(aclPath))
                {
                    var restore = originalInfo.GetAccessControl(); restore.RemoveAccessRuleSpecific(acl); originalInfo.SetAccessControl(restore);
                }
                if (File.Exists(aclPath)) File.Delete(aclPath);
            }

            string backupDir = Path.Combine(temp, "backups");
            var startup = new MockStartupStore();
            var test = new StartupEntry("Steam", "example.exe", RegistryValueKind.String);
            // The startup checks share this entry and the fixed machine and SID strings, which the
            // manager receives with every call.
            startup.Write(test);
            try
            {
                // Disable must answer with the Uygulandı prefix and remove the entry. A second
                // Disable must answer Atlandı, and Restore must put back an entry equal to the
                // original with a Geri alındı line.
                if (!StartupManager.Disable(startup, backupDir, test, "test-machine", "test-sid").StartsWith("Uygulandı") || startup.Read(test.Name) != null)
                    throw new Exception("Startup disable failed");
                if (!StartupManager.Disable(startup, backupDir, test, "test-machine", "test-sid").StartsWith("Atlandı"))
                    throw new Exception("Startup idempotence failed");
                var restored = StartupManager.Restore(startup, backupDir, "test-machine", "test-sid");
                if (startup.Read(test.Name) != test || !restored.Any(x => x.StartsWith("Geri alındı")))
                    throw new Exception("Startup restore failed");
                lines.Add("PASS: mocked startup apply, idempotence, restore");
                // Conflict case: after a fresh Disable, the entry is rewritten with another
                // command. Restore must report Atlandı and keep the changed entry instead of
                // writing the backup over it.
                StartupManager.Disable(startup, backupDir, test, "test-machine", "test-sid");
                var changed = test with { Command = "other.exe" }; startup.Write(changed);
                var conflict = StartupManager.Restore(startup, backupDir, "test-machine", "test-sid");
                if (startup.Read(test.Name) != changed || !conflict.Any(x => x.StartsWith("Atlandı")))
                    throw new Exception("Startup conflict overwritten");
                lines.Add("PASS: mocked startup conflict preserved");
            }
            finally { if (Directory.Exists(backupDir)) { foreach (var backupFile in Directory.EnumerateFiles(backupDir)) File.Delete(backupFile); Directory.Delete(backupDir); } }

            // FailAfterDelete makes Disable throw IOException after removing the entry. The entry
            // must be back, Restore must find nothing, no .json backup may remain, and exactly one
            // *.rolledback-* archive must exist. With the flag cleared, Disable must succeed
            // again.
            var failedStartupDir = Path.Combine(temp, "failed-backups"); startup = new MockStartupStore { FailAfterDelete = true };
            startup.Write(test);
            try
            {
                bool failed = false;
                try { StartupManager.Disable(startup, failedStartupDir, test, "test-machine", "test-sid"); }
                catch (IOException) { failed = true; }
                if (!failed || startup.Read(test.Name) != test) throw new Exception("Startup failure recovery failed");
                if (StartupManager.Restore(startup, failedStartupDir, "test-machine", "test-sid").Count != 0 || Directory.EnumerateFiles(failedStartupDir, "*.json").Any() || Directory.GetFiles(failedStartupDir, "*.rolledback-*").Length != 1)
                    throw new Exception("Verified-rollback startup backup not archived");
                startup.FailAfterDelete = false;
                if (!StartupManager.Disable(startup, failedStartupDir, test, "test-machine", "test-sid").StartsWith("Uygulandı") || startup.Read(test.Name) != null)
                    throw new Exception("Next disable blocked");
                lines.Add("PASS: mocked failure recovery; verified rollback archives the prepared startup backup (unverified Prepared stays protected: RollbackFailureTests)");
            }
            finally { if (Directory.Exists(failedStartupDir)) { foreach (var backupFile in Directory.EnumerateFiles(failedStartupDir)) File.Delete(backupFile); Directory.Delete(failedStartupDir); } }

            // Game Mode state is a tuple, (true, 0) before Apply and (true, 1) after. A second
            // Apply must answer with the Zaten prefix, and Restore must return the state to (true,
            // 0).
            var game = new MockGameStore { State = (true, 0) };
            // The game.json* pattern in the finally also removes any archived copies written
            // beside the backup file.
            var gameBackup = Path.Combine(temp, "game.json");
            try
            {
                if (!GameModeManager.Apply(game, gameBackup, "machine", "sid").StartsWith("Uygulandı") || game.State is not (true, 1))
                    throw new Exception("Game Mode apply failed");
                if (!GameModeManager.Apply(game, gameBackup, "machine", "sid").StartsWith("Zaten"))
                    throw new Exception("Game Mode idempotence failed");
                if (!GameModeManager.Restore(game, gameBackup, "machine", "sid").StartsWith("Geri alındı") || game.State is not (true, 0))
                    throw new Exception("Game Mode restore failed");
                lines.Add("PASS: mocked Game Mode apply, idempotence and restore");
                // After Apply, the state is set back to (true, 0) outside the manager, so it no
                // longer matches the applied value. Restore must report Atlandı and leave the
                // state alone.
                GameModeManager.Apply(game, gameBackup, "machine", "sid"); game.State = (true, 0);
                if (!GameModeManager.Restore(game, gameBackup, "machine", "sid").StartsWith("Atlandı") || game.State is not (true, 0))
                    throw new Exception("Game Mode conflict overwritten");
                lines.Add("PASS: mocked Game Mode conflict preserved");
            }
            finally { foreach (var path in Directory.EnumerateFiles(temp, "game.json*")) File.Delete(path); }

            // FailAfterWrite makes Apply throw IOException after writing. The state must be rolled
            // back to (true, 0), the backup file gone and one game-error.json.rolledback-* archive
            // present. After that, a normal Apply must succeed.
            game = new MockGameStore { State = (true, 0), FailAfterWrite = true };
            gameBackup = Path.Combine(temp, "game-error.json");
            try
            {
                bool failed = false;
                try { GameModeManager.Apply(game, gameBackup, "machine", "sid"); }
                catch (IOException) { failed = true; }
                if (!failed || game.State is not (true, 0)) throw new Exception("Game Mode failure recovery failed");
                if (File.Exists(gameBackup) || Directory.GetFiles(temp, "game-error.json.rolledback-*").Length != 1)
                    throw new Exception("Verified-rollback Game Mode backup not archived");
                game.FailAfterWrite = false;
                if (!GameModeManager.Apply(game, gameBackup, "machine", "sid").StartsWith("Uygulandı"))
                    throw new Exception("Next Game Mode apply blocked");
                lines.Add("PASS: mocked Game Mode failure recovery; verified rollback archives the prepared backup");
            }
            finally { foreach (var path in Directory.EnumerateFiles(temp, "game-error.json*")) File.Delete(path); }

            var reviewGameBackup = Path.Combine(temp, "review-game.json");
            // A Prepared backup records 0 as the value before and 1 as the applied value. With the
            // live state at 1, the review must keep both the file and the state. With the state at
            // 0, the backup matches the prior value and must be archived away.
            var gameBackupData = new GameBackup("machine", "sid", true, 0, 1, DateTimeOffset.UtcNow.ToString("O"), "Prepared");
            try
            {
                PrivateArtifactFile.WriteFixture(temp, reviewGameBackup, JsonSerializer.Serialize(gameBackupData));
                game = new MockGameStore { State = (true, 1) };
                PendingRecovery.ReviewGame(game, reviewGameBackup, "machine", "sid");
                if (!File.Exists(reviewGameBackup) || game.State is not (true, 1)) throw new Exception("Ambiguous Game Mode recovery changed state");
                game.State = (true, 0);
                PendingRecovery.ReviewGame(game, reviewGameBackup, "machine", "sid");
                if (File.Exists(reviewGameBackup) || game.State is not (true, 0)) throw new Exception("Matching Game Mode review failed");
                lines.Add("PASS: prepared Game Mode review preserves conflicts and archives matching state");
            }
            finally { foreach (var path in Directory.EnumerateFiles(temp, "review-game.json*")) File.Delete(path); }

            var reviewStartupDir = Path.Combine(temp, "review-startup"); Directory.CreateDirectory(reviewStartupDir);
            // BackupPath gives the name the manager itself uses for this entry, so ReviewStartup
            // finds the file. With the store empty, the Prepared backup must stay. Once the store
            // holds the same entry, the backup must be archived and the entry left unchanged.
            var reviewStartupBackup = StartupManager.BackupPath(reviewStartupDir, test.Name);
            try
            {
                PrivateArtifactFile.WriteFixture(temp, reviewStartupBackup, JsonSerializer.Serialize(new StartupBackup("machine", "sid", test, "Prepared", DateTimeOffset.UtcNow.ToString("O"))));
                startup = new MockStartupStore();
                PendingRecovery.ReviewStartup(startup, reviewStartupBackup, reviewStartupDir, "machine", "sid");
                if (!File.Exists(reviewStartupBackup)) throw new Exception("Ambiguous startup backup was archived");
                startup.Write(test);
                PendingRecovery.ReviewStartup(startup, reviewStartupBackup, reviewStartupDir, "machine", "sid");
                if (File.Exists(reviewStartupBackup) || startup.Read(test.Name) != test) throw new Exception("Matching startup review failed");
                lines.Add("PASS: prepared startup review preserves conflicts and archives matching state");
            }
            finally { foreach (var path in Directory.EnumerateFiles(reviewStartupDir)) File.Delete(path); Directory.Delete(reviewStartupDir); }

            var reviewPowerBackup = Path.Combine(temp, "review-power.json");
            // ReviewPower reads the current plan through the delegate. If the current plan equals
            // the applied one, the Prepared backup must stay. If it equals the random previous
            // GUID, the backup must be archived.
            Guid previousPower = Guid.NewGuid();
            Guid appliedPower = new("381b4222-f694-41f0-9685-ff5bb260df2e");
            try
            {
                PrivateArtifactFile.WriteFixture(temp, reviewPowerBackup, JsonSerializer.Serialize(new PowerPlan.PowerBackup("machine", "sid", previousPower, appliedPower, "Prepared", DateTimeOffset.UtcNow.ToString("O"))));
                PendingRecovery.ReviewPower(() => appliedPower, reviewPowerBackup, "machine", "sid");
                if (!File.Exists(reviewPowerBackup)) throw new Exception("Ambiguous power backup was archived");
                PendingRecovery.ReviewPower(() => previousPower, reviewPowerBackup, "machine", "sid");
                if (File.Exists(reviewPowerBackup)) throw new Exception("Matching power review failed");
                lines.Add("PASS: prepared power review preserves conflicts and archives matching state");
            }
            finally { foreach (var path in Directory.EnumerateFiles(temp, "review-power.json*")) File.Delete(path); }

            // AllowedName must refuse both of these protected names.
            if (StartupManager.AllowedName("WindowsDefender") || StartupManager.AllowedName("Vanguard"))
                throw new Exception("Protected startup name accepted");
            lines.Add("PASS: protected startup names excluded");
            lines.Add("SKIP: production disk/power APIs are not invoked by isolated self-test; guard fixtures belong to regression tests.");
            // Production SafeCleanup execution proof (owned reversible artifacts only).
            string cleanupRoot = Path.Combine(temp, "reversible-fixtures");
            // CleanupAcceptance.Run writes its detailed results to a .cleanup.json sidecar next to
            // the report. Directory.Delete is non-recursive, so Run must leave cleanupRoot
            // existing and empty, or this throws and the run is reported as FAIL.
            int proof = CleanupAcceptance.Run(cleanupRoot, reportPath + ".cleanup.json");
            Directory.Delete(cleanupRoot);
            if (proof != 0) throw new Exception("Reversible cleanup fixtures failed: " + proof + "; inspect masked cleanup JSON sidecar");
            lines.Add("PASS: production cleanup pipeline file fixture suite; actual DPAPI/remove/restore/content proof; per-case scope in cleanup JSON; no real Temp changes");
            // The full list is written only after every check has finished. The catch below writes
            // the partial list plus the failure instead.
            File.WriteAllLines(reportPath, lines, Encoding.UTF8);
            return 0;
        }
        catch (Exception ex)
        {
            lines.Add("FAIL: " + ex);
            File.WriteAllLines(reportPath, lines, Encoding.UTF8);
            return 1;
        }
        finally
        {
            // This runs after both the success and the failure path. Directory.Delete(temp) is
            // non-recursive, so any file a check left behind makes it throw, and that exception
            // leaves SelfTest even though a report was already written.
            SafeCleanup.PermanentDeleteForFixtures = false;
            var fixtureFile = Path.Combine(temp, "sample.csv"); if (File.Exists(fixtureFile)) File.Delete(fixtureFile);
            Directory.Delete(temp);
        }
    }
}
