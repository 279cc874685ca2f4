/*
 * Runs a non-destructive acceptance pass and turns its results into session gates. RunAsync
 * collects pass, fail and skip lines from a read-only hardware inventory, a temp preview, the
 * isolated self tests, a round trip under a throwaway HKCU key, and a hash, signature and --help
 * check of the bundled PresentMon. It joins those lines into a report. Its results set
 * BlockChanges, BlockFps and ValidationReady. ValidateRealGameMode will not touch the real Game
 * Mode value until RunAsync has opened those gates, and a failure there closes them again for the
 * session.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PCOptimizer;

internal static class Acceptance
{
    /// <summary>
    /// Expected SHA-256 of the bundled tool; Convert.ToHexString returns upper-case hex, so the
    /// ordinal comparison can match this text.
    /// </summary>
    private const string PresentHash = "B2A706BC6AD475749E3B7E3409263AA1E6906D45BDCF993F6DBC0F660188F1AF";
    /// <summary>
    /// Process names without the .exe extension, as GetProcessesByName expects; they are checked in
    /// this order and the first running one wins.
    /// </summary>
    private static readonly string[] Games = ["VALORANT-Win64-Shipping", "cs2", "FortniteClient-Win64-Shipping", "r5apex", "RainbowSix", "League of Legends", "Overwatch", "eldenring", "GTA5"];
    /// <summary>
    /// These gates have private setters, so only this class changes them.
    /// </summary>
    internal static bool BlockChanges { get; private set; }
    internal static bool BlockFps { get; private set; }
    internal static bool ValidationReady { get; private set; }

    internal static async Task<string> RunAsync()
    {
        var lines = new List<string> { "FINAL ACCEPTANCE TEST — " + DateTimeOffset.Now.ToString("O"), "Kapsam: gerçek ayarlar değiştirilmez; yalnızca uygulamaya ait benzersiz HKCU test anahtarı ve test dosyaları kullanılır.", "Geçti = yalnızca açıklanan kapsam; atlandı veya bilinmiyor başarı değildir." };
        // Each run gets its own GUID-named folder, so self-test output and journals from different
        // runs never share files.
        string testFolder = Path.Combine(Engine.Root, "acceptance-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(testFolder);
        // Both gates start closed, so while a run is in progress anything reading them sees the
        // session as blocked.
        BlockChanges = true; BlockFps = true; ValidationReady = false;
        // The inventory must contain both the CPU model and RAM labels or the step fails; this
        // step feeds no gate.
        try { string hardware = Engine.Inventory(); lines.Add("BİLGİ — Donanım analizi (salt okunur):\r\n" + hardware); if (!hardware.Contains("CPU modeli:", StringComparison.Ordinal) || !hardware.Contains("RAM:", StringComparison.Ordinal)) throw new InvalidOperationException("Temel donanım alanları eksik."); lines.Add("GEÇTİ — Envanter üretildi; Bilinmiyor / Ölçülemedi alanları ayrıca doğrulanmış sayılmaz."); }
        catch (Exception ex) { lines.Add("BAŞARISIZ — Donanım: " + ex.Message); }
        // Only lists and sizes candidates; an exception is reported as skipped and affects no
        // gate.
        try { List<CleanItem> preview = SafeCleanup.Preview(SafeCleanup.UserTempRoot(), DateTime.UtcNow, 7); lines.Add($"GEÇTİ — Kullanıcı Temp salt okunur önizlemesi: {preview.Count} aday, {preview.Sum(x => x.Size)} bayt. Gerçek dosya silinmedi."); }
        catch (Exception ex) { lines.Add("ATLANDI — Kullanıcı Temp önizlemesi: " + ex.Message); }

        // These three flags are the only inputs to the gates computed below.
        bool selfOk = false, registryOk = false, toolOk = false;
        // SelfTest writes its case log to the given file and returns 0 on success; the log is
        // copied into the report either way.
        try { string cases = Path.Combine(testFolder, "otomatik-testler.txt"); int result = Program.SelfTest(cases); lines.Add((result == 0 ? "GEÇTİ" : "BAŞARISIZ") + " — İzole dosya/FPS/sahte geri alma testleri:\r\n" + File.ReadAllText(cases)); selfOk = result == 0; }
        catch (Exception ex) { lines.Add("BAŞARISIZ — İzole testler: " + ex); }
        // Access denied on the test key is reported as skipped, yet registryOk stays false, so
        // changes stay blocked.
        try { lines.Add("GEÇTİ — " + TestRegistry(testFolder)); registryOk = true; }
        catch (UnauthorizedAccessException ex) { lines.Add("ATLANDI — İzole HKCU test anahtarına izin verilmedi: " + ex.Message); }
        catch (Exception ex) { lines.Add("BAŞARISIZ — İzole HKCU yedek/geri alma: " + ex + (RollbackGuard.NoteOf(ex) is string note ? " " + note : "")); }

        // Changes open only when both isolated suites pass; for example, passing self tests with a
        // skipped registry test give BlockChanges true and ValidationReady false.
        BlockChanges = !(selfOk && registryOk);
        ValidationReady = !BlockChanges;
        string tool = Path.Combine(AppContext.BaseDirectory, "Tools", "PresentMon-2.6.0-x64.exe");
        // Checks run in order: exact hash, Authenticode signature, then a real --help launch; the
        // first one that throws stops the rest and leaves toolOk false.
        try { using (var stream = File.OpenRead(tool)) { string actual = Convert.ToHexString(SHA256.HashData(stream)); if (!actual.Equals(PresentHash, StringComparison.Ordinal)) throw new InvalidDataException("PresentMon özeti uyuşmuyor."); } if (!Authenticode.Valid(tool)) throw new InvalidDataException("PresentMon imzası doğrulanmadı."); string help = await TestHelp(tool); lines.Add("GEÇTİ — İmzalı PresentMon özeti, güven ve --help başlatma: " + help); toolOk = true; }
        catch (Exception ex) { lines.Add("BAŞARISIZ — PresentMon bileşeni: " + ex.Message); }
        // FPS capture needs a verified tool and passing self tests; the registry result plays no
        // part.
        BlockFps = !(toolOk && selfOk);

        int? liveProcess = null; string liveName = "";
        // Only the first match's id and name are kept; every returned Process is disposed in
        // finally, including the one whose id was copied.
        foreach (string name in Games) { Process[] match = Process.GetProcessesByName(name); try { if (match.Length > 0) { liveProcess = match[0].Id; liveName = name; break; } } finally { foreach (Process item in match) item.Dispose(); } }
        // Even with a detected game and a verified tool, live FPS is still reported as skipped;
        // detection only adds the game name.
        if (liveProcess is null) lines.Add("ATLANDI — Canlı oyun FPS: bilinen oyun süreci bulunamadı; oyun listesi tüm oyunları kapsamaz.");
        else if (!toolOk) lines.Add("ATLANDI — Canlı oyun FPS: PresentMon doğrulanamadı.");
        else lines.Add("ATLANDI — FPS kabul aşaması kapalı; canlı kayıt yalnızca kullanıcının FPS araçlarından açık isteğiyle başlar. Algılanan oyun: " + liveName);
        lines.Add("ATLANDI — Gerçek Game Mode, başlangıç ve güç ayarı uygulama/geri alma: gerçek ayarlar açık onay olmadan değiştirilmez. İzole anahtar testi gerçek Windows anahtarını veya güç API'sini doğrulamaz.");
        lines.Add("ATLANDI — Gerçek Windows Temp temizliği, temiz Windows VM ve önce/sonra oyun performansı bu testin kapsamında değildir. Silme geri alınamaz.");
        lines.Add("GÜVENLİK — Başarısız veya erişilemeyen kritik testte bu oturumda ayar değişikliği/temizlik veya FPS kaydı kapatılır; geri alma erişilebilir kalır. Eski teknik araçlarda adaylar varsayılan işaretsizdir; ana profilde yalnızca önerilen, geri alınabilir işlemler seçilidir. GPU yazma kapalı kalır. Kaynak kodunu veya gerçek ayarları otomatik onarma yapılmaz.");

        string technical = string.Join("\r\n\r\n", lines);
        string report = Engine.Report("FINAL ACCEPTANCE TEST — ayrıntılı kabul raporu", technical);
        return technical + "\r\n\r\nTürkçe HTML kabul raporu: " + report;
    }

    /// <summary>
    /// Performs one real apply and restore of Game Mode, and only when the acceptance gates are
    /// open.
    /// </summary>
    internal static string ValidateRealGameMode()
    {
        string result;
        try
        {
            if (!ValidationReady || BlockChanges) throw new InvalidOperationException("Önce kritik kabul testleri geçmelidir.");
            (bool ok, int? original) = Engine.ReadGameMode();
            // Proceeds only on a successful read of exactly 0; a failed read or any other value
            // skips without writing.
            if (!ok || original != 0)
            {
                result = "Atlandı: Game Mode açık veya durumu bilinmiyor; güvenli uygulama/geri alma denenmedi.";
            }
            else
            {
                string applied = Engine.Apply();
                // A result that does not start with the applied prefix is returned as is and does
                // not close the gates.
                if (!applied.StartsWith("Uygulandı", StringComparison.Ordinal))
                {
                    result = applied;
                }
                else
                {
                    string restored = Engine.Restore();
                    (bool restoredOk, int? restoredValue) = Engine.ReadGameMode();
                    // Restore must report success, and a fresh read must match the first read in
                    // both the flag and the value; otherwise the catch below handles it.
                    if (!restored.StartsWith("Geri alındı", StringComparison.Ordinal) || restoredOk != ok || restoredValue != original)
                        throw new IOException("Geri alma doğrulanamadı; mevcut yedek ve günlük korunuyor. " + restored);
                    result = "GEÇTİ — Game Mode gerçek Windows değerinde yedek, uygulama ve eski değere geri alma doğrulandı. Başlangıç, güç ve temizlik test edilmedi.";
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including the gate check at the top, closes the change gates for the
            // rest of the session.
            BlockChanges = true; ValidationReady = false;
            result = "BAŞARISIZ — Gerçek ayar doğrulaması: " + ex.Message + (RollbackGuard.NoteOf(ex) is string note ? " " + note : "") + ". Yedekleri ve günlüğü inceleyin; bu oturumda yeni değişiklikler kapatıldı.";
        }
        // A report is written for every outcome.
        string report = Engine.Report("Gerçek ayar doğrulaması", result);
        return result + "\r\nTürkçe HTML raporu: " + report;
    }

    /// <summary>
    /// Launches the tool with --help up to twice and returns on the first matching attempt; the
    /// last exception becomes the inner exception of the final error.
    /// </summary>
    private static async Task<string> TestHelp(string executable)
    {
        Exception? last = null;
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                using Process process = new() { StartInfo = new(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "--help" } } };
                if (!process.Start()) throw new IOException("PresentMon başlatılamadı.");
                // Both redirected streams are drained concurrently before waiting, so a full pipe
                // cannot stall the child while this method waits for it to exit.
                Task<string> output = process.StandardOutput.ReadToEndAsync(); Task<string> error = process.StandardError.ReadToEndAsync();
                // The wait is capped at 15 seconds; on timeout the process is killed on a
                // best-effort basis and the TimeoutException reaches the retry catch.
                try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15)); }
                catch (TimeoutException) { try { process.Kill(); } catch { } throw; }
                string combined = await output + "\n" + await error;
                int code = process.ExitCode;
                // Exit codes 0 and 1 are both accepted; the combined output must contain the
                // version banner and the --process_id option.
                if (code is < 0 or > 1 || !combined.Contains("PresentMon 2.6.0", StringComparison.Ordinal) || !combined.Contains("--process_id", StringComparison.Ordinal))
                    throw new IOException("--help beklenen yanıtı vermedi; çıkış kodu: " + process.ExitCode);
                return "beklenen yardım içeriği; çıkış kodu " + process.ExitCode + ", deneme " + attempt;
            }
            catch (Exception ex) { last = ex; }
        }
        throw new InvalidOperationException("--help iki kez başarısız oldu; güvenli yeniden deneme dışında onarım yapılmadı.", last);
    }

    /// <summary>
    /// Exercises GameModeManager and StartupManager through stores bound to a freshly named HKCU
    /// subkey, so the real locations are not touched; any failed step throws IOException.
    /// </summary>
    private static string TestRegistry(string folder)
    {
        // created is set only after CreateSubKey succeeds, so the finally deletes only a key this
        // call made, ignoring one that is already gone.
        string name = "Software\\PCOptimizerAcceptance-" + Guid.NewGuid().ToString("N"); bool created = false;
        try
        {
            // A null key is raised as UnauthorizedAccessException, which RunAsync reports as
            // skipped; the seeded Game value 0 is the before-state the managers back up.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(name, true) ?? throw new UnauthorizedAccessException("Test anahtarı oluşturulamadı.")) { created = true; key.SetValue("Game", 0, Microsoft.Win32.RegistryValueKind.DWord); }
            IGameStore game = new TestGameStore(name); string gameLog = Path.Combine(folder, "game-test.json");
            // Apply must report success, leave Game at 1 and create its journal file; Restore must
            // then bring Game back to 0.
            if (GameModeManager.Apply(game, gameLog, "test-machine", "test-sid").StartsWith("Uygulandı", StringComparison.Ordinal)) { var (ok, value) = game.Read(); if (!ok || value != 1 || !File.Exists(gameLog)) throw new IOException("Game Mode test yazımı/yedeği başarısız."); }
            else throw new IOException("Game Mode test yazımı/yedeği başarısız.");
            if (!GameModeManager.Restore(game, gameLog, "test-machine", "test-sid").StartsWith("Geri alındı", StringComparison.Ordinal)) throw new IOException("Game Mode test geri alma başarısız."); { var (ok, value) = game.Read(); if (!ok || value != 0) throw new IOException("Game Mode test geri alma başarısız."); }

            // A dummy Steam entry is seeded so Disable has a value to back up and remove.
            IStartupStore startupStore = new TestStartupStore(name); var startup = new StartupEntry("Steam", "test-only.exe", Microsoft.Win32.RegistryValueKind.String); startupStore.Write(startup);
            string startupLog = Path.Combine(folder, "startup-test");
            if (!StartupManager.Disable(startupStore, startupLog, startup, "test-machine", "test-sid").StartsWith("Uygulandı", StringComparison.Ordinal) || startupStore.Read("Steam") is not null) throw new IOException("Başlangıç test yazımı başarısız.");
            var restored = StartupManager.Restore(startupStore, startupLog, "test-machine", "test-sid");
            // The read-back must equal the seeded entry, and at least one restore message must
            // start with the restored prefix.
            if (startupStore.Read("Steam") != startup || !restored.Any(x => x.StartsWith("Geri alındı", StringComparison.Ordinal))) throw new IOException("Başlangıç test geri alma başarısız.");
            return "Benzersiz izole HKCU anahtarında Game Mode ve başlangıç yöneticilerinin yedek, uygulama, geri alma ve yeniden okuması.";
        }
        finally { if (created) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(name, false); }
    }

    /// <summary>
    /// Reads return (false, null) when Game is missing or not an int; each method throws
    /// IOException if the test key is gone.
    /// </summary>
    private sealed class TestGameStore(string path) : IGameStore
    {
        public (bool, int?) Read() { using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path) ?? throw new IOException("Test anahtarı yok."); return key.GetValue("Game") is int value ? (true, value) : (false, null); }
        public void Write(int value) { using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true) ?? throw new IOException("Test anahtarı yok."); key.SetValue("Game", value, Microsoft.Win32.RegistryValueKind.DWord); }
        public void Remove() { using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true) ?? throw new IOException("Test anahtarı yok."); key.DeleteValue("Game", false); }
    }

    private sealed class TestStartupStore(string path) : IStartupStore
    {
        /// <summary>
        /// DoNotExpandEnvironmentNames returns ExpandString commands unexpanded, so a read-back can
        /// equal what was written; the kind comes from the key.
        /// </summary>
        public StartupEntry? Read(string name) { using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path) ?? throw new IOException("Test anahtarı yok."); return key.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) is string command ? new(name, command, key.GetValueKind(name)) : null; }
        public void Write(StartupEntry e) { using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true) ?? throw new IOException("Test anahtarı yok."); key.SetValue(e.Name, e.Command, e.Kind); }
        public void Delete(string name) { using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true) ?? throw new IOException("Test anahtarı yok."); key.DeleteValue(name, false); }
    }
}
