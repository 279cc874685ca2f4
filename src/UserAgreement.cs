/*
 * Gates changes behind a user agreement by keeping Turkish and English agreement text,
 * fingerprinting the contract version together with both texts, and storing an acceptance record
 * as a small JSON file. IsAccepted reads that file back and requires both the stored version and
 * the stored fingerprint to match the current ones, so any edit to either text or to
 * ContractVersion makes an earlier acceptance invalid. Record builds a new record, hands it to
 * PhysicalGpuValidation.Save and clears restore-only mode, while RequireAccepted turns a missing
 * or stale acceptance into an exception. RestoreOnly is process-wide static state shared by every
 * caller.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCOptimizer;

/// <summary>
/// All members are static, so the path override and the restore-only flag are shared by every
/// caller in the process.
/// </summary>
internal static class UserAgreement
{
    /// <summary>
    /// Compared exactly against the stored record and also hashed into Digest, so changing this
    /// string alone forces acceptance again even when neither text changes.
    /// </summary>
    internal const string ContractVersion = "2026-12-03.2";
    internal const int ExitRequired = 14;

    /// <summary>
    /// When non-null it replaces the default file location for both ReadRecord and Record, so a
    /// test that sets it reads and writes the same file.
    /// </summary>
    internal static string? StorePathOverride;
    /// <summary>
    /// Changed only by EnterRestoreOnly, LeaveRestoreOnlyForTests and a successful Record call.
    /// </summary>
    internal static bool RestoreOnly { get; private set; }

    // v1.58.11: kabul edilmediyse uygulama yalnız geri alma modunda açılır.
    internal static void EnterRestoreOnly() => RestoreOnly = true;
    /// <summary>
    /// Record also clears the flag, so this is needed only when a test wants the flag reset without
    /// writing a record.
    /// </summary>
    internal static void LeaveRestoreOnlyForTests() => RestoreOnly = false;

    // durum satırı için kısa metin
    internal static string RestoreOnlyNotice(bool tr) => tr
        ? "Yalnız geri alma kipi: sözleşmeyi kabul etmediniz. Önceki değişiklikleri geri alabilir ve destek özetini dışa aktarabilirsiniz; yeni hiçbir değişiklik başlamaz. Değişiklik yapmak için uygulamayı yeniden açıp sözleşmeyi kabul edin."
        : "Restore-only mode: you have not accepted the agreement. You can undo earlier changes and export the support summary; no new change can start. To make changes, reopen the app and accept the agreement.";

    /// <summary>
    /// Evaluated on every access, so a change to StorePathOverride takes effect on the next read or
    /// write.
    /// </summary>
    internal static string StorePath => StorePathOverride
        ?? Path.Combine(DataPaths.Root, "agreement.json");

    /// <summary>
    /// Each label helper returns Turkish when tr is true and English otherwise; the same flag
    /// selects the agreement body in Text.
    /// </summary>
    internal static string Title(bool tr) => tr
        ? "Kullanmadan önce okuyun" : "Read before you use";
    internal static string Accept(bool tr) => tr ? "Kabul ediyorum" : "I accept";
    internal static string Decline(bool tr) => tr
        ? "Kabul etmiyorum (yalnız geri alma)" : "I do not accept (restore only)";
    internal static string CheckLabel(bool tr) => tr
        ? "Yukarıdaki maddeleri okudum; önce yedek almam gerektiğini ve imzasız olduğunu anladım."
        : "I read the items above; I understand that I should back up first and that this build is unsigned.";

    /// <summary>
    /// Only one language is shown, but both texts feed Digest, so editing either one invalidates
    /// acceptance for users of both languages.
    /// </summary>
    internal static string Text(bool tr) => tr ? TextTr : TextEn;

    /// <summary>
    /// The exact characters of this literal, including its line breaks, are part of the digest
    /// input, so even whitespace edits force acceptance again.
    /// </summary>
    private const string TextTr = """
PC Optimizer Pro bu bilgisayarda Windows ayarlarını ve dosyaları değiştirebilir. Devam etmeden önce şunları bilmelisiniz:

1. Ne değişir: Seçtiğiniz profile göre Windows başlangıç girdileri, Windows Game Mode, güç modu, kullanıcı Temp klasöründeki eski .tmp/.temp dosyaları, adı açıkça belirtilen belgeli Windows tercihleri ve oyun başına Windows grafik tercihi (kullanıcı kayıt defteri). Ayrıca, siz seçerseniz (varsayılan seçili değildir) bilinen gölgelendirici (shader) önbelleği klasörlerinin içindeki tüm dosyalar YEDEKSİZ silinir ve GERİ ALINAMAZ; önbellek yeniden oluşur, ilk oyun açılışlarında kısa takılma olabilir, FPS artışı vaat edilmez. Oyun, Steam ya da oyun başlatıcısı açıkken bu adım çalışmaz; kilitli dosyalar atlanır. Siz seçerseniz ayrıca winget ile üçüncü taraf yazılımlar indirilip kurulur (Microsoft Visual C++/.NET/DirectX çalışma zamanları, Java 8, Steam, Discord, Riot Client + VALORANT/Riot Vanguard, Intel Driver & Support Assistant vb.). Her işlem önizlemede gösterilir ve siz onaylamadan başlamaz. Sürücü kurulumu, genel (tüm uygulamalar için) NVIDIA ayarı ve AMD ile diğer üretici ayarı yazma bu sürümde kapalıdır. NVIDIA kartta yalnız oyun başına, oyunun kendi mevcut NVIDIA profiline, her biri ayrı onayınızla ve geri alınabilir şekilde (en yüksek performans ya da kare sınırı) ayar yazılabilir; profil yoksa ya da paylaşımlıysa hiçbir şey yazılmaz.

2. Yedek ve geri alma sınırı: Yapılan değişiklikler günlüğe yazılır ve çoğu için önceki durum saklanır. Geri alma yalnız aynı Windows hesabında ve aynı kurulumda çalışır; başka bilgisayara, başka hesaba veya yeniden kurulumdan sonra taşınmaz. Yedekler siz silmeden silinmez; disk kotası dolarsa yeni temizlik atlanır. Kilitli veya sonradan değişmiş dosyalar geri alınamayabilir; sizin sonradan yaptığınız değişikliklerin üzerine yazılmaz. Gölgelendirici önbelleği temizliği geri alınamaz; önbellek yeniden oluşur.

3. Veri kaybı riski: Dosya temizliği (gölgelendirici önbelleği hariç) geri alınabilir şekilde tasarlanmıştır ancak elektrik kesintisi, disk hatası, yedek anahtarı kaybı veya Windows hesabının silinmesi durumunda dosyalar kurtarılamayabilir. Hiçbir yazılım veri kaybı olmayacağını garanti edemez.

4. Önce yedek alın: Devam etmeden önce önemli dosyalarınızı yedekleyin ve mümkünse bir Windows geri yükleme noktası oluşturun.

5. İmzasız yazılım: Bu sürüm bir yayıncı sertifikasıyla imzalı değildir. Windows SmartScreen veya antivirüs uyarı gösterebilir. Dosyayı yalnız aldığınız yerden indirin ve yayıncının verdiği SHA-256 özetiyle karşılaştırın.

6. Performans: Ölçülmüş bir performans veya FPS artışı vaat edilmez; sonuç donanımınıza ve kullanımınıza bağlıdır.

7. Gizlilik ve ağ: Kabulünüz ve işlem günlüğünüz yalnız bu bilgisayarda saklanır; kabul kaydı kişisel veri içermez ve internete gönderilmez. Uygulama kendisi telemetri göndermez. Ancak yazılım kurulumu özelliğini kullanırsanız winget ve yazılım üreticilerinin sunucularına bağlanılır ve bu bağlantılar onların gizlilik koşullarına tabidir; temel bakım özellikleri internet gerektirmez.

8. Haklarınız: Bu onay, kanundan doğan tüketici haklarınızı ve zorunlu yasal haklarınızı sınırlamaz. Tam lisans şartları, pakette bulunan EULA dosyalarında (EULA_TR.txt, EULA_EN.txt) yer alır.

9. Üçüncü taraf yazılım kurulumu: Kurulum ekranında seçtiğiniz her program için adı, winget kimliği ve notu kurmadan önce gösterilir. Onayladığınızda uygulamaya, bu programların lisans ve kullanım koşullarını SİZİN ADINIZA kabul etmesi için talimat vermiş olursunuz (winget bunları otomatik kabul eder; koşullar için: winget show --id <kimlik>); koşullara siz bağlı kalırsınız. Bu programlar üçüncü tarafa aittir; kurulumları bu uygulamayla geri alınmaz (Windows Ayarları > Uygulamalar). Riot Vanguard (çekirdek düzeyi hile önleme, yeniden başlatma ister) ve Intel Driver & Support Assistant varsayılan seçili değildir.

Kabul etmezseniz yalnız geri alma ve destek özeti ekranları açılır; hiçbir yeni değişiklik başlamaz. Sözleşme metni değişirse bu ekran yeniden gösterilir.
""";

    private const string TextEn = """
PC Optimizer Pro can change Windows settings and files on this computer. Before you continue, please know:

1. What changes: depending on the profile you choose, Windows startup entries, Windows Game Mode, the power mode, old .tmp/.temp files in your user Temp folder, the documented Windows preferences that are named explicitly, and the per-game Windows graphics preference (user registry). Also, if you choose it (not selected by default), ALL files inside known shader cache folders are deleted WITHOUT a backup and CANNOT be undone; the cache is rebuilt, a short stutter may occur on the first game launches, no FPS gain is promised. This step does not run while a game, Steam or a game launcher is open; locked files are skipped. If you choose, third-party software is also downloaded and installed through winget (Microsoft Visual C++/.NET/DirectX runtimes, Java 8, Steam, Discord, Riot Client + VALORANT/Riot Vanguard, Intel Driver & Support Assistant, etc.). Every action is shown in a preview and does not start until you confirm. Driver installation, global (all-apps) NVIDIA settings and AMD or other vendor setting writes are turned off in this build. On an NVIDIA card, only per-game settings (maximum performance or a frame cap) can be written, only into the game's own existing NVIDIA profile, each with your separate confirmation and reversible; if there is no profile or it is shared, nothing is written.

2. Backup and undo limits: changes are written to a log and, for most of them, the previous state is kept. Undo works only in the same Windows account and the same installation; it does not carry over to another computer, another account, or after a reinstall. Backups are not deleted until you delete them; if the disk quota is full, new cleanup is skipped. Locked files or files changed afterwards may not be restorable; changes you made later are not overwritten. Shader cache cleanup cannot be undone; the cache is rebuilt.

3. Risk of data loss: file cleanup (except shader cache cleanup) is designed to be reversible, but after a power failure, disk fault, loss of the backup key or deletion of the Windows account, files may not be recoverable. No software can guarantee that data will never be lost.

4. Back up first: before you continue, back up your important files and, if possible, create a Windows restore point.

5. Unsigned software: this build is not signed with a publisher certificate. Windows SmartScreen or your antivirus may show a warning. Download it only from where you obtained it and compare it with the SHA-256 value given by the publisher.

6. Performance: no measured performance or FPS gain is promised; results depend on your hardware and usage.

7. Privacy and network: your acceptance and operation log are stored only on this computer; the acceptance record contains no personal data and is not sent to the internet. The app itself sends no telemetry. If you use the software-install feature, however, it connects to winget and the software publishers' servers, which are governed by their own privacy terms; the core maintenance features do not need internet.

8. Your rights: this consent does not limit your statutory consumer rights or any mandatory legal rights. Full license terms are in the EULA files included in the package (EULA_EN.txt, EULA_TR.txt).

9. Third-party software installation: for every program you select on the install screen, its name, winget ID and note are shown before installing. When you confirm, you instruct the app to accept those programs' licences and terms ON YOUR BEHALF (winget accepts them automatically; to read them: winget show --id <id>); you remain bound by those terms. These programs belong to third parties; this app cannot undo their installation (Windows Settings > Apps). Riot Vanguard (kernel-level anti-cheat, needs a restart) and Intel Driver & Support Assistant are not selected by default.

If you do not accept, only the undo and support-summary screens open; no new change can start. If the agreement text changes, this screen is shown again.
""";

    /// <summary>
    /// Joins version, newline, Turkish text, newline and English text, encodes the result as UTF-8,
    /// hashes it with SHA-256 and returns 64 uppercase hex characters; it is recomputed on every
    /// access.
    /// </summary>
    internal static string Digest =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ContractVersion + "\n" + TextTr + "\n" + TextEn)));

    /// <summary>
    /// Returns null instead of throwing for a missing, oversized or linked file, and for I/O,
    /// access, JSON or unsupported-type failures; any other exception still reaches the caller.
    /// </summary>
    internal static AgreementRecord? ReadRecord()
    {
        try
        {
            var path = StorePath;
            var info = new FileInfo(path);
            // The file is rejected before it is read: a 5000-byte file, or one that is a reparse
            // point, yields null and therefore counts as not accepted.
            if (!info.Exists || info.Length > 4096 || (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
            // A file holding the JSON literal null also deserializes to null, which IsAccepted
            // treats like a missing file.
            return JsonSerializer.Deserialize<AgreementRecord>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        { return null; }
    }

    /// <summary>
    /// Reads the file on every call; the version must match with ordinal comparison, while the
    /// digest comparison ignores case, so a stored lowercase hex digest still passes.
    /// </summary>
    internal static bool IsAccepted()
    {
        var record = ReadRecord();
        return record != null
            && record.ContractVersion == ContractVersion
            && string.Equals(record.TextSha256, Digest, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The timestamp is UTC in the round-trip "O" format, so it carries a +00:00 offset and full
    /// fractional seconds.
    /// </summary>
    internal static AgreementRecord Record(string appVersion)
    {
        var record = new AgreementRecord(
            ContractVersion,
            Digest,
            DateTimeOffset.UtcNow.ToString("O"),
            appVersion);
        var path = StorePath;
        // GetFullPath lets a relative override resolve to a real parent directory, which is
        // created before the save; the null-forgiving operator assumes the path is not a bare
        // root.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The flag below is cleared only after this call returns, so if the save throws,
        // restore-only mode stays as it was.
        PhysicalGpuValidation.Save(path, record);
        RestoreOnly = false;
        return record;
    }

    /// <summary>
    /// Falls back to "unknown" when the assembly carries no version.
    /// </summary>
    internal static string CurrentAppVersion =>
        typeof(UserAgreement).Assembly.GetName().Version?.ToString() ?? "unknown";
    /// <summary>
    /// Because IsAccepted re-reads the file, deleting or editing the record after startup makes
    /// later calls throw AgreementRequiredException.
    /// </summary>
    internal static void RequireAccepted()
    {
        if (!IsAccepted()) throw new AgreementRequiredException();
    }
}

/// <summary>
/// JsonRequired makes deserialization throw JsonException when any of the three values is absent
/// from the JSON, instead of leaving it as an empty Guid.
/// </summary>
internal record PowerModeState(
    [property: JsonRequired] Guid Ac,
    [property: JsonRequired] Guid Dc,
    [property: JsonRequired] Guid Scheme);

/// <summary>
/// Target and Before are nullable, so a decision can carry a status and reason without a target or
/// a captured earlier state.
/// </summary>
internal record PowerModeDecision(
    string Status,
    string Reason,
    Guid? Target,
    PowerModeState? Before);
