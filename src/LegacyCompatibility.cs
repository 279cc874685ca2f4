/*
 * Provides two unrelated helpers that share no state and need no call order. LegacyLanguage turns
 * Turkish interface text into English by replacing fixed phrases inside a string.
 * LocalDataProtection encrypts and decrypts byte arrays through the Windows DPAPI functions in
 * crypt32.dll. It copies each array into unmanaged memory, calls the native function, and copies
 * the result back. It caps both input and output at 20 MiB and zero-fills every unmanaged buffer
 * before freeing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PCOptimizer;

/// <summary>
/// Holds a fixed table of Turkish phrases and message fragments with their English equivalents, and
/// one method that applies the whole table to a string.
/// </summary>
internal static class LegacyLanguage
{
    /// <summary>
    /// Each Turkish key is matched character for character, including leading and trailing spaces,
    /// colons and full stops. Fragments such as " aday, " or " bayt silindi; " therefore translate
    /// the pieces of messages that are assembled around numbers, without touching the numbers
    /// between them. Changing a key's spacing or punctuation silently stops it from matching.
    /// </summary>
    private static readonly (string Turkish, string English)[] Pairs =
    [
        ("Bilinmiyor", "Unknown"),
        ("Ölçülemedi", "Unavailable"),
        ("Okunamadı", "Unreadable"),
        ("İmzalı PresentMon bileşeni bulunamadı.", "Signed PresentMon component missing."),
        ("PresentMon SHA-256 uyuşmuyor; kayıt başlatılmadı.", "PresentMon SHA-256 mismatch; capture not started."),
        ("Zaten bir FPS kaydı çalışıyor.", "An FPS capture is already running."),
        ("Seçili süreç kapandı.", "Selected process exited."),
        ("PresentMon erken kapandı (", "PresentMon exited early ("),
        ("Kayıt başlatıldı. ETW erişimi yoksa PresentMon hata ile durur. En fazla 5 dakika.", "Capture started. PresentMon fails if ETW access is unavailable. Maximum 5 minutes."),
        ("etkin kayıt yok.", "no active capture."),
        ("Kayıt durdurma başlatılamadı.", "Could not launch capture stop."),
        ("Kayıt durdurma başarısız:", "Capture stop failed:"),
        ("FPS kaydı tamamlanmadı. Çıkış kodu:", "FPS capture incomplete. Exit code:"),
        ("Kayıt tamamlandı:", "Capture completed:"),
        ("CSV analizi için FPS CSV düğmesini kullanın.", "Use FPS CSV for CSV analysis."),
        ("disk analizi için yönetici oturumu gerekli.", "administrator session required for storage analysis."),
        ("bilinen oyun çalışıyor; disk analizi ertelendi.", "known game running; storage analysis deferred."),
        ("sistem birimi doğrulanamadı.", "system volume unverified."),
        ("sistem birimi yerel sabit disk değil.", "system volume is not a fixed local drive."),
        ("disk birimi eşlemesi kesin değil.", "volume mapping uncertain."),
        ("Windows disk analiz API hata kodu:", "Windows storage analysis API error:"),
        ("Windows Storage API ile sistem birimi analizi tamamlandı. ReTrim ve defrag çalıştırılmadı.", "Windows Storage API system-volume analysis completed. ReTrim/defrag were not run."),
        ("TEMP yolu standart kullanıcı Temp klasörü değil; temizlik atlandı.", "TEMP is not the standard user Temp path; cleanup skipped."),
        ("Windows Temp için yönetici oturumu gerekir.", "Windows Temp requires administrator access."),
        ("Windows Temp yerel sabit diskte doğrulanamadı.", "Windows Temp not verified on a fixed local drive."),
        ("Temp klasörü bulunamadı.", "Temp directory missing."),
        ("Temp yolunda bağlantı/junction var; işlem durduruldu.", "Temp path contains a link/junction; operation stopped."),
        ("İmzalı sürücü kitaplığı bulunamadı veya desteklenmiyor.", "Signed driver library missing or unsupported."),
        ("Önceki değer zaten yerinde; istenirse yedek arşivlenebilir.", "Original value already present; the backup may be archived."),
        ("Önceki değer yerinde; yedek korunarak arşivlendi.", "Original value present; backup archived without deletion."),
        ("hazırlık yedeği yok.", "no prepared backup."),
        ("yedeği boş.", "backup is empty."),
        ("yedek veya kimlik doğrulanamadı; korundu.", "backup or identity unverified; preserved."),
        ("uygulanmış yedek; normal Geri Al kullanılabilir.", "applied backup; normal Restore is available."),
        ("eski/belirsiz biçim; yedek korundu.", "legacy/uncertain format; backup preserved."),
        ("mevcut değer önceki değerle eşleşmiyor; kaynak belirsiz, ayar ve yedek korundu.", "current value differs from original; ownership uncertain, setting and backup preserved."),
        ("mevcut plan önceki planla eşleşmiyor; kaynak belirsiz, ayar ve yedek korundu.", "current plan differs from original; ownership uncertain, plan and backup preserved."),
        ("Başlangıç yedeği boş.", "Startup backup is empty."),
        ("Başlangıç: yedek kimliği doğrulanamadı; korundu.", "Startup: backup identity unverified; preserved."),
        ("durum belirsiz; yedek korundu.", "state uncertain; backup preserved."),
        ("Game Mode inceleme hatası:", "Game Mode review error:"),
        ("Güç planı inceleme hatası:", "Power plan review error:"),
        ("Başlangıç inceleme hatası:", "Startup review error:"),
        ("Belirsiz kayıtlar için otomatik ayar değişikliği yapılmaz. Arşivlenen dosyalar silinmez.", "Uncertain records never trigger automatic settings changes. Archived files are retained."),
        ("Başlangıç ", "Startup "),
        ("Güç planı:", "Power plan:"),
        ("Başlangıç anahtarı açılamadı.", "Could not open the startup key."),
        ("Kapsam: gerçek ayarlar değiştirilmez; yalnızca uygulamaya ait benzersiz HKCU test anahtarı ve test dosyaları kullanılır.", "Scope: real settings remain unchanged; only unique application-owned HKCU test keys and fixture files are used."),
        ("Geçti = yalnızca açıklanan kapsam; atlandı veya bilinmiyor başarı değildir.", "Pass applies only to the stated scope; skipped or unknown does not mean success."),
        ("BİLGİ — Donanım analizi (salt okunur):", "INFO — Hardware analysis (read only):"),
        ("Temel donanım alanları eksik.", "Core hardware fields missing."),
        ("Envanter üretildi; Bilinmiyor / Ölçülemedi alanları ayrıca doğrulanmış sayılmaz.", "Inventory generated; Unknown / Unavailable fields are not independently verified."),
        ("Kullanıcı Temp salt okunur önizlemesi:", "User Temp read-only preview:"),
        (" aday, ", " candidates, "),
        (" bayt. Gerçek dosya silinmedi.", " bytes. No real file deleted."),
        ("Kullanıcı Temp önizlemesi:", "User Temp preview:"),
        ("İzole dosya/FPS/sahte geri alma testleri:", "Isolated file/CSV/mock rollback tests:"),
        ("İzole testler:", "Isolated tests:"),
        ("İzole HKCU test anahtarına izin verilmedi:", "Isolated HKCU test key permission denied:"),
        ("İzole HKCU yedek/geri alma:", "Isolated HKCU backup/restore:"),
        ("PresentMon özeti uyuşmuyor.", "PresentMon hash mismatch."),
        ("PresentMon imzası doğrulanmadı.", "PresentMon signature unverified."),
        ("İmzalı PresentMon özeti, güven ve --help başlatma:", "Signed PresentMon hash, trust and --help launch:"),
        ("PresentMon bileşeni:", "PresentMon component:"),
        ("Canlı oyun FPS: bilinen oyun süreci bulunamadı; oyun listesi tüm oyunları kapsamaz.", "Live game FPS: no known game process found; the list does not include every game."),
        ("Canlı oyun FPS: PresentMon doğrulanamadı.", "Live game FPS: PresentMon unverified."),
        ("FPS kabul aşaması kapalı; canlı kayıt yalnızca kullanıcının FPS araçlarından açık isteğiyle başlar. Algılanan oyun:", "FPS acceptance phase closed; live capture requires the user's explicit action in FPS Tools. Detected game:"),
        ("Gerçek Game Mode, başlangıç ve güç ayarı uygulama/geri alma: gerçek ayarlar açık onay olmadan değiştirilmez. İzole anahtar testi gerçek Windows anahtarını veya güç API'sini doğrulamaz.", "Real Game Mode/startup/power apply/restore: explicit consent required. Isolated test keys do not validate production Windows keys or power APIs."),
        ("Gerçek Windows Temp temizliği, temiz Windows VM ve önce/sonra oyun performansı bu testin kapsamında değildir. Silme geri alınamaz.", "Actual Windows Temp cleanup, clean Windows VM and before/after gaming performance are outside this test. Legacy deletion is irreversible."),
        ("GÜVENLİK — Başarısız veya erişilemeyen kritik testte bu oturumda ayar değişikliği/temizlik veya FPS kaydı kapatılır; geri alma erişilebilir kalır.", "SAFETY — Failed or inaccessible critical tests disable changes/cleanup or capture for this session; restore remains accessible."),
        ("Eski teknik araçlarda adaylar varsayılan işaretsizdir; ana profilde yalnızca önerilen, geri alınabilir işlemler seçilidir. GPU yazma kapalı kalır.", "Legacy technical candidates default off; primary profiles preselect only recommended reversible actions. GPU writes remain off."),
        ("Kaynak kodunu veya gerçek ayarları otomatik onarma yapılmaz.", "Source code and real settings are not automatically repaired."),
        ("FINAL ACCEPTANCE TEST — ayrıntılı kabul raporu", "FINAL ACCEPTANCE TEST — detailed acceptance report"),
        ("Türkçe HTML kabul raporu:", "HTML acceptance report:"),
        ("Türkçe HTML raporu:", "HTML report:"),
        ("Önce kritik kabul testleri geçmelidir.", "Critical acceptance checks must pass first."),
        ("Game Mode açık veya durumu bilinmiyor; güvenli uygulama/geri alma denenmedi.", "Game Mode enabled or unknown; safe apply/restore not attempted."),
        ("Geri alma doğrulanamadı; mevcut yedek ve günlük korunuyor.", "Restore unverified; existing backup and log preserved."),
        ("Game Mode gerçek Windows değerinde yedek, uygulama ve eski değere geri alma doğrulandı. Başlangıç, güç ve temizlik test edilmedi.", "Game Mode backup/apply/original restore verified on the actual Windows value. Startup, power and cleanup were not tested."),
        ("Gerçek ayar doğrulaması:", "Real setting validation:"),
        ("Gerçek ayar doğrulaması", "Real setting validation"),
        (". Yedekleri ve günlüğü inceleyin; bu oturumda yeni değişiklikler kapatıldı.", ". Review backups/log; further changes disabled for this session."),
        ("PresentMon başlatılamadı.", "Could not launch PresentMon."),
        ("--help beklenen yanıtı vermedi; çıkış kodu:", "--help returned unexpected output; exit code:"),
        ("beklenen yardım içeriği; çıkış kodu ", "expected help content; exit code "),
        (", deneme ", ", attempt "),
        ("--help iki kez başarısız oldu; güvenli yeniden deneme dışında onarım yapılmadı.", "--help failed twice; no repair beyond a safe retry was performed."),
        ("Test anahtarı oluşturulamadı.", "Could not create test key."),
        ("Test anahtarı yok.", "Test key missing."),
        ("Game Mode test yazımı/yedeği başarısız.", "Game Mode test write/backup failed."),
        ("Game Mode test geri alma başarısız.", "Game Mode test restore failed."),
        ("Başlangıç test yazımı başarısız.", "Startup test write failed."),
        ("Başlangıç test geri alma başarısız.", "Startup test restore failed."),
        ("Benzersiz izole HKCU anahtarında Game Mode ve başlangıç yöneticilerinin yedek, uygulama, geri alma ve yeniden okuması.", "Backup/apply/restore/readback of Game Mode and startup managers in a unique isolated HKCU key."),
        ("Kullanıcı SID okunamadı.", "Could not read user SID."),
        ("Game Mode kayıt türü desteklenmiyor.", "Unsupported Game Mode registry type."),
        ("CSV birden fazla süreç veya swap chain içeriyor; analiz için bir akış seçin.", "CSV contains multiple processes or swap chains; select a stream."),
        ("CSV 50 MB sınırını aşıyor.", "CSV exceeds 50 MB limit."),
        ("CSV boş.", "CSV is empty."),
        ("Desteklenen milisaniye frametime sütunu bulunamadı.", "Supported millisecond frametime column not found."),
        ("CSV bir milyon satır sınırını aşıyor; sessizce kısaltılmadı.", "CSV exceeds one million rows; it was not silently truncated."),
        ("CSV sütun sayısı tutarsız.", "Inconsistent CSV column count."),
        ("Kimliği belirtilmemiş tek akış", "Single unidentified stream"),
        ("CSV 64 akış sınırını aşıyor.", "CSV exceeds 64-stream limit."),
        ("CSV'de kare satırı yok.", "CSV has no frame rows."),
        ("Seçilen akış CSV'de bulunamadı.", "Selected stream not found in CSV."),
        ("Akış güvenilir değil:", "Unreliable stream:"),
        (" geçerli ve ", " valid and "),
        (" geçersiz kare. En az 10 geçerli kare ve en fazla %5 geçersiz satır (tek başlangıç satırı hariç) gerekir.", " invalid frames. Requires at least 10 valid frames and at most 5% invalid rows (one startup row excepted)."),
        ("Geçersiz veya çok satırlı CSV alanı.", "Invalid or multiline CSV field."),
        ("Çok satırlı veya kapanmamış CSV alanı desteklenmiyor.", "Multiline or unclosed CSV field unsupported."),
        ("Windows sürümü belirsiz", "Windows version unknown"),
        ("İşlemci çekirdek bilgisi:", "Processor core information:"),
        ("GPU sürücü / hibrit bilgisi:", "GPU driver / hybrid information:"),
        ("(WMI erişimi yok)", "(WMI unavailable)"),
        ("(Storage WMI erişimi yok)", "(Storage WMI unavailable)"),
        ("Masaüstü", "Desktop"),
        ("(üreticinin WMI bildirimi; kesin olmayabilir)", "(manufacturer WMI report; may be inaccurate)"),
        ("Güç ve pil:", "Power and battery:"),
        ("Etkin güç planı:", "Active power plan:"),
        ("(CPU/GPU sensörü olduğu doğrulanmadı)", "(not verified as a CPU/GPU sensor)"),
        ("Bilinmiyor (kayıt yok)", "Unknown (no registry value)"),
        ("Game Mode: Okunamadı", "Game Mode: unavailable"),
        ("güç planını geri almak için yönetici oturumu gerekiyor.", "administrator session required to restore power plan."),
        ("Güç planı yedeği bozuk.", "Corrupt power plan backup."),
        ("güç planı yedeği doğrulanamadı veya işlem yarım kaldı.", "power backup unverified or operation interrupted."),
        ("güç planı daha sonra değiştirilmiş; korunuyor.", "power plan changed externally; preserved."),
        ("Güç planı geri alma doğrulanamadı.", "Power plan restore unverified."),
        ("Güç planı geri alındı.", "Power plan restored."),
        ("önceki güç planı.", "original power plan."),
        ("Bu isteğe bağlı doğrulama, yalnızca Game Mode değeri 0 ise önce yedekler, 1 yapar ve hemen eski 0 değerine geri alır. Önceki yedek veya çakışma varsa atlar. Hata durumunda yedek korunur; güç, başlangıç ve dosyalar değiştirilmez. Devam edilsin mi?", "This optional validation backs up Game Mode only if 0, sets 1 and immediately restores 0. Existing backups or conflicts cause a skip. Backup retained on failure; power, startup and files are unchanged. Continue?"),
        ("Windows Storage API ile sistem birimi analiz edilsin mi? Yönetici yetkisi gerekir. Bilinen oyunlar sırasında ertelenir; başka oyun veya kurulum varsa iptal edin. ReTrim ve defrag uygulanmaz.", "Analyze the system volume through Windows Storage API? Requires administrator access. Deferred during known games; cancel if another game or installation is running. No ReTrim/defrag."),
        ("İsteğe bağlı: Windows Dengeli güç planı etkinleştirilsin mi? Önceki plan yedeklenir. OEM planındaki özel ayarlar değişebilir; FPS artışı garanti edilmez. GPU tercihi ve pencere oyunlarını Windows Grafik ayarlarından inceleyin.", "Optional: activate Windows Balanced power plan? Original plan backed up; OEM custom behavior may change. No FPS improvement guaranteed."),
        ("Final yedeklerindeki Game Mode ve başlangıç değişiklikleri geri alınsın mı? Silinmiş dosyalar geri getirilemez.", "Restore Game Mode and startup changes from final backups? This legacy window deletes no files; preview only."),
        ("Yalnızca mevcut ayar ile yedekteki önceki değer aynıysa hazırlık yedeği silinmeden arşivlenir. Sistem ayarları değiştirilmez. Devam?", "Archive a prepared backup without deleting it only if current and original settings match? No system settings change. Continue?"),
        ("Bu eski pencere dosya silmez; temizlik yalnız ana arayüzde, şifreli yedekli ve geri alınabilir yapılır. Windows Temp seçeneği ayrıca onay ve yönetici gerektirir; gerçek Windows Temp üzerinde test edilmedi. Başlangıç girdileri sadece imza ve uygulama adı doğrulanırsa ve kullanıcı seçerse değiştirilir. Disk bakımı ve oyun güç profili otomatik uygulanmaz. WMI sensörleri donanıma bağlıdır.", "This legacy window deletes no files; cleanup is done only in the main interface, encrypted and reversible. Windows Temp needs separate consent/admin and is untested on actual Windows Temp. Startup entries require identity and publisher checks plus selection. Disk/power changes are not automatic. WMI sensors depend on hardware. Primary profiles additionally offer encrypted reversible cleanup."),
        ("Kabul testinde güvenlik denetimi başarısız veya atlandı. Bu oturumda ayar değişiklikleri ve temizlik kapalıdır; geri alma kullanılabilir.", "Safety checks failed/skipped or recovery is pending. Changes and cleanup disabled; restore remains available."),
        ("Temizlik önizlemesi oluşturulamadı:", "Could not create cleanup preview:"),
        ("Başlangıç listesi okunamadı:", "Could not read startup list:"),
        ("Gerçek kayıt defteri geri alma testi ve tüm bağlantı/izin senaryoları doğrulanmadı. Bu nedenle Game Mode, başlangıç girdileri ve temizlik varsayılan olarak seçili değildir. Açıkça seçilmedikçe işlem yapılmaz.", "Production registry rollback and all link/permission scenarios remain unverified. Legacy Game Mode/startup/deletion candidates therefore default off; no action unless selected."),
        ("Kullanıcı Temp kökü:", "User Temp root:"),
        (" aday dosya, ", " candidate files, "),
        (" MB; 7 günden eski .tmp/.temp.", " MB; .tmp/.temp older than 7 days."),
        ("Windows Temp (ayrı, seçilmedikçe kapalı):", "Windows Temp (separate, default off):"),
        (" MB; 14 günden eski .tmp/.temp.", " MB; .tmp/.temp older than 14 days."),
        ("Kilitli veya değişen dosyalar atlanır. Bu eski pencere dosya silmez; yalnız önizleme gösterir. Bilinen oyunlar algılanır; diğer oyun veya kurulumlar çalışıyorsa iptal edin.", "Locked/changed files skipped. This legacy window deletes no files; preview only. Known games are detected; cancel if another game or installer is active."),
        ("işlem seçilmedi.", "no actions selected."),
        ("Doğrulanmamış işlemler varsayılan olarak kapalıdır; hiçbir ayar veya dosya değiştirilmedi.", "Unverified actions default off; no settings or files changed."),
        ("kalan başlangıç öğeleri atlandı.", "remaining startup entries skipped."),
        ("Temp temizliği seçilmedi.", "Temp cleanup not selected."),
        ("temizlik başlatılmadı.", "cleanup not started."),
        ("güvenli Temp kökü doğrulanamadı.", "safe Temp root unverified."),
        ("bilinen bir oyun çalışıyor; temizlik ertelendi.", "known game running; cleanup deferred."),
        (" dosya, ", " files, "),
        (" bayt silindi; ", " bytes deleted; "),
        (" atlandı. Geri alınamaz.", " skipped. Irreversible."),
        ("önceden silinenler geri alınamaz.", "previous deletions cannot be undone."),
        (" atlandı; iptal=", " skipped; cancelled="),
        ("Windows Temp seçilmedi.", "Windows Temp not selected."),
        ("Windows Temp temizliği başlatılmadı.", "Windows Temp cleanup not started."),
        ("Windows Temp veya oyun durumu uygun değil.", "Windows Temp or game state unsuitable."),
        ("tamamlanan işlemler korunur.", "completed operations retained."),
        ("İşlem sonuçları", "Operation results"),
        ("Optimizasyon öncesi ve sonrası", "Before and after optimization"),
        ("Geri alma sonuçları", "Restore results"),
        ("Rapor oluşturulamadı:", "Could not create report:"),
        ("Game Mode geri alma:", "Game Mode restore:"),
        ("güç planı geri alma:", "power plan restore:"),
        ("Kabul testi engeli: FPS kaydı kapalı", "Acceptance gate: FPS capture disabled"),
        ("Kayıt zaten çalışıyor", "Capture already running"),
        ("FPS kaydı kontrol ediliyor", "Checking FPS capture"),
        ("FPS kaydı başlatıldı", "FPS capture started"),
        ("Kayıt durduruluyor", "Stopping capture"),
        ("Kayıt alındı; analiz iptal edildi", "Capture saved; analysis cancelled"),
        ("Kayıt ve CSV analizi tamamlandı", "Capture and CSV analysis completed"),
        ("Kayıt veya CSV analizi başarısız:", "Capture or CSV analysis failed:"),
        ("CSV dosyaları|*.csv", "CSV files|*.csv"),
        ("1% low = 1000 / en yavaş %1 karenin ortalama frametime değeri. Süre, geçerli frametime değerlerinin toplamıdır.", "1% low = 1000 / mean frametime of the slowest 1% of frames. Duration sums valid frametimes."),
        ("Akış:", "Stream:"),
        ("Kare:", "Frames:"),
        ("atılan geçersiz:", "invalid rejected:"),
        ("süre (yalnızca geçerli frametime toplamı):", "duration (valid frametimes only):"),
        ("Ortalama FPS:", "Average FPS:"),
        ("standart sapma:", "standard deviation:"),
        ("50 ms üzeri kare:", "Frames over 50 ms:"),
        ("(sabit eşik göstergesi)", "(fixed threshold indicator)"),
        ("Uyarı: Dropped kareler ayrıca filtrelenmez; değer görüntülenen FPS ile farklı olabilir.", "Warning: dropped frames not separately filtered; result may differ from displayed FPS."),
        ("Dosya:", "File:"),
        ("önce ve sonra CSV seçin.", "select before and after CSV files."),
        ("Doğrudan karşılaştırılamaz: oyun, sahne, çözünürlük, grafik ve güç koşulları doğrulanmadı. PresentMon yakalaması kullanılmışsa kayıt dosyalarının aynı koşullarda alındığını kullanıcı doğrulamalıdır.", "Not directly comparable: game, scene, resolution, graphics and power conditions unverified. PresentMon captures require confirmation that both used matching conditions."),
        (" — geçerli: ", " — valid: "),
        (", atılan: ", ", rejected: "),
        ("GEÇTİ", "PASS"),
        ("BAŞARISIZ", "FAIL"),
        ("ATLANDI", "SKIP"),
        ("ÖNCE", "BEFORE"),
        ("SONRA", "AFTER"),
        ("İŞLEMLER", "ACTIONS"),
        ("Güç planı", "Power plan"),
        ("Temizlik:", "Cleanup:"),
        ("Donanım:", "Hardware:")
    ];

    /// <summary>
    /// Runs every pair over the text in turn and returns the result. Text with no matching phrase
    /// comes back unchanged. An empty string returns empty. A null argument throws
    /// NullReferenceException at the first Replace. Partly matching text can come back mixed, with
    /// English pieces next to untranslated Turkish ones. The sort is rebuilt on every call. Because
    /// LINQ ordering is stable, keys of equal length keep their table order.
    /// </summary>
    internal static string Translate(string text)
    {
        // Longest phrase first so a short rule such as "Okunamadı" does not
        // pre-empt a longer phrase that contains it.
        foreach (var pair in Pairs.OrderByDescending(p => p.Turkish.Length))
        {
            // Ordinal replacement is exact and case-sensitive, and it ignores culture rules, so
            // "GEÇTİ" matches only with that exact dotted capital İ. All occurrences are replaced.
            // Each pass works on the output of the previous passes, so a later, shorter key only
            // sees text that longer keys left behind. For example, "Game Mode: Okunamadı" (20
            // characters) becomes "Game Mode: unavailable" before the 9-character "Okunamadı" rule
            // runs. Likewise, "Bilinmiyor (kayıt yok)" is handled before "Bilinmiyor".
            text = text.Replace(pair.Turkish, pair.English, StringComparison.Ordinal);
        }
        return text;
    }
}

/// <summary>
/// Wraps the Windows DPAPI protect and unprotect calls for byte arrays. No flag asks for machine
/// scope, so protected data is tied to the current Windows user, and only that user's session can
/// unprotect it.
/// </summary>
internal static class LocalDataProtection
{
    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a 32-bit byte count followed by a pointer. The field
    /// order must stay as written, because the struct is passed by reference to crypt32 with
    /// default sequential layout.
    /// </summary>
    private struct Blob
    {
        internal int Length;
        /// <summary>
        /// For the input blob, this points to memory that Transform allocates with AllocHGlobal.
        /// For the output blob, crypt32 allocates the memory and it must be released with
        /// LocalFree.
        /// </summary>
        internal IntPtr Data;
    }

    /// <summary>
    /// CharSet.Unicode marshals the description as a wide string, matching the wide-character
    /// native function. SetLastError lets Transform read the failure code afterwards. Entropy,
    /// reserved and prompt are IntPtr so that Transform can pass null for each.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input, string description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, uint flags, out Blob output);

    /// <summary>
    /// The description is an IntPtr here, and Transform passes IntPtr.Zero. As a result, no
    /// description string is returned, and there is nothing extra to free after unprotecting.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob input, IntPtr description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, uint flags, out Blob output);

    /// <summary>
    /// Releases the output buffer that the crypt32 calls allocate. The return value is not checked.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Returns a new, larger array holding the DPAPI-protected form of the data. The input array
    /// itself is not modified.
    /// </summary>
    internal static byte[] Protect(byte[] data) => Transform(data, true);
    /// <summary>
    /// Reverses Protect. Data protected under another user, or altered bytes, make the native call
    /// fail, which surfaces as a Win32Exception from Transform.
    /// </summary>
    internal static byte[] Unprotect(byte[] data) => Transform(data, false);

    /// <summary>
    /// Shared path for both directions. It checks the size, allocates and fills the unmanaged
    /// input, calls the native function selected by protect, validates and copies the output, and
    /// always wipes and frees both buffers in the finally block, even when an exception is thrown.
    /// </summary>
    private static byte[] Transform(byte[] data, bool protect)
    {
        // The cap is 20 × 1024 × 1024 = 20,971,520 bytes. It is checked before any unmanaged
        // allocation, so oversized input costs no native memory. A null array throws
        // NullReferenceException here.
        if (data.Length > 20 * 1024 * 1024) throw new InvalidDataException("DPAPI size limit");
        // Math.Max keeps the allocation at least one byte, so an empty array still gets a valid
        // pointer. For zero-length data, one byte is allocated while Length stays 0, so the native
        // side sees an empty blob.
        var input = new Blob { Length = data.Length, Data = Marshal.AllocHGlobal(Math.Max(data.Length, 1)) };
        // Starts zeroed so that Data is still IntPtr.Zero if the native call fails before writing
        // it. The finally block relies on that to skip LocalFree.
        var output = new Blob();
        try
        {
            // With zero-length data this copies nothing, and the one spare byte is left as
            // allocated.
            Marshal.Copy(data, 0, input.Data, data.Length);
            // Flag value 1 is CRYPTPROTECT_UI_FORBIDDEN, so DPAPI fails instead of showing any
            // prompt. The description text is stored unencrypted inside the protected blob, and no
            // extra entropy is mixed in. On failure, the error code is read immediately, before
            // any other interop call can overwrite it.
            if (!(protect
                    ? CryptProtectData(ref input, "PC Optimizer Pro reversible cleanup", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1u, out output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1u, out output)))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // The output is held to the same 20 MiB cap. A protected blob carries a header and is
            // larger than its plaintext, so an input just under the cap can pass the first check
            // and still be rejected here when protecting. The finally block still frees the output
            // buffer after this throw.
            if (output.Length < 0 || output.Length > 20 * 1024 * 1024)
                throw new CryptographicException("Invalid protected payload");
            // A zero-length output produces an empty array, and the copy below moves nothing.
            var result = new byte[output.Length];
            // Copies out of crypt32's buffer before the finally block wipes and frees it, so the
            // returned array stays valid after Transform returns.
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // Overwrites the input buffer with zeros before freeing it, so neither the plaintext
            // (when protecting) nor the protected bytes (when unprotecting) are left in freed
            // native memory. The Math.Max size matches the allocation made above, including the
            // one-byte case for empty input.
            Marshal.Copy(new byte[Math.Max(input.Length, 1)], 0, input.Data, Math.Max(input.Length, 1));
            // Releases the memory obtained with AllocHGlobal. The two calls must stay paired.
            Marshal.FreeHGlobal(input.Data);
            // Data is non-zero only when crypt32 actually allocated an output buffer. A failed
            // call therefore frees nothing.
            if (output.Data != IntPtr.Zero)
            {
                // The buffer is wiped only when the reported length is within the accepted range,
                // because an out-of-range length cannot be trusted as the real buffer size. In
                // that case, the buffer is freed without being cleared.
                if (output.Length >= 0 && output.Length <= 20 * 1024 * 1024)
                    Marshal.Copy(new byte[Math.Max(output.Length, 1)], 0, output.Data, Math.Max(output.Length, 1));
                // LocalFree is the release function that DPAPI output buffers require. It runs
                // whether or not the wipe happened.
                LocalFree(output.Data);
            }
        }
    }
}
