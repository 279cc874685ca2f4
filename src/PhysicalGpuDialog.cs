/*
 * Runs the physical GPU validation from a WinForms dialog through child processes and gates its
 * buttons on shared state. Every vendor, game, checkbox and list change ends in Gates, which works
 * out Probe, Run and Recover from the busy flag, the pending journals and the consents. Probe and
 * Run both go through Work, which lets only one body run at a time and shows any exception in the
 * output box. Run builds a new PhysicalRequest or reloads a pending one, asks for a Yes, passes it
 * to a supervisor process and then reads that run's result.json. Smoke builds the dialog in both
 * languages to check that the gates start closed.
 */
using System.Windows.Forms;
using PCOptimizer.Presentation;

namespace PCOptimizer;

/// <summary>
/// The classic window's controlled physical GPU validation: the WPF physical panel's flow in
/// WinForms controls. Probe reads conservative candidates in a child process; Run needs risky
/// features on, an unpackaged build, nothing pending, a candidate and every consent, and a
/// confirmation; Recover restores interrupted per-game NVIDIA journals, else replays a pending
/// run's own request. Every consent starts unchecked and is cleared again after a run.
/// </summary>
internal sealed class PhysicalGpuDialog : Form
{
    /// <summary>
    /// Passed to the probe in place of a game path when the global power test is checked.
    /// </summary>
    private const string GlobalTarget = "NVAPI_CURRENT_GLOBAL_POWER";
    private readonly UiCatalog t = new();
    private readonly FlowLayoutPanel page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(20) };
    private readonly ComboBox vendor = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox game = new() { Width = 620 };
    private readonly CheckBox globalPower, globalConsent, dedicated, currentHost, workloadsClosed, gpuWide;
    private readonly ListBox plans = new() { Width = 820, Height = 90 };
    private readonly Button probe, run, recover;
    private readonly TextBox output = new() { ContextMenuStrip = LocalizedEditMenu.Strip(), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 820, Height = 170 };
    /// <summary>
    /// True while Work runs a body; Gates then disables all three buttons, and Work ignores a
    /// second call instead of queueing it.
    /// </summary>
    private bool busy;

    private CheckBox Check(string text) => new() { Text = text, AutoSize = true, MaximumSize = new(820, 0) };
    /// <summary>
    /// Each click body goes through Work, which catches its exceptions, so none escapes the Click
    /// event.
    /// </summary>
    private Button Action(string text, Func<Task> click) { var b = new Button { Text = text, AutoSize = true, UseMnemonic = false }; b.Click += async (_, _) => await click(); return b; }

    internal PhysicalGpuDialog()
    {
        Text = t["PhysicalValidation"]; Size = new(900, 760); StartPosition = FormStartPosition.CenterParent; Font = new("Segoe UI", 10);
        // NVIDIA is selected before the reset handler is attached below, so this first selection
        // clears nothing.
        vendor.Items.AddRange(new object[] { "NVIDIA", "AMD" }); vendor.SelectedIndex = 0;
        globalPower = Check(t["GlobalPowerTest"]); globalConsent = Check(t["GlobalPowerConsent"]);
        dedicated = Check(t["DedicatedHost"]); currentHost = Check(t["CurrentHostTest"]);
        workloadsClosed = Check(t["WorkloadsClosed"]); gpuWide = Check(t["GpuWideConsent"]);
        var browse = new Button { Text = t["ChooseGame"], AutoSize = true, UseMnemonic = false };
        browse.Click += (_, _) => { using var pick = new OpenFileDialog { Filter = "EXE|*.exe" }; if (pick.ShowDialog(this) == DialogResult.OK) game.Text = pick.FileName; };
        probe = Action(Words.T("Adayları oku (salt okunur)", "Read candidates (read-only)"), Probe);
        run = Action(t["RunPhysical"], () => Run(false));
        recover = Action(t["RecoverPhysical"], () => Run(true));
        // A new probe target or vendor invalidates the candidates and the global consent.
        EventHandler reset = (_, _) => { plans.Items.Clear(); globalConsent.Checked = false; Gates(); };
        // Toggling the global power test switches the probe target between GlobalTarget and the
        // game path, so it also drops the candidates.
        vendor.SelectedIndexChanged += reset; game.TextChanged += reset; globalPower.CheckedChanged += reset;
        // The two host modes exclude each other.
        dedicated.CheckedChanged += (_, _) => { if (dedicated.Checked) currentHost.Checked = false; Gates(); };
        currentHost.CheckedChanged += (_, _) => { if (currentHost.Checked) dedicated.Checked = false; Gates(); };
        foreach (var box in new[] { globalConsent, workloadsClosed, gpuWide }) box.CheckedChanged += (_, _) => Gates();
        plans.SelectedIndexChanged += (_, _) => Gates();
        var row = new FlowLayoutPanel { AutoSize = true };
        row.Controls.AddRange(new Control[] { new Label { Text = t["Vendor"], AutoSize = true }, vendor, browse });
        page.Controls.AddRange(new Control[] { new Label { Text = t["PhysicalWarning"], AutoSize = true, MaximumSize = new(820, 0) }, row, game, globalPower, probe, plans,
            dedicated, currentHost, workloadsClosed, gpuWide, globalConsent, run, recover, output });
        Controls.Add(page);
        output.Text = PhysicalGpuValidation.History();
        Gates();
    }

    /// <summary>
    /// Checks both journal stores; reading them can throw, which Gates treats as pending.
    /// </summary>
    private bool Pending => PhysicalGpuValidation.PendingRuns().Length > 0 || GpuOperationStore.PendingCount() > 0;

    private void Gates()
    {
        bool pending;
        // Unreadable journals count as pending, as everywhere else.
        try { pending = Pending; } catch { pending = true; }
        var plan = plans.SelectedItem as PlanItem;
        probe.Enabled = !busy;
        // Run needs a selected candidate, one host mode and workloads closed. For example, an
        // NVIDIA per-game plan needs no global or GPU-wide consent, a GlobalPower plan also needs
        // globalConsent, and an AMD plan also needs gpuWide.
        run.Enabled = !busy && RiskyFeatures.Enabled && !PackageSafety.Restricted && !pending && plan is not null
            && (plan.Plan.Setting != "GlobalPower" || globalConsent.Checked) && (dedicated.Checked || currentHost.Checked)
            && workloadsClosed.Checked && (plan.Plan.Vendor != "AMD" || gpuWide.Checked);
        // Recover stays hidden unless a run or GPU operation is pending.
        recover.Visible = pending;
        recover.Enabled = !busy && pending && !PackageSafety.Restricted;
    }

    private sealed record PlanItem(PhysicalGpuPlan Plan)
    {
        /// <summary>
        /// Shown in the list as device, setting, then before and desired values, for example "GPU ·
        /// GlobalPower · 1 → 0".
        /// </summary>
        public override string ToString() => $"{Plan.Device} · {Plan.Setting} · {Plan.Before.Value} → {Plan.Desired.Value}";
    }

    private async Task Work(Func<Task> body)
    {
        // Guards against a second click arriving while an awaited body is still running.
        if (busy) return;
        // Calling Gates here disables every button for the duration of the body; the finally block
        // re-enables them.
        busy = true; Gates();
        try { await body(); }
        catch (Exception error) { output.Text = TechnicalLanguage.Error(error); }
        finally { busy = false; Gates(); }
    }

    private Task Probe() => Work(async () =>
    {
        // The global power test needs NVIDIA; otherwise AMD or a real game executable.
        if (!(globalPower.Checked ? (string)vendor.SelectedItem == "NVIDIA" : (string)vendor.SelectedItem == "AMD" || GamingSettings.ValidGamePath(game.Text)))
        { output.Text = t["GameRequired"]; return; }
        var result = await PhysicalGpuProcess.Probe((string)vendor.SelectedItem, globalPower.Checked ? GlobalTarget : game.Text);
        plans.Items.Clear();
        foreach (var plan in result.Plans) plans.Items.Add(new PlanItem(plan));
        // Selecting the first candidate raises SelectedIndexChanged, so Gates runs again with a
        // plan present.
        if (plans.Items.Count > 0) plans.SelectedIndex = 0;
        output.Text = (result.Plans.Length > 0 ? t.Get("PhysicalAnalyzed", result.Plans.Length) : t["NoPhysicalCandidates"]) + "\r\n" + string.Join("\r\n", result.Notes);
    });

    private Task Run(bool recovery) => Work(async () =>
    {
        PhysicalRequest request;
        if (recovery)
        {
            // Interrupted per-game NVIDIA journals are reconciled first, as the main window does.
            var recovered = await Task.Run(() => NvidiaPerGame.RecoverPending());
            // When NVIDIA journals were recovered, this click ends there; a pending physical run
            // needs another Recover click.
            if (recovered > 0) { output.Text = t.Get("NvGameRecovered", recovered); return; }
            var pending = PhysicalGpuValidation.PendingRuns();
            // With nothing left pending, the run history is shown instead.
            if (pending.Length == 0) { output.Text = PhysicalGpuValidation.History(); return; }
            // Recovery replays the original request; it never takes the candidates or consents on
            // screen.
            request = PhysicalGpuValidation.Load<PhysicalRequest>(Path.Combine(PhysicalGpuValidation.RunFolder(pending[0]), "request.json")) with { Recovery = true };
        }
        else
        {
            if (!run.Enabled || plans.SelectedItem is not PlanItem item) return;
            request = new PhysicalRequest(Guid.NewGuid().ToString("N"), Environment.MachineName, Engine.Sid(), item.Plan, dedicated.Checked, true,
                gpuWide.Checked, false, currentHost.Checked, null, globalConsent.Checked);
        }
        // The warning text depends on the case: recovery, the global power setting, or an ordinary
        // physical run.
        var body = recovery ? t["RestoreConfirmBody"] : request.Plan.Setting == "GlobalPower" ? t["GlobalPowerConfirm"] : t["PhysicalConfirmBody"];
        if (MessageBox.Show(this, body + "\r\n\r\n" + request.Plan.Device + " · " + request.Plan.Setting + " · " + request.Plan.Before.Value + " → " + request.Plan.Desired.Value,
                t["PhysicalValidation"], MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        using var process = await PhysicalGpuProcess.StartAuthorized("--physical-supervisor", request);
        // If the supervisor is still running after 120 seconds, WaitAsync throws TimeoutException
        // and Work reports it. The result read and the consent clearing below are then skipped.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(120));
        // The supervisor writes result.json into the run's folder, so the result is read from
        // disk, not from the process.
        var result = PhysicalGpuValidation.Load<PhysicalResult>(Path.Combine(PhysicalGpuValidation.RunFolder(request.RunId), "result.json"));
        output.Text = PhysicalGpuValidation.StatusText(result.Status) + " [" + result.Status + "] · " + PhysicalGpuValidation.AcceptanceResult(result) + "\r\n"
            + DataPaths.Mask(result.Detail) + "\r\n" + PhysicalGpuValidation.WriteReport(request, result);
        // Every consent is cleared after a run, so the next run needs fresh confirmation.
        foreach (var box in new[] { dedicated, currentHost, workloadsClosed, gpuWide, globalConsent, globalPower }) box.Checked = false;
        plans.Items.Clear();
    });

    /// <summary>
    /// Builds the dialog in Turkish and English without showing it, and checks that no consent
    /// starts given, that Run starts disabled and that no candidate exists before a probe.
    /// </summary>
    internal static string Smoke()
    {
        // The language flag is global, so it is saved here and restored in finally after both
        // passes.
        var initial = Words.Tr;
        var lines = new List<string>();
        try
        {
            foreach (var turkish in new[] { true, false })
            {
                Words.Tr = turkish;
                using var dialog = new PhysicalGpuDialog();
                // Creates the window handles and raises the initial events without showing the
                // form.
                dialog.CreateControl();
                // Any consent already checked, an enabled Run or a candidate listed means the
                // gates do not start closed, so the check throws.
                if (new[] { dialog.globalPower, dialog.globalConsent, dialog.dedicated, dialog.currentHost, dialog.workloadsClosed, dialog.gpuWide }.Any(box => box.Checked)
                    || dialog.run.Enabled || dialog.plans.Items.Count != 0)
                    throw new InvalidOperationException("Physical validation gates do not start closed");
                lines.Add("PASS: " + (turkish ? "TR" : "EN") + " physical GPU dialog; every consent unchecked; Run disabled; no candidate before a probe; nothing started");
            }
            return string.Join(Environment.NewLine, lines);
        }
        finally { Words.Tr = initial; }
    }
}
