/*
 * Translates user-facing Turkish strings into English through a fixed phrase table, unless
 * Words.Tr is set, in which case text passes through untouched. Text first tries a whole-string
 * match, then hands the string to LegacyLanguage.Translate, then rewrites embedded phrases in
 * place. Error, Show and Apply are the entry points that route exception messages, message boxes
 * and whole WinForms control trees through Text. Apply also hooks TextBox and Label change events
 * so text assigned later is translated as well.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace PCOptimizer;


/// <summary>
/// Every member is static and the only data is the read-only table, so a result depends only on the
/// input string, the Words.Tr flag and LegacyLanguage.
/// </summary>
internal static class TechnicalLanguage
    {
        /// <summary>
        /// Ordered source/target pairs, and order matters because lookups take the first match:
        /// "başlangıç geri alma:" appears twice, so the exact lookup returns "startup restoration:"
        /// and the later "startup restore:" entry is never reached. Several sources share one
        /// target, e.g. "Disk Bakımı (Analiz)" and "Disk analizi" both yield "Storage Analysis".
        /// Single words with no space and no trailing colon, such as "Önce" or "İptal", only ever
        /// match a whole string, never a fragment.
        /// </summary>
        private static readonly (string Source, string Target)[] Pairs =
        [
            ("Önce kabul testini çalıştırın ve kritik denetimleri geçin","Run the acceptance test and pass the critical checks first"),("İptal isteniyor; tamamlanan işlemler korunur.","Cancellation requested; completed operations are preserved."),("Kabul testi engeli: ayar değişikliği kapalı","Acceptance gate: settings changes disabled"),("önce yarım GPU doğrulamasını kurtarın.","recover the interrupted GPU validation first."),("önceki sürüme ait yedek var; eski sürümün geri alma işlemini kontrol edin.","a previous product's backup exists; review its restoration before proceeding."),("önceki sürüm yedeği var:","previous product backup exists:"),("uygulama kimliği artık doğrulanamıyor:","application identity can no longer be verified:"),("izin listesi dışı.","outside the allowlist."),("başlangıç girdisi değişmiş.","startup entry changed."),("bu öğenin bekleyen yedeği var.","a pending backup already exists for this entry."),("başlangıç girdisi değişti; hazırlık yedeği korundu.","startup entry changed; prepared backup preserved."),("Başlangıç girdisi kaldırılamadı.","Startup entry could not be removed."),("Boş başlangıç yedeği.","Empty startup backup."),("doğrulanamayan veya tamamlanmamış başlangıç yedeği.","unverified or incomplete startup backup."),("kullanıcı başlangıç girdisi mevcut:","user startup entry already exists:"),("Geri alma doğrulanamadı.","Restoration could not be verified."),("başlangıç geri alma:","startup restoration:"),("Game Mode anahtarı açılamadı.","Could not open the Game Mode key."),("Game Mode etkin.","Game Mode is enabled."),("Game Mode'un etkin durumu kesin belirlenemedi.","Game Mode state could not be determined reliably."),("bekleyen bir Final Game Mode yedeği var.","a pending Game Mode backup exists."),("Game Mode eşzamanlı değişti; hazırlık yedeği korundu.","Game Mode changed concurrently; prepared backup preserved."),("Game Mode yazımı doğrulanamadı.","Game Mode write could not be verified."),("Game Mode; önceki değer yedeklendi.","Game Mode; original value backed up."),("Final Game Mode yedeği bulunamadı.","No Game Mode backup found."),("Game Mode yedeği okunamadı.","Could not read the Game Mode backup."),("Game Mode yedeği kullanıcı veya bilgisayarla eşleşmiyor.","Game Mode backup does not match this user or computer."),("hazırlık veya eski biçim Game Mode yedeğinin işlem durumu belirsiz; yedek korundu.","prepared or legacy Game Mode backup state is uncertain; backup preserved."),("Game Mode sonradan değişmiş; kullanıcı tercihi korundu.","Game Mode changed externally; user preference preserved."),("Game Mode geri alma doğrulanamadı; yedek korundu.","Game Mode restoration could not be verified; backup preserved."),("Game Mode önceki değerine döndürüldü.","Original Game Mode value restored."),("güç planını değiştirmek için yönetici oturumu gerekiyor.","administrator session required to change the power plan."),("eski sürüm yedeği var; güç planı korunuyor.","legacy backup exists; power plan preserved."),("Dengeli plan etkin.","Balanced plan is active."),("bekleyen güç planı yedeği var.","pending power plan backup exists."),("güç planı eşzamanlı değişti; yedek korundu.","power plan changed concurrently; backup preserved."),("Güç planı doğrulanamadı.","Power plan could not be verified."),("Dengeli güç planı.","Balanced power plan."),("güç planı yedeği yok.","no power plan backup."),("İşlem başarısız:","Operation failed:"),("Hata:","Error:"),("Kısmi işlem","Partial operation"),("Zaten uygun","Already suitable"),
            ("Atlandı:","Skipped:"),("Uygulandı:","Applied:"),("Geri alındı:","Restored:"),("Atlandı","Skipped"),("Geri alma sonuçları","Restore results"),("Başarısız:","Failed:"),("Özet:","Summary:"),
            (" atlandı, "," skipped, "),(" başarısız."," failed."),(" (hata bildirildi)"," (error reported)"),("Atlanan öğeler geri gelmemiş olabilir.","Skipped items may not have been restored."),
            ("Game Mode geri alma:","Game Mode restore:"),("başlangıç geri alma:","startup restore:"),("güç planı geri alma:","power plan restore:"),("bekleyen kurtarma incelemesi:","pending recovery review:"),("işlem günlüğü incelemesi:","operation journal review:"),("temizlik geri alma:","cleanup restore:"),
            (": yarım kalmış (Prepared) başlangıç yedeği toplu geri almada geri yazılmaz; Geçmiş ekranında bu girdi için Geri al kullanın.",": an unfinished (Prepared) startup backup is not written back by bulk restore; use Restore for this entry on the History screen."),
            (": yarım kalmış (Prepared) yedek var ama girdi kayıt defterinde zaten mevcut; Bekleyen kurtarma: Hazırlık Yedeklerini İncele ve Değişmemiş Hazırlıkları Arşivle ile yedeği kapatın.",": an unfinished (Prepared) backup exists but the entry is already in the registry; Pending recovery: close the backup with Review Prepared Backups and Archive Unchanged Prepared Records."),
            ("Kısmi işlem: bazı öğeler geri alınmadı ya da atlandı. Ayrıntıları inceleyin.","Partial operation: some items were not restored or were skipped. Review details."),
            ("İptal edildi. Önceden tamamlanan adımlar korunur; silinen dosyalar geri alınamaz.","Cancelled. Previously completed steps are preserved; deleted files cannot be restored."),
            ("Windows çekirdeği","Windows kernel"),
            ("Windows 10 Home/Pro kullanıyorsanız: genel destek 14.10.2025'te sona erdi; ESU ve LTSC koşulları farklıdır.","Windows 10 Home/Pro general support ended on 2025-10-14; ESU and LTSC conditions differ."),
            ("boş:","free:"),(" boş "," free "),("SSD/HDD türü:","SSD/HDD type:"),("tür:","type:"),("veri yolu:","bus:"),("mantıksal:","logical:"),("ayrık/entegre: doğrulanmadı","discrete/integrated: unverified"),
            ("Birden çok GPU bildirildi; oyun için gerçek GPU eşlemesi ayrıca ölçülmelidir.","Multiple GPUs reported; actual game-to-GPU mapping requires separate evidence."),
            ("Masaüstü (üreticinin WMI bildirimi; kesin olmayabilir)","Desktop (manufacturer WMI report; may be inaccurate)"),("Dizüstü/taşınabilir","Laptop/portable"),("Güç:","Power:"),("pil:","battery:"),("Pil yok","No battery"),
            ("GPU 3D motoru:","GPU 3D engine:"),("adaptör LUID","adapter LUID"),("(anlık; LUID/adaptör adı eşleşmesi doğrulanmadı)","(instantaneous; LUID-to-adapter-name mapping unverified)"),
            ("GPU sıcaklığı","GPU temperature"),("GPU kullanımı","GPU usage"),("(anlık sürücü ölçümü).","(instantaneous driver reading)."),
            ("Tek örnekten oyun darboğazı veya aktif GPU kesinleştirilemez; süreli oyun ölçümü gerekir.","A single sample cannot establish a game bottleneck or active GPU; a controlled time-series measurement is required."),
            ("Game Mode kayıt değeri:","Game Mode registry value:"),("Rapor:","Report:"),("Bilinmiyor","Unknown"),("Ölçülemedi","Unavailable"),(": Bilinmiyor",": Unknown"),("GPU kullanımı: aktif 3D örneği yok veya ölçülemedi.","GPU usage: no active 3D sample or unavailable."),
            ("Sistemimi Analiz Et","Analyze My System"),("Gerçek Ayar Doğrulaması","Real Setting Validation"),("Otomatik Optimize Et","Auto Optimize"),("PC Temizle","Clean PC"),("Disk Bakımı (Analiz)","Storage Analysis"),("Oyun Performansı","Gaming Performance"),("İşlemleri Geri Al","Restore Changes"),("Hazırlık Yedeklerini İncele","Review Prepared Backups"),("Değişmemiş Hazırlıkları Arşivle","Archive Unchanged Prepared Records"),
            ("FPS Kaydı Başlat","Start FPS Capture"),("FPS Kaydını Durdur","Stop FPS Capture"),("FPS CSV Önce","FPS CSV Before"),("FPS CSV Sonra","FPS CSV After"),("Önce/Sonra Raporu","Before/After Report"),("Raporlar / Günlükler","Reports / Logs"),("Sınırlamalar","Limitations"),("İşlemi İptal Et","Cancel Operation"),("Hazır — çevrimdışı","Ready — offline mode"),("İşlem önizlemesi ve tek onay","Review Changes and Confirm"),("Onayla ve uygula","Confirm and Apply"),("Game Mode (gerçek geri alma testi eksik)","Game Mode (real-setting rollback not tested)"),("Temp temizliği (bu pencerede silme yok)","Temp cleanup (no deletion in this window)"),("Windows Temp (14 gün, yönetici, test edilmedi)","Windows Temp (14 days, admin, untested)"),("Oyun sürecini ve ölçüm aşamasını seçin","Select Game Process and Capture Phase"),("Kayıt başlat","Start Capture"),("Seçili akışı analiz et","Analyze Selected Stream"),("Analiz edilecek süreç ve swap chain","Choose Process and Swap Chain"),("Gerçek ayar doğrulaması — tek onay","Real Setting Validation — Confirmation"),("İsteğe bağlı güç planı","Optional Power Plan"),("Disk analizi","Storage Analysis"),("Yedek incelemesi","Backup Review"),("Önce","Before"),("Sonra","After"),("Onay","Confirmation"),("İptal edildi","Cancelled"),("İptal","Cancel"),("Başarısız","Failed"),("Çalışıyor...","Working..."),("CSV analiz ediliyor","Analyzing CSV"),("CSV okundu","CSV loaded"),("Rapor oluşturuldu","Report created"),("İşlem sonuçları hazır","Results ready"),
            ("Çalışıyor; başlayan Windows API çağrısı kesilemez.","Working; a started Windows API call cannot be interrupted."),("Bilgisayarınız. Verileriniz. Kontrol sizde.","Your PC. Your Data. Your Control."),("İşletim sistemi:","Operating system:"),("CPU modeli:","CPU model:"),("mantıksal işlemci:","logical processors:"),("CPU kullanımı (500 ms sistem örneği):","CPU usage (500 ms system sample):"),
            ("Ekran bağdaştırıcısı:","Display adapter:"),("Disk birimi:","Volume:"),("Fiziksel disk:","Physical disk:"),("İşlemci:","Processor:"),("çekirdek:","cores:"),("üretici:","vendor:"),("sürücü:","driver:"),("Kasa:","Chassis:"),("Etkin güç planı GUID:","Active power plan GUID:"),("Sıcaklık sensörü: Ölçülemedi","Temperature sensor: unavailable"),
            ("Anlık sistem örnekleri FPS veya performans kazancı kanıtı değildir.","Instant system samples do not prove FPS or performance improvement."),("FPS artışı ölçülmedi.","FPS improvement not measured."),("GPU writes not authorized; hardware validation gate closed.","GPU writes not authorized; hardware validation gate closed."),("Yazma kapalı: yetkili fiziksel GPU uygulama/doğrulama/geri alma kanıtı yok. Tuning ve global profil değişikliği yapılmaz.","Writes disabled: no authorized physical apply/readback/rollback evidence. No tuning or global profile edits."),("Kritik GPU kurtarma hatası; diğer işlemler durduruldu.","Critical GPU recovery failure; further changes stopped."),("Test edilmemiş üretici yazma yolu otomatik plana alınmadı.","Untested vendor write path excluded from the automatic plan.")
        ];

        /// <summary>
        /// Returns the English rendering in up to three stages: an exact table hit, otherwise the
        /// legacy translator's output with table phrases substituted inside it. A string matching
        /// nothing comes back as LegacyLanguage.Translate left it.
        /// </summary>
        internal static string Text(string text)
        {
            // When Words.Tr is true nothing is looked up at all.
            if (Words.Tr) return text;
            // Ordinal equality on the full string. On a miss FirstOrDefault yields the default
            // tuple, whose Target is null, which is what the next check relies on.
            var (_, target) = Pairs.FirstOrDefault(p => p.Source == text);
            // A non-null target means an exact hit, returned without running the legacy or phrase
            // passes.
            if (target != null) return target;
            // The legacy pass runs before phrase substitution, so the loop below works on whatever
            // text it returns.
            text = LegacyLanguage.Translate(text);
            // Only sources containing a space or ending in ':' take part, so a short word like
            // "Önce" cannot rewrite part of a longer sentence containing it. Longest first keeps
            // whole sentences intact: "Kısmi işlem: bazı öğeler geri alınmadı ya da atlandı.
            // Ayrıntıları inceleyin." is replaced as one unit before the shorter "Kısmi işlem"
            // could turn only its start into "Partial operation". OrderByDescending is stable, so
            // among equal-length duplicates the earlier pair still wins.
            foreach(var p in Pairs.Where(p => p.Source.Contains(' ') || p.Source.EndsWith(':')).OrderByDescending(p => p.Source.Length)) text = text.Replace(p.Source, p.Target, StringComparison.Ordinal);
            return text;
        }
        /// <summary>
        /// Builds a diagnostic line from the exception's type name and its HResult as eight
        /// uppercase hex digits, then a CRLF and the message after DataPaths.Mask and Text. For
        /// example an HResult of -2147024891 prints as "0x80070005", since X8 formats the
        /// two's-complement bits of the int. The prefix comes from Words.T, given both a Turkish
        /// and an English form.
        /// </summary>
        internal static string Error(Exception error) => Words.T("İşlem tamamlanamadı. Tanılama kodu: ","Operation could not be completed. Diagnostic code: ") + error.GetType().Name + " / 0x" + error.HResult.ToString("X8") + "\r\n" + Text(DataPaths.Mask(error.Message));
        /// <summary>
        /// Both the body and the caption are translated; buttons, icon and the returned
        /// DialogResult pass through unchanged.
        /// </summary>
        internal static DialogResult Show(string text, string caption = "PC Optimizer Pro", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) => MessageBox.Show(Text(text), Text(caption), buttons, icon);

        /// <summary>
        /// Translates a control and, recursively, every child present in its Controls collection at
        /// the time of the call; controls added afterwards are not visited.
        /// </summary>
        internal static void Apply(Control control)
        {
            control.Text = Text(control.Text);
            
            // Only TextBox and Label get a live hook. Assigning control.Text inside the handler
            // raises TextChanged again; the inequality check makes that nested call a no-op once
            // the text is already translated, so the handler stops re-entering. Text a user types
            // into a TextBox goes through Text as well.
            if (control is TextBox or Label) control.TextChanged += (_,_) => { var translated = Text(control.Text); if (translated != control.Text) control.Text = translated; };
            
            // Depth-first: the parent's text is set before its children are walked.
            foreach(Control child in control.Controls) Apply(child);
            
        }
    }
