/*
 * Builds the main window as a bilingual page of two profile cards, action buttons, history and
 * test buttons, a status label and a read-only details box, and rebuilds every control whenever
 * the language, the chosen card or a dialog changes. Background jobs go through Work, which runs a
 * function on the thread pool, refuses to start a second job while one is running, disables the
 * page and prints the returned text. Analyze refuses to start while any journal reports
 * interrupted records, builds a plan off the UI thread, lets the user uncheck actions, then
 * executes the rest under a cancellation token that a stop button and form closing can trigger.
 * Restore runs a fixed chain of restore steps and summarizes their failures, and AuditSmoke builds
 * the form and privacy dialog in both languages to check the privacy controls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PCOptimizer;

internal sealed class ProForm : Form
{
    /// <summary>
    /// gaming picks which card is selected and which OptimizationMode Analyze uses; light picks the
    /// palette in Theme; busy is set only inside Work and is also checked by Analyze before it
    /// shows any prompt.
    /// </summary>
    private bool gaming, light, busy;
    /// <summary>
    /// Written on a worker thread during Analyze and read by Capabilities, which shows fixed text
    /// while this is still null.
    /// </summary>
    private string? gpuCapabilities;
    /// <summary>
    /// page, state and details are created once and outlive every Build; Build empties page and
    /// re-adds state and details last, so the details text survives a rebuild.
    /// </summary>
    private readonly FlowLayoutPanel page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(28) };
    private readonly Label state = new() { AutoSize = true, MaximumSize = new(900, 0) };
    private readonly TextBox details = new() { ContextMenuStrip = LocalizedEditMenu.Strip(), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 900, Height = 200, BorderStyle = BorderStyle.None };
    /// <summary>
    /// Non-null only while a confirmed plan is executing; it is set just before execution and
    /// cleared in Analyze's finally, and FormClosing reads it to decide whether closing must be
    /// refused.
    /// </summary>
    private CancellationTokenSource? planCancellation;

    private string T(string tr, string en) => Words.T(tr, en);

    internal ProForm()
    {
        Text = "PC Optimizer Pro"; Size = new(1080, 850); MinimumSize = new(760, 600);
        AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterScreen; Font = new("Segoe UI", 10);
        Controls.Add(page); Build();
        // While a plan runs, closing cancels the token and is itself cancelled, so the window
        // stays open until restoration finishes and the user closes it again.
        FormClosing += (_, e) => { if (planCancellation is not null) { planCancellation.Cancel(); e.Cancel = true; state.Text = T("İptal ve geri alma tamamlanıyor...", "Finishing cancellation and restoration..."); } };
    }

    /// <summary>
    /// Sizes of 20 and above are bold, so the 20-point title and 24-point headline are bold and
    /// 11-point text is regular; the 900-pixel maximum width makes AutoSize wrap long text.
    /// </summary>
    private Label TextLabel(string text, int size = 11) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new(900, 0),
        Font = new("Segoe UI", size, size >= 20 ? FontStyle.Bold : FontStyle.Regular),
        Margin = new(0, 7, 0, 8)
    };

    /// <summary>
    /// UseMnemonic is off so an ampersand, as in "Analyze &amp; Optimize", is drawn literally
    /// instead of becoming an access key.
    /// </summary>
    private Button Button(string text, EventHandler click, int width = 205)
    {
        var button = new Button
        {
            Text = text, UseMnemonic = false, Width = width, Height = 44, FlatStyle = FlatStyle.Flat, Margin = new(0, 5, 10, 5),
            AccessibleName = text
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Called from the constructor, the language button, each card, after the physical GPU dialog
    /// and after every Analyze, so any state held in controls other than state and details is lost
    /// on each call.
    /// </summary>
    private void Build()
    {
        page.Controls.Clear();
        var title = new FlowLayoutPanel { Width = 950, Height = 55 };
        title.Controls.Add(TextLabel("PC OPTIMIZER PRO", 20));
        // The button shows the other language's name; toggling Words.Tr and rebuilding
        // re-evaluates every T call with the new language.
        title.Controls.Add(Button(Words.Tr ? "English" : "Türkçe", (_, _) => { Words.Tr = !Words.Tr; Build(); }, 110));
        // The theme changes without a rebuild because Theme repaints the existing control tree in
        // place.
        title.Controls.Add(Button(T("Tema", "Theme"), (_, _) => { light = !light; Theme(); }, 90));
        page.Controls.Add(title);
        page.Controls.Add(TextLabel(T("Bilgisayarınız. Verileriniz. Kontrol sizde.", "Your PC. Your Data. Your Control."), 24));
        page.Controls.Add(TextLabel(T("Önce analiz. Açık değişiklik listesi. Onayınızla uygulama.", "Analyze first. Review every change. Apply with your approval."), 11));

        var cards = new FlowLayoutPanel { Width = 950, Height = 170, WrapContents = false };
        // Card(false) is the general profile and Card(true) the gaming one; two 450-pixel cards
        // fit the 950-pixel row without wrapping.
        cards.Controls.Add(Card(false, T("GENEL PERFORMANS", "GENERAL PERFORMANCE"), T("Başlangıç yönetimi ve geri alınabilir 7+ günlük Temp temizliği.\nGüç/üretici ayarları korunur.", "Startup management and reversible 7+ day Temp cleanup.\nPower/vendor settings preserved.")));
        cards.Controls.Add(Card(true, T("OYUN HAZIRLIĞI", "GAME READINESS"), T("Launcher başlangıçları korunur; 14+ günlük Temp ve isteğe bağlı Game Mode.\nGPU yazma kapalı; FPS artışı ölçülmedi.", "Launcher startups retained; 14+ day Temp and optional Game Mode.\nGPU writes off; no FPS gain measured.")));
        page.Controls.Add(cards);

        var actions = new FlowLayoutPanel { Width = 950, Height = 55 };
        actions.Controls.Add(Button(T("Analiz Et ve Optimize Et", "Analyze & Optimize"), async (_, _) => await Analyze(), 270));
        actions.Controls.Add(Button(T("Önceki Ayarları Geri Al", "Restore Previous Settings"), async (_, _) => await Restore(), 270));
        page.Controls.Add(actions);
        page.Controls.Add(TextLabel(T("ŞEFFAFLIK / YAYIN DURUMU", "TRANSPARENCY / RELEASE STATUS"), 11));
        page.Controls.Add(TextLabel(T("İmzasız geliştirme paketi • Ticari yayın: NO-GO\nGüvenlik bileşenleri değiştirilmez. Ağ davranışı bağımsız doğrulanmadı.", "Unsigned development package • Commercial release: NO-GO\nSecurity components are not changed. Network behavior not independently verified."), 11));
        var secondary = new FlowLayoutPanel { Width = 950, Height = 110, AutoSize = false };
        secondary.Controls.Add(Button(T("Gizlilik ve Veriler", "Privacy & Data"), (_, _) => Privacy(), 205));
        // ReadIsolated is passed directly as the Func<string> that Work runs on the thread pool.
        secondary.Controls.Add(Button(T("Uyumluluk Matrisi", "Capability Matrix"), async (_, _) => await Work(GpuAdapters.ReadIsolated), 205));
        secondary.Controls.Add(Button(T("Temizlik Önizlemesi", "Cleanup Preview"), async (_, _) => await Preview(), 205));
        // RunAsync is waited on synchronously, but on a pool thread inside Task.Run, so the UI
        // thread stays free.
        secondary.Controls.Add(Button(T("Kabul Testi", "Acceptance Test"), async (_, _) => await Work(() => Acceptance.RunAsync().GetAwaiter().GetResult()), 205));
        // The older window opens modeless and owned by this form.
        secondary.Controls.Add(Button(T("FPS Araçları (mevcut)", "FPS Tools (existing)"), (_, _) => new MainForm().Show(this), 205));
        secondary.Controls.Add(Button(T("Destek ve Sınırlar", "Support & Limits"), (_, _) => ShowInfo(T("CPU/AMD/Intel sıcaklığı, otomatik oyun-GPU eşlemesi ve otomatik disk bakımı doğrulanmadı. NVAPI/ADLX yalnızca ayrı fiziksel test akışında açık onayla denenebilir; otomatik plana alınmaz. Ana ve fiziksel test ekranları TR/EN; eski uzun tanılarda yerelleştirme eksikleri var. FPS aşaması yeniden açılmaz.", "CPU/AMD/Intel temperature, automatic game-to-GPU mapping and automatic disk maintenance remain unverified. NVAPI/ADLX writes are available only through the separate explicitly approved physical test flow, never the automatic plan. Main and physical screens are TR/EN; long legacy diagnostics still have localization gaps. FPS re-acceptance is not required.")), 205));
        page.Controls.Add(secondary);
        // Joins the histories of five separate stores with CRLF into one report.
        page.Controls.Add(Button(T("İşlem Geçmişi", "Change History"), async (_, _) => await Work(() => ProfileJournal.History() + "\r\n" + GpuOperationStore.History() + "\r\n" + PhysicalGpuValidation.History() + "\r\n" + OptimizationPlan.History() + "\r\n" + ReversibleCleanup.History()), 205));
        // Rebuilding after the dialog closes refreshes the interrupted-operation count that the
        // dialog may have changed.
        page.Controls.Add(Button(T("Fiziksel GPU Doğrulaması", "Physical GPU Validation"), (_, _) => { using var test = new PhysicalGpuDialog(); test.ShowDialog(this); Build(); }, 290));
        // PendingCount reads every journal; if any of them throws, the catch below disables the
        // Analyze and Restore row so no new change can start.
        try { state.Text = T("Hazır. İncelenecek yarım işlem: ", "Ready. Interrupted operations to review: ") + PendingCount(); }
        catch (Exception error)
        {
            state.Text = T("Yerel kayıtlar okunamıyor; yeni ayar değişiklikleri kapalı.", "Local journals unavailable; new settings changes disabled.");
            details.Text = TechnicalLanguage.Error(error);
            actions.Enabled = false;
        }
        // Theme runs last because the freshly created controls still have default colors.
        state.Margin = new(0, 12, 0, 10); page.Controls.Add(state); page.Controls.Add(details); Theme();
    }

    private Button Card(bool game, string name, string description)
    {
        // Clicking a card stores its profile and rebuilds, which moves the filled marker to that
        // card.
        var card = Button((gaming == game ? "● " : "○ ") + name + "\n\n" + description, (_, _) => { gaming = game; Build(); }, 450);
        card.Height = 150; card.TextAlign = ContentAlignment.MiddleLeft; card.Padding = new(18);
        return card;
    }

    private void Theme()
    {
        BackColor = light ? Color.FromArgb(240, 244, 249) : Color.FromArgb(14, 22, 37);
        ForeColor = light ? Color.FromArgb(24, 37, 54) : Color.FromArgb(232, 239, 247);
        // Walks the tree recursively: every control gets the shared foreground, buttons get the
        // card background, teal border and hover color, and everything else gets the form
        // background.
        void Paint(Control c) { c.ForeColor = ForeColor; c.BackColor = c is Button ? (light ? Color.White : Color.FromArgb(28, 43, 62)) : BackColor; if (c is Button b) { b.FlatAppearance.BorderColor = Color.FromArgb(42, 155, 166); b.FlatAppearance.MouseOverBackColor = light ? Color.FromArgb(210, 234, 240) : Color.FromArgb(35, 67, 82); } foreach (Control child in c.Controls) Paint(child); }
        Paint(page);
    }

    /// <summary>
    /// A call made while another job runs returns at once and does not queue the action.
    /// </summary>
    private async Task Work(Func<string> action)
    {
        if (busy) return;
        busy = true; page.Enabled = false; state.Text = T("Çalışıyor — süre tahmini mevcut değil.", "Working — duration estimate unavailable.");
        // After the await, execution resumes on the UI thread, so controls are updated there; the
        // partial-result message is chosen by an ordinal check for the Turkish prefix "Kısmi
        // işlem" on the result, whatever language the UI shows.
        try { var result = await Task.Run(action); details.Text = TechnicalLanguage.Text(result); state.Text = result.StartsWith("Kısmi işlem", StringComparison.Ordinal) ? T("Kısmi işlem: bazı öğeler geri alınmadı ya da atlandı. Ayrıntıları inceleyin.", "Partial operation: some items were not restored or were skipped. Review details.") : T("Sonuç hazır. Ayrıntıları inceleyin.", "Results ready. Review details."); }
        catch (Exception error) { state.Text = T("İşlem başarısız; başarı olarak kaydedilmedi.", "Operation failed; no success recorded."); details.Text = TechnicalLanguage.Error(error); }
        finally { page.Enabled = true; busy = false; }
    }

    /// <summary>
    /// Sums the interrupted records of five stores; an exception from any store propagates to the
    /// caller instead of being counted.
    /// </summary>
    private int PendingCount() => ProfileJournal.Pending() + GpuOperationStore.PendingCount() + PhysicalGpuValidation.PendingRuns().Length + OptimizationPlan.Pending() + ReversibleCleanup.Pending();

    private async Task Analyze() {
        if (busy) return;
        // Any interrupted record blocks analysis entirely, and a failure to read the journals also
        // stops it with the error shown.
        try { if (PendingCount() > 0) { ShowInfo(T("Yarım/kritik kayıtlar var. Önce Geçmiş ve Geri Al ekranını inceleyin.", "Interrupted/critical records exist. Review History and Restore first.")); return; } }
        catch (Exception error) { ShowInfo(TechnicalLanguage.Error(error)); return; }
        var mode = gaming ? OptimizationMode.Gaming : OptimizationMode.General;
        // notes and plan are filled inside the worker lambda and read back on the UI thread after
        // the await.
        var notes = new List<string>(); List<PlanAction>? plan = null;
        // Inventory, startup candidates and GPU capabilities are read on the pool thread; root
        // stays null and cleanup stays empty if locating or previewing the temp folder fails.
        await Work(() => { var inventory = Engine.Inventory(); var starts = StartupManager.Candidates(); gpuCapabilities = GpuAdapters.ReadIsolated(); string? root = null; var cleanup = new List<CleanItem>();
            try { root = SafeCleanup.UserTempRoot(); cleanup = ReversibleCleanup.Preview(root, DateTime.UtcNow, OptimizationPlan.CleanupDays(mode)); }
            catch (Exception error) { notes.Add(TechnicalLanguage.Error(error)); }
            // A known game or installation that is running empties the cleanup list, so the plan
            // holds no cleanup items.
            if (Engine.KnownGameRunning() || Engine.KnownInstallationRunning()) { cleanup.Clear(); notes.Add(T("Bilinen oyun/kurulum açık: temizlik ertelendi.", "Known game/installation running: cleanup postponed.")); }
            // Falls back to (false, null) when reading Game Mode fails, with the error kept as a
            // note.
            var gameMode = (false, (int?)null);
            try { gameMode = Engine.ReadGameMode(); } catch (Exception error) { notes.Add(TechnicalLanguage.Error(error)); }
            // plan is only assigned if every earlier step succeeded; if Work threw, or returned
            // early because another job was running, plan stays null and Analyze returns.
            plan = OptimizationPlan.Build(mode, starts, gameMode, root, cleanup, notes);
            return TechnicalLanguage.Text(inventory) + "\r\n" + string.Join("\r\n", notes) + "\r\n" + Capabilities(); }); if (plan is null) return;
        using var review = new Form { Text = T("Değişiklik Önizlemesi", "Review Changes"), Size = new(900, 710), StartPosition = FormStartPosition.CenterParent, Font = Font };
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, AccessibleName = T("Uygulanacak işlemler", "Actions to apply") };
        // Each action starts checked exactly when its Recommended flag is set.
        foreach (var action in plan) list.Items.Add(action, action.Recommended);
        var info = new TextBox { ContextMenuStrip = LocalizedEditMenu.Strip(), Multiline = true, ReadOnly = true, Dock = DockStyle.Top, Height = 210, ScrollBars = ScrollBars.Vertical, Text = (gaming ? T("Oyun hazırlığı: oyun açık olması gerekmez; launcher başlangıçları korunur, yalnızca 14+ günlük temp adayları. Game Mode seçeneği varsayılan kapalıdır.", "Gaming preparation: no running game required; launcher startups retained, only 14+ day temp candidates. Game Mode option defaults off.") : T("Genel: doğrulanmış isteğe bağlı başlangıç girdileri ve 7+ günlük temp adayları önerilir.", "General: verified optional startup entries and 7+ day temp candidates recommended.")) + "\r\n" + T("Temizlik önce DPAPI şifreli yedek + içerik doğrulaması yapar; geri alınabilir. Yedek korunurken net disk alanı kazancı yoktur. En fazla 16 MiB/dosya, 64 MiB/plan. Kilitli/değişen/bağlantılı dosyalar atlanır. Gerçek GPU yazma, güç ve monitör değişikliği yok. Önerileri kaldırabilir, tek onayla çalıştırabilirsiniz.", "Cleanup first creates and verifies a DPAPI-encrypted recovery copy. No net space gain while retained. Max 16 MiB/file, 64 MiB/plan. Locked/changed/linked files skipped. No native GPU, power or display writes. Uncheck recommendations or execute with one confirmation.") + "\r\n" + string.Join("\r\n", notes) };
        var apply = new Button { Text = T("Onayla ve uygula", "Confirm and Apply"), Dock = DockStyle.Bottom, Height = 44, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = T("İptal", "Cancel"), Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
        // CancelButton lets Escape close the dialog as Cancel, and the apply button's DialogResult
        // closes it with OK.
        review.Controls.Add(list); review.Controls.Add(info); review.Controls.Add(apply); review.Controls.Add(cancel); review.CancelButton = cancel;
        // Any result other than OK discards the plan without making changes.
        if (review.ShowDialog(this) != DialogResult.OK) return;
        // The checked actions are copied into an array before the review dialog is disposed at
        // method end.
        var selected = list.CheckedItems.Cast<PlanAction>().ToArray();
        using var cts = new CancellationTokenSource(); planCancellation = cts;
        // The stop button is added to the form, not to page, so it stays clickable while Work has
        // the page disabled.
        var stop = new Button { Text = T("İptal ve bu plandaki değişiklikleri geri al", "Cancel and restore this plan"), Dock = DockStyle.Bottom, Height = 40 };
        stop.Click += (_, _) => cts.Cancel(); Controls.Add(stop);
        // A block from the acceptance test throws, so Work reports failure instead of success;
        // Execute receives the token and a callback that re-reads PendingCount during execution.
        try { await Work(() => { if (Acceptance.BlockChanges) throw new IOException(T("Kabul testi değişiklikleri engelledi.", "Acceptance test blocked changes.")); return OptimizationPlan.Report(OptimizationPlan.Execute(mode, selected, OptimizationPlan.Folder, Environment.MachineName, Engine.Sid(), cts.Token, true, () => PendingCount() > 0)); }); }
        finally { Controls.Remove(stop); stop.Dispose(); planCancellation = null; Build(); }
    }

    private async Task Restore() {
        // Anything but Yes leaves every setting untouched.
        if (MessageBox.Show(T("Uygulamanın Windows ayarları ve şifreli temizlik yedekleri geri yüklenir; aynı yoldaki yeni dosyalar korunur. Eski teknik araçların yedeksiz silmeleri geri gelmez. Yarım GPU testleri kendi ekranından kurtarılır. Devam?", "Restore app-owned Windows settings and encrypted cleanup copies; preserve newer files at the same path. Legacy deletion without backup cannot be restored. Interrupted GPU tests use their own recovery screen. Continue?"), "Restore", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // The |= operator on bool evaluates its right side every time, so each step runs even
        // after an earlier one reports a restore, and failures collects every step's problems.
        await Work(() => { var failures = new List<string>(); var restored = false;
            restored |= StartupManager.RestoreStep(failures, "Game Mode geri alma", () => [Engine.Restore()]);
            restored |= StartupManager.RestoreStep(failures, "başlangıç geri alma", () => StartupManager.Restore(new RegistryStartupStore(), StartupManager.Folder, Environment.MachineName, Engine.Sid()));
            restored |= StartupManager.RestoreStep(failures, "güç planı geri alma", () => [PowerPlan.Restore()]);
            restored |= StartupManager.RestoreStep(failures, "bekleyen kurtarma incelemesi", () => [PendingRecovery.Inspect(false)]);
            restored |= StartupManager.RestoreStep(failures, "işlem günlüğü incelemesi", () => [ProfileJournal.ReviewRecovered()]);
            restored |= StartupManager.RestoreStep(failures, "temizlik geri alma", () => [ReversibleCleanup.RestoreAll(), OptimizationPlan.ReviewRestored()]);
            return StartupManager.SummarizeRestore(failures, restored); });
    }
    /// <summary>
    /// Read-only listing of temp files older than 7 days; it reports the count and total size in
    /// bytes and masks each path.
    /// </summary>
    private async Task Preview() => await Work(() => { var items = SafeCleanup.Preview(SafeCleanup.UserTempRoot(), DateTime.UtcNow, 7); return T("Salt okunur önizleme. Silme uygulanmadı; şifreli yedekli temizlik profil önizlemesinden tek onayla uygulanabilir.", "Read-only preview. No deletion; encrypted reversible cleanup is available through the profile review with one confirmation.") + $"\r\n{items.Count} files / {items.Sum(x => x.Size)} bytes\r\n" + string.Join("\r\n", items.Select(x => DataPaths.Mask(x.Path))); });
    /// <summary>
    /// Before any Analyze has run, or when the GPU read left it null, a fixed description of the
    /// adapters is shown instead.
    /// </summary>
    private string Capabilities() => gpuCapabilities ?? T("NVAPI DRS / AMD ADLX / Intel IGCL ayrı adaptörlerle sorgulanır. Üretici yazma yolları test kanıtı olmadığından kapalı. Monitör ve güç planı korunur.", "NVAPI DRS / AMD ADLX / Intel IGCL are queried through separate adapters. Vendor writes disabled without validation evidence. Monitor and power plan preserved.");
    private void ShowInfo(string text) => MessageBox.Show(text, "PC Optimizer Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Builds the main form and privacy dialog once for Turkish and once for English, checks the
    /// privacy controls, and returns PASS lines or throws.
    /// </summary>
    internal static string AuditSmoke()
    {
        // The current language is saved so the finally block can restore it after the loop
        // switches languages.
        var initial = Words.Tr;
        var lines = new List<string>();
        try
        {
            foreach (var turkish in new[] { true, false })
            {
                Words.Tr = turkish;
                // CreateControl forces handle creation without showing the form, so the controls
                // are built but no dialog appears.
                using var form = new ProForm(); form.CreateControl();
                using var privacy = form.CreatePrivacyForm(); privacy.CreateControl();
                var deleteButtons = privacy.Controls.OfType<Button>().Select(button => button.Text).ToArray();
                // Only top-level controls are checked: there must be exactly three buttons, none
                // mentioning Backups, and the protected-backup label in the current language.
                if (deleteButtons.Length != 3 || deleteButtons.Any(text => text.Contains("Backups", StringComparison.OrdinalIgnoreCase)) || !privacy.Controls.OfType<Label>().Any(label => label.Text == Words.T("Korunan geri alma yedekleri: bu panelden silinmez.", "Protected recovery backups: cannot be deleted from this panel.")))
                    throw new IOException("Privacy backup controls do not match policy");
                lines.Add("PASS: " + (turkish ? "TR" : "EN") + " primary/privacy controls; protected-backup explanation; only Reports/Logs/Exports deletion offered; no apply/delete invoked");
            }
            return string.Join(Environment.NewLine, lines);
        }
        finally { Words.Tr = initial; }
    }

    private void Privacy() { using var form = CreatePrivacyForm(); form.ShowDialog(this); }

    /// <summary>
    /// The caller owns the returned form; both callers dispose it with using.
    /// </summary>
    internal Form CreatePrivacyForm() { var form = new Form { Text = T("Gizlilik ve Veriler", "Privacy & Data"), Size = new(850, 550), StartPosition = FormStartPosition.CenterParent }; var info = new TextBox { ContextMenuStrip = LocalizedEditMenu.Strip(), Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = DataPaths.DescribeSafely() };
        form.Controls.Add(info);
        form.Controls.Add(new Label { Text = T("Korunan geri alma yedekleri: bu panelden silinmez.", "Protected recovery backups: cannot be deleted from this panel."), Dock = DockStyle.Bottom, Height = 44, AutoSize = false });
        // Each iteration gets its own category variable, so every button deletes only its own
        // category after a Yes confirmation and then refreshes the description; an error replaces
        // the text with its message.
        foreach (var category in new[] { "Reports", "Logs", "Exports" }) { var button = new Button { Text = T("Sil: ", "Delete: ") + DataPaths.DisplayCategory(category), Dock = DockStyle.Bottom, Height = 40 }; button.Click += (_, _) => { if (MessageBox.Show(T("Bu kategorideki yerel dosyalar kalıcı silinecek. Devam?", "Permanently delete local files in this category?"), category, MessageBoxButtons.YesNo) == DialogResult.Yes) { try { DataPaths.DeleteCategory(category); info.Text = DataPaths.DescribeSafely(); } catch (Exception error) { info.Text = error.Message; } } }; form.Controls.Add(button); }
        return form;
    }
}
