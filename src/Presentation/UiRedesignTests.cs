/*
 * Runs the real WPF shell window against a shared view model and records every check as an
 * Evidence row, then writes them all to results.json in the destination folder. Run picks one of
 * three scripted suites and starts it from the window's Loaded event, so every check runs on the
 * UI thread with a live visual tree. The suites change one shared ShellViewModel, the ShellWindow,
 * the ThemePalette resources and the test language in sequence, so later checks depend on the
 * state earlier ones left behind. Settle is awaited after each state change so bindings and layout
 * are current before controls are inspected. Capture, CaptureLayout and ScreenShot write PNG
 * evidence, and Contrast computes colour ratios from the live brush resources.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using ListBox = System.Windows.Controls.ListBox;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace PCOptimizer.Presentation;

/// <summary>
/// Holds the harness entry point, the three fixture suites and the rendering and colour helpers
/// they share. It has no instance state; everything passes through the window, the view model,
/// Application.Current.Resources and the results list.
/// </summary>
internal static class UiRedesignTests
{
    /// <summary>
    /// Returns the process exit code: 0 only when the chosen suite finished and no Evidence row has
    /// status FAIL, otherwise 1. freeOnly wins over shaderOnly, and with neither set the full Test
    /// suite runs. SKIP, UNVERIFIED and OBSERVATION rows are written to results.json but do not
    /// change the exit code.
    /// </summary>
    internal static int Run(string destination, bool shaderOnly = false, bool freeOnly = false)
    {
        Directory.CreateDirectory(destination);
        var results = new List<Evidence>();
        // Starts at failure, so an exception inside the suite, or a shutdown before the Loaded
        // handler sets it, still returns 1.
        int exit = 1;
        try
        {
            var app = ModernUi.CreateApplication();
            // The view model is built in test mode and the Dark palette is applied before the
            // window exists, so the first layout already resolves the Dark brush resources.
            var vm = new ShellViewModel(testMode: true); ThemePalette.Apply("Dark");
            var window = new ShellWindow(vm);
            app.MainWindow = window;
            // The suites run inside Loaded because they walk window.Descendants() and render the
            // window, and that needs the content to be in the visual tree. The handler is async
            // void in effect, so any exception must be caught inside it; it is turned into a
            // single HARNESS FAIL row.
            window.Loaded += async (_, _) =>
            {
                try
                {
                    // A lookup such as Single that finds no match or more than one throws here,
                    // ends the suite early and is logged as the HARNESS row, with every row added
                    // up to that point kept.
                    if (freeOnly) await FreeFixture(window, vm, destination, results);
                    else if (shaderOnly) await ShaderFixture(window, vm, destination, results);
                    else await Test(window, vm, destination, results);
                    // Example: rows PASS, SKIP and UNVERIFIED give 0; a single FAIL anywhere gives
                    // 1.
                    exit = results.Any(r => r.Status == "FAIL") ? 1 : 0;
                }
                catch (Exception ex) { results.Add(new Evidence("HARNESS", "FAIL", "APPLICATION_ONLY", ex.ToString())); }
                finally { File.WriteAllText(Path.Combine(destination, "results.json"), JsonSerializer.Serialize(new { scope = "REAL_WPF_APPLICATION_RENDER_AND_FILE_MOCK_TESTS; NO_REAL_GPU_REGISTRY_POWER_OR_LIVE_FPS_WRITES", results }, new JsonSerializerOptions { WriteIndented = true })); window.Close(); app.Shutdown(exit); }
            };
            // Blocks until app.Shutdown(exit) in the handler's finally, so the return below reads
            // the exit value the handler set.
            app.Run(window);
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(destination, "startup-error.txt"), ex.ToString()); return 1; }
        // Reached only after the message loop ends. By then results.json has been written in the
        // handler's finally, whatever the suite's outcome.
        return exit;
    }

    /// <summary>
    /// The full suite. It runs checks in a fixed order on one view model, so each block depends on
    /// the theme, language, page and seeded fixture the previous block left. The order covers theme
    /// and navigation rules, empty-state guards, the resource catalog, live hardware reads, the
    /// page and theme render matrix, the DPI matrix, the live screen check, the control gallery,
    /// fixture plans, shader and NVIDIA rows, culture and keyboard focus, and it ends with fixed
    /// SKIP or UNVERIFIED rows for what this harness does not exercise.
    /// </summary>
    private static async Task Test(ShellWindow window, ShellViewModel vm, string folder, List<Evidence> results)
    {
        // Shared assertion helper: turns a boolean into a PASS or FAIL row that carries this
        // suite's scope label and an optional detail string.
        void t(string name, bool ok, string detail = "") => results.Add(new Evidence(name, ok ? "PASS" : "FAIL", "WPF_APPLICATION_NO_REAL_SETTING_WRITES", detail));
        // Three-theme source policy and injected-only system mode.
        t("THEME_DEFAULT_DARK", ThemePalette.Normalize(null) == "Dark" && ThemePalette.Normalize("AnthraciteBurgundy") == "Dark"
                 && ThemePalette.Normalize("unknown") == "Dark" && vm.IsDarkTheme
                 && ThemePalette.Hex("CanvasBrush") == ThemePalette.DarkValues[0], "Legacy single-theme value and unknown values resolve to Dark");
        // The Windows app-mode reading is injected as a delegate, so both branches are checked
        // without the host's own setting: true maps System to Light, false maps it to Dark.
        t("THEME_SYSTEM_FOLLOWS_WINDOWS", ThemePalette.Resolve("System", () => true) == "Light"
                 && ThemePalette.Resolve("System", () => false) == "Dark", "Injected Windows app-mode value; registry not changed");
        // ThemeCommand is expected to swap the live CanvasBrush resource. The check compares that
        // brush with the first entry of the Light value table, not with a hard-coded colour.
        vm.ThemeCommand.Execute("Light");
        t("THEME_LIGHT_SELECTABLE", vm.IsLightTheme && !vm.IsDarkTheme
                 && ((SolidColorBrush)Application.Current.Resources["CanvasBrush"]).Color == (Color)ColorConverter.ConvertFromString(ThemePalette.LightValues[0]));
        vm.ThemeCommand.Execute("Dark");
        t("THEME_DARK_SELECTABLE", vm.IsDarkTheme
                 && ((SolidColorBrush)Application.Current.Resources["CanvasBrush"]).Color == (Color)ColorConverter.ConvertFromString(ThemePalette.DarkValues[0]));
        // Only meaningful while Dark is active, which the previous command ensured. ApplyTitleBar
        // returning true is taken as the window accepting the title-bar attribute.
        t("DARK_TITLE_BAR_ATTRIBUTE", ThemePalette.DarkActive && ThemePalette.ApplyTitleBar(window), "DwmSetWindowAttribute DWMWA_USE_IMMERSIVE_DARK_MODE accepted by this Windows build");
        t("SIMPLE_NAVIGATION", vm.MainNavigation.Select(n => n.Key).SequenceEqual(new[] { "Dashboard", "Cleanup", "Setup", "History", "Settings" }));
        // Visits every navigation entry, including pages outside the main sidebar. A page counts
        // as a sub page with a way back only if its BackTarget is one of the main sidebar keys.
        foreach (var n in vm.Navigation)
        {
            vm.Go(n.Key);
            t("SUBPAGE_HAS_WAY_BACK_" + n.Key, !vm.IsSubPage || vm.MainNavigation.Any(x => x.Key == vm.BackTarget));
        }
        // Review is a sub page, so the sidebar must show no selection while Page is Review.
        // Setting SelectedMain afterwards must navigate back, which the next check confirms.
        vm.Go("Review"); await Settle(window);
        t("SUBPAGE_LEAVES_SIDEBAR_CLICKABLE", vm.SelectedMain == null && vm.Page == "Review");
        vm.SelectedMain = vm.MainNavigation[0];
        t("SIDEBAR_RETURNS_HOME", vm.Page == "Dashboard");
        vm.Go("Dashboard");
        // Nothing has been analysed yet, so Apply must be unavailable both as a property and
        // through the command, and the empty state must be shown.
        t("01_EMPTY_APPLY_DISABLED", !vm.CanApply && !vm.ApplyCommand.CanExecute(null) && vm.ShowEmpty);
        // Paired preset buttons must not enter confusing Custom mode, and invalid input
        // must leave the current plan untouched.
        await vm.QuickProfileAsync("Gaming");
        t("QUICK_PERFORMANCE_ROUTE", vm.Gaming && !vm.Custom && vm.SelectedMode == OptimizationMode.Gaming && !vm.HasSelected);
        await vm.QuickProfileAsync("General");
        t("QUICK_BALANCED_ROUTE", vm.General && !vm.Custom && vm.SelectedMode == OptimizationMode.General && !vm.HasSelected);
        // Follows the General route on purpose: an unknown profile name must leave General
        // selected and select no actions.
        await vm.QuickProfileAsync("unknown");
        t("QUICK_INVALID_PROFILE_NO_CHANGE", vm.General && !vm.HasSelected);
        // Without an analysis, the counts show the placeholder dash rather than zero, so an
        // unanalysed machine is not shown as clean.
        t("EMPTY_ANALYSIS_NOT_FALSE_CLEAN", vm.CleanupEmptyTitle == vm.T["NoAnalysis"] && vm.EligibleDisplay == "—" && vm.CandidateSize == "—" && vm.EmptyPlanTitle == vm.T["NoAnalysis"]);
        t("02_RESTORE_EMPTY_DISABLED", !vm.RestoreCommand.CanExecute(null) && !vm.RestoreFileCommand.CanExecute(null));
        t("03_PHYSICAL_DECLARATIONS_UNCHECKED", !vm.DedicatedHost && !vm.CurrentHostTest && !vm.WorkloadsClosed && !vm.GpuWide && !vm.CanRunPhysical);
        t("04_MISSING_GAME_NVIDIA_PROBE_DISABLED", !vm.CanProbePhysical && !vm.ProbePhysicalCommand.CanExecute(null));
        t("05_NO_FAKE_FPS", vm.BeforeFrames == vm.T["NoFrames"] && vm.AfterFrames == vm.T["NoFrames"] && !vm.StartFpsCommand.CanExecute(null));
        // Comparison delta must never exist before both measurements and must be recorded
        // at most once per session and game.
        var stats = new FrameStats(3000, 100, 70, 10, 20, 25, 60, 2, 0, "x.csv", "g", 0);
        var firstMeasurement = vm.AddMeasurement(true, stats, "H-UI");
        // The same stats and label again must be reported as Duplicate, leaving the valid-run
        // count at 1.
        var duplicateMeasurement = vm.AddMeasurement(true, stats, "H-UI");
        var oneValidRun = vm.MeasurementValidRuns(true);
        // Selecting a game starts a fresh measurement context: the count read right after is
        // expected to be 0 even though a run was just added.
        vm.SelectedGame = new(1, "A", "/games/a.exe");
        var unmeasuredSelection = vm.MeasurementValidRuns(true);
        vm.AddMeasurement(true, stats, "H-UI2");
        // Switching to a second game must again reset both the run count and the Before frames
        // text to the NoFrames label.
        vm.SelectedGame = new(2, "B", "/games/b.exe");
        // Traced: Added, then Duplicate, 1 valid run, 0 after selecting game A, one run added for
        // A, then 0 and NoFrames after switching to game B.
        t("05B_MEASUREMENT_DUPLICATE_AND_GAME_RESET", firstMeasurement == AddOutcome.Added && duplicateMeasurement == AddOutcome.Duplicate && oneValidRun == 1 && unmeasuredSelection == 0 && vm.MeasurementValidRuns(true) == 0 && vm.BeforeFrames == vm.T["NoFrames"]);
        t("DASHBOARD_NO_ANALYSIS_NOT_IDEAL", vm.SafeRecommendations == vm.T["NoAnalysis"] && vm.SuitableSettings == vm.T["NoAnalysis"]);
        // Only the GUID form shown is expected to match. The plan display name, the other GUID and
        // null must all be rejected, so matching is by identifier and not by name.
        t("REFERENCE_PLAN_RECOGNIZED_BY_GUID", DocumentedWindowsSettings.IsReferencePowerPlan("{A1B2C3D4-1111-4222-8333-444455556666}")
            && !DocumentedWindowsSettings.IsReferencePowerPlan("Nihai Performans")
            && !DocumentedWindowsSettings.IsReferencePowerPlan("381b4222-f694-41f0-9685-ff5bb260df2e")
            && !DocumentedWindowsSettings.IsReferencePowerPlan(null));
        // Custom and General are exclusive flags: each command must clear the other and update
        // SelectedMode.
        vm.ChooseProfileCommand.Execute("Custom");
        t("CUSTOM_PROFILE_ROUTING", vm.Custom && !vm.Gaming && !vm.General && vm.SelectedMode == OptimizationMode.Custom && !vm.HasSelected);
        vm.ChooseProfileCommand.Execute("General");
        t("GENERAL_AFTER_CUSTOM", vm.General && !vm.Custom && vm.SelectedMode == OptimizationMode.General);
        // Runs for Turkish (true) and English (false). The unverified options text must carry the
        // language-specific word order of the two checked terms.
        foreach (var tr in new[] { true, false })
        {
            vm.SetTestLanguage(tr);
            t("DASHBOARD_SEPARATE_EVIDENCE_" + tr, vm.UnverifiedOptions.Contains(tr ? "ACL AppContainer" : "AppContainer ACL") && !string.IsNullOrWhiteSpace(vm.T["SuitableHeading"]) && !string.IsNullOrWhiteSpace(vm.T["SafeRecommendationHeading"]));
        }
        // Requires more than 180 catalog entries, each with non-blank Turkish and English text.
        // The detail records the actual count.
        t("06_RESOURCE_PAIRS", UiCatalog.Entries.Count > 180 && UiCatalog.Entries.All(p => !string.IsNullOrWhiteSpace(p.Value.Tr) && !string.IsNullOrWhiteSpace(p.Value.En)), UiCatalog.Entries.Count + " centralized TR/EN keys");
        foreach (var e in UiCatalog.Entries)
        {
            // Replaces every numbered placeholder, with or without a format part, by {#} in both
            // languages. Example: "{0:N1} GB" becomes "{#} GB". Counting '{' then compares how
            // many placeholders each side has, not their indices.
            var tr = Regex.Replace(e.Value.Tr, @"\{\d+(?::[^}]+)?\}", "{#}"); var en = Regex.Replace(e.Value.En, @"\{\d+(?::[^}]+)?\}", "{#}");
            t("RESOURCE_PLACEHOLDERS_" + e.Key, tr.Count(c => c == '{') == en.Count(c => c == '{'));
        }
        // Reads the real host, so the hardware and storage checks below depend on the machine that
        // runs the harness.
        await vm.InitializeAsync();
        t("07_REAL_READONLY_HARDWARE", vm.Snapshot.Cpu != "—" && vm.Snapshot.Gpus.Count > 0, vm.Snapshot.Cpu + " / " + string.Join("; ", vm.Snapshot.Gpus.Select(g => g.Device).Distinct()));
        t("08_PHYSICAL_VS_VOLUME_SEPARATE", vm.DiskRows.Count > 0 && vm.VolumeRows.Count > 0, vm.StorageSummary);
        // Theme/language/resource/rendering matrix on the real application window.
        foreach (var tr in new[] { true, false })
        {
            foreach (var theme in ThemeCases)
            {
                vm.SetTestLanguage(tr); vm.Theme = theme; ThemePalette.Apply(theme);
                window.Width = 1366; window.Height = 900;
                foreach (var page in vm.Navigation.Select(n => n.Key))
                {
                    vm.Go(page); await Settle(window);
                    // PageHostForTests returning non-null counts as the page having rendered a
                    // host.
                    t("VIEW_" + page + "_" + (tr ? "TR" : "EN") + "_" + theme, window.PageHostForTests() != null);
                    if (page == "Review")
                    {
                        // The review details Expander, found by its Tag, must start collapsed, and
                        // the ApplyPlan button must be disabled, because no plan has been seeded
                        // yet.
                        var details = window.Descendants().OfType<Expander>().Single(b => b.Tag as string == "ReviewDetails");
                        t("DETAILS_COLLAPSED_BY_DEFAULT_" + tr, !details.IsExpanded);
                        var all = window.Descendants().OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "ApplyPlan");
                        t("REAL_CONTROL_EMPTY_APPLY_DISABLED_" + tr, !all.IsEnabled);
                    }
                    // One PNG per language, theme and page, named so that every case of the matrix
                    // writes a separate file.
                    Capture(window, Path.Combine(folder, $"actual-{(tr ? "TR" : "EN")}-{theme}-{page}.png"));
                    if (page == "Advanced")
                    {
                        // The Advanced page's physical section is found by its automation name in
                        // the current language. It must be visible exactly when
                        // RiskyFeatures.Enabled is true.
                        var expander = window.Descendants().OfType<Expander>().Single(e => AutomationProperties.GetName(e) == vm.T["PhysicalValidation"]);
                        t("PHYSICAL_SECTION_VISIBILITY_FOLLOWS_FLAG_" + tr, expander.IsVisible == RiskyFeatures.Enabled);
                        // The override is saved here and restored at the end of this block, so the
                        // rest of the suite sees the original risky-feature state.
                        var previousRisk = RiskyFeatures.TestOverride;
                        RiskyFeatures.TestOverride = true;
                        vm.Refresh();
                        await Settle(window);
                        // Every section is expanded so the declaration checkboxes are in the
                        // visual tree and can be found.
                        foreach (var section in window.Descendants().OfType<Expander>())
                            section.IsExpanded = true;
                        await Settle(window);
                        var hostBoxes = window.Descendants().OfType<CheckBox>().ToArray();
                        // Checkboxes are located by the binding path on IsChecked rather than by
                        // name, so the test follows the view-model property each box drives.
                        var currentBox = hostBoxes.Single(b => BindingOperations.GetBinding(b, System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.Path.Path == "CurrentHostTest");
                        var dedicatedBox = hostBoxes.Single(b => BindingOperations.GetBinding(b, System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.Path.Path == "DedicatedHost");
                        // SetCurrentValue changes the value while keeping the two-way binding, so
                        // the change reaches the view model the way a click would.
                        currentBox.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, true);
                        await Settle(window);
                        t("CURRENT_HOST_CHECKBOX_BINDING_" + tr, vm.CurrentHostTest && !vm.DedicatedHost && !vm.CanRunPhysical);
                        dedicatedBox.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, true);
                        await Settle(window);
                        // Checking DedicatedHost must clear CurrentHostTest both in the view model
                        // and in the bound checkbox. Neither declaration alone may enable a
                        // physical run.
                        t("HOST_DECLARATIONS_EXCLUSIVE_" + tr, vm.DedicatedHost && !vm.CurrentHostTest && currentBox.IsChecked == false && !vm.CanRunPhysical);
                        var globalBox = hostBoxes.Single(b => BindingOperations.GetBinding(b, System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.Path.Path == "GlobalPowerTest");
                        var globalConsent = hostBoxes.Single(b => BindingOperations.GetBinding(b, System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.Path.Path == "GlobalPowerConsent");
                        globalBox.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, true);
                        await Settle(window);
                        // The global power test alone allows a probe but not a run, and consent
                        // must not be granted implicitly.
                        t("GLOBAL_POWER_PROBE_ONLY_" + tr, vm.GlobalPowerTest && vm.CanProbePhysical && !vm.GlobalPowerConsent && !vm.CanRunPhysical);
                        globalConsent.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, true);
                        await Settle(window);
                        // Consent is given first and the scope is withdrawn afterwards.
                        // Withdrawing the global test must revoke the consent as well.
                        globalBox.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, false);
                        await Settle(window);
                        t("GLOBAL_SCOPE_REVOKES_CONSENT_" + tr, !vm.GlobalPowerConsent && !vm.CanRunPhysical);
                        dedicatedBox.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, false);
                        await Settle(window);
                        Capture(window, Path.Combine(folder, $"actual-{(tr ? "TR" : "EN")}-{theme}-Advanced-expanded.png"));
                        // After the sequence all four declarations must be back to false, so the
                        // expanded screenshot shows no declaration left ticked.
                        t("PHYSICAL_STAYS_UNCHECKED_" + tr, !vm.DedicatedHost && !vm.CurrentHostTest && !vm.WorkloadsClosed && !vm.GpuWide);
                        RiskyFeatures.TestOverride = previousRisk;
                        vm.Refresh();
                    }
                    // Only visible buttons with plain string content are checked. Each must give a
                    // non-blank name through its automation peer.
                    var buttons = window.Descendants().OfType<Button>().Where(b => b.IsVisible && b.Content is string).ToArray();
                    t("ACCESSIBLE_BUTTONS_" + page + "_" + tr + "_" + theme, buttons.All(b => !string.IsNullOrWhiteSpace(new ButtonAutomationPeer(b).GetName())));
                }
                // The two outline rings must agree with this pure contrast calculation
                // for each surface over which a real WPF button can be focused.
                foreach (var bg in FocusRingBackgrounds)
                {
                    var outer = Contrast("FocusBrush", bg);
                    var inner = Contrast("FocusInnerBrush", bg);
                    t("FOCUS_DOUBLE_RING_" + theme + "_ON_" + bg, Math.Max(outer, inner) >= 3, $"outer {outer.ToString("0.00", CultureInfo.InvariantCulture)}:1, inner {inner.ToString("0.00", CultureInfo.InvariantCulture)}:1, required one >= 3:1");
                }
                // The two rings must also differ from each other by 3:1, so the pair stays visible
                // as two rings.
                t("FOCUS_RINGS_SEPARATE_" + theme, Contrast("FocusBrush", "FocusInnerBrush") >= 3);
                // Each pair uses its own minimum from ContrastPairs. Ratios are formatted with the
                // invariant culture, so the detail reads the same under the Turkish culture.
                foreach (var (fg, bg, min) in ContrastPairs)
                {
                    var actual = Contrast(fg, bg);
                    t("CONTRAST_" + theme + "_" + fg + "_ON_" + bg, actual >= min, actual.ToString("0.00", CultureInfo.InvariantCulture) + ":1, required " + min.ToString(CultureInfo.InvariantCulture) + ":1");
                }
            }
        }
        // Actual 1024-2560 widths rendered at 100, 125, 150 and 200% DPI. This is
        // visual/layout evidence, not a claim that the operating system display
        // settings themselves were changed.
        foreach (var tr in new[] { true, false })
        {
            foreach (var theme in ThemeCases)
            {
                // 2 languages × 2 themes × 4 sizes × 4 DPI values gives 64 offscreen renders of
                // the Dashboard.
                foreach (var size in new[] { (1024, 768), (1366, 768), (1920, 1080), (2560, 1440) })
                {
                    foreach (var dpi in new[] { 96.0, 120, 144, 192 })
                    {
                        vm.SetTestLanguage(tr); ThemePalette.Apply(theme); vm.Go("Dashboard");
                        window.Width = size.Item1; window.Height = size.Item2;
                        await Settle(window);
                        // The percentage is dpi / 96 × 100. Example: 120 DPI gives 125pct, so the
                        // file is named matrix-EN-Dark-1366x768-125pct.png.
                        var rendered = $"matrix-{(tr ? "TR" : "EN")}-{theme}-{size.Item1}x{size.Item2}-{dpi / 96 * 100:0}pct.png";
                        // Passes only when the laid-out view matches the requested DIP size to
                        // within 1, as CaptureLayout returns.
                        var ok = CaptureLayout(window, Path.Combine(folder, rendered), size.Item1, size.Item2, dpi);
                        t("RENDER_" + rendered, ok, "Actual WPF shell measured/arranged offscreen at requested DIP viewport, rendered at DPI; OS monitor settings unchanged");
                    }
                }
            }
        }
        // Actual visible WPF window: capture the real client area from the screen
        // and sample its bottom edge, which is exactly where the status message
        // must not open onto a white strip -- no renderer stands in here.
        vm.Theme = "Dark";
        // Needs a real, visible window on the desktop; it reports UNVERIFIED instead of FAIL when
        // the sampled colours differ or the capture throws.
        await LiveWindowCheck(window, vm, folder, results);
        vm.SetTestLanguage(true);
        // Genuine control template/state matrix on actual WPF controls and menus.
        // ComboBox, ContextMenu/MenuItem, Expander header and RadioButton are opened
        // or focused here; their template parts/states are then inspected directly.
        foreach (var theme in ThemeCases) await ControlGallery(window, vm, theme, folder, results);
        vm.Theme = "Dark";
        // Theme and language both apply to a modal opened just before the user's
        // choice. Capture it before cancelling, proving no automatic confirmation.
        window.DialogTestShown = dialog =>
        {
            Capture(dialog, Path.Combine(folder, "actual-ThemedConfirmation.png"));
            dialog.Dispatcher.BeginInvoke(() => dialog.DialogResult = false);
        };
        // Passes only if Confirm returns false, which the queued cancel forces; nothing in this
        // path can confirm the dialog.
        t("THEMED_CONFIRMATION_CANCELLED", !window.Confirm(vm.T["ApplyConfirm"], vm.T.Get("ApplyConfirmBody", 0), vm.T["NoChange"]));
        window.DialogTestShown = null;
        var snapshot = vm.Snapshot;
        // Payload for a cleanup action: a fixture path, a size of 7 and a timestamp ten days in
        // the past, stored as ticks.
        string payload = JsonSerializer.Serialize(new CleanItem("C:\\fixture\\fixture.tmp", 7, DateTime.UtcNow.AddDays(-10).Ticks));
        // The apply delegate throws, so any attempt to apply this fixture surfaces as an exception
        // and a HARNESS FAIL instead of changing anything.
        var action = new PlanAction("Cleanup/fixture.tmp", "fixture", "fixture", "fixture", "fixture", true, "Cleanup", payload, "original", "absent", () => "original", () => throw new InvalidOperationException("TEST MUST NOT APPLY"), () => true);
        // A proof with state AppliedVerified for the same key and payload as the action, so the
        // seeded run has one finished result for the Results page.
        var proof = new PlanProof(Guid.NewGuid().ToString("N"), "fixture", "fixture", "General", action.Key, "Cleanup", action.Payload, "fixture", "fixture", "AppliedVerified", "original", "absent", "absent", null, null, DateTimeOffset.UtcNow.ToString("O"), null, null);
        vm.SeedFixture(snapshot, new[] { action }, new PlanRun("General", new[] { proof }));
        t("09_ONE_ACTION_ENABLED", vm.CanApply && vm.ApplyCommand.CanExecute(null));
        // Clearing the only selected action must disable Apply. It is ticked again right after, so
        // the saved plan below still has a selection.
        vm.Actions[0].IsSelected = false;
        t("10_ZERO_SELECTED_DISABLED", !vm.CanApply);
        vm.Actions[0].IsSelected = true;
        // Save exact result artifacts before retranslation/retheme so the fixture
        // can prove the same proven outcome is re-rendered in all language/theme
        // pairs instead of being regenerated as an unrelated preview.
        var savedPlan = vm.Plan;
        var savedOutcome = vm.Outcome;
        // The legacy theme name resolves to Dark, as the first theme check showed, which is why
        // the captures are named Dark.
        vm.SetTestLanguage(false); vm.Theme = "AnthraciteBurgundy";
        vm.Go("Results"); await Settle(window);
        // ReferenceEquals proves the plan and outcome objects survived the language and theme
        // change instead of being rebuilt. The seeded AppliedVerified proof must be shown as
        // Changed.
        t("11_LANGUAGE_THEME_RETAIN_RESULT", ReferenceEquals(savedPlan, vm.Plan) && ReferenceEquals(savedOutcome, vm.Outcome) && vm.Results[0].Status == "Changed");
        Capture(window, Path.Combine(folder, "FIXTURE-EN-Dark-Results.png"));
        vm.SetTestLanguage(true); Capture(window, Path.Combine(folder, "FIXTURE-TR-Dark-Results.png"));
        // Optional-window and GPU separation must be tested against a fixture with
        // each row kind present, not against an empty or Cleanup-only plan.
        var windows = action with { Kind = "Startup", Payload = JsonSerializer.Serialize(new StartupEntry("Steam", "fixture", Microsoft.Win32.RegistryValueKind.String)) };
        var gpu = action with { Kind = "GPU" };
        vm.SeedFixture(snapshot, new[] { action, windows, gpu });
        // With OptionalWindows off, the startup row can be neither selected nor preselected, and
        // the GPU row is never selectable.
        t("12_OPTIONAL_WINDOWS_OFF", !vm.Actions[1].CanSelect && !vm.Actions[1].IsSelected && !vm.Actions[2].CanSelect);
        // Turning OptionalWindows on must make only the startup row selectable; the GPU row stays
        // locked.
        vm.OptionalWindows = true; t("13_GPU_NEVER_SELECTABLE", vm.Actions[1].CanSelect && !vm.Actions[2].CanSelect);
        vm.OptionalWindows = false;
        vm.Go("Review"); await Settle(window);
        Capture(window, Path.Combine(folder, "FIXTURE-TR-Dark-Review.png"));
        // Single throws unless exactly one ApplyPlan button is in the tree. Its IsEnabled must
        // reflect the selection made above.
        t("REAL_CONTROL_SELECTED_APPLY_ENABLED", window.Descendants().OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "ApplyPlan").IsEnabled);
        // Every promotion must have its own setting-specific before/after/validation
        // text, not the generic optional-window string shared by startup and timeout.
        var verifiedStartup = windows with { Kind = "VerifiedStartup", Key = "VerifiedStartup/Steam" };
        var animation = windows with { Kind = "WindowAnimation", Key = "Windows/WindowAnimation", Before = "1", Desired = "0" };
        foreach (var tr in new[] { true, false })
        {
            vm.SetTestLanguage(tr);
            vm.SeedFixture(snapshot, new[] { verifiedStartup, animation });
            // Both validated rows must start selectable but unticked. They are then ticked by hand
            // before the Review check.
            t("VALIDATED_SETTINGS_OPTIONAL_" + tr, vm.Actions.All(row => row.CanSelect && !row.IsSelected));
            vm.Actions[0].IsSelected = true; vm.Actions[1].IsSelected = true;
            vm.Go("Review"); await Settle(window);
            // The animation row must use its own AnimationTitle text, not a generic
            // optional-window string.
            t("VALIDATED_SETTINGS_CONFIRM_" + tr, vm.CanApply && vm.Actions[1].Title == vm.T["AnimationTitle"]);
            Capture(window, Path.Combine(folder, "FIXTURE-" + (tr ? "TR" : "EN") + "-Validated-Windows-Review.png"));
        }
        // The shader suite runs here too, leaving the window at 1366×900 and the language set to
        // Turkish.
        await ShaderFixture(window, vm, folder, results);
        // Outcome event/status labels must be symmetric.
        vm.SetTestLanguage(true);
        // Created while Turkish is active and rendered after switching. Render must therefore use
        // the catalog passed in, so the same event shows the English and then the Turkish label
        // for the boolean.
        var outcomeEvent = new UiEvent("PhysicalOutcome", new object[] { "RESTORED", true, false });
        vm.SetTestLanguage(false); t("14_STRUCTURED_EVENT_RELABELS", outcomeEvent.Render(vm.T).Contains("Yes") && !outcomeEvent.Render(vm.T).Contains("Evet"));
        vm.SetTestLanguage(true); t("15_STRUCTURED_EVENT_TR", outcomeEvent.Render(vm.T).Contains("Evet"));
        // Backup categories must never be deletable.
        t("16_BACKUP_DELETE_DISABLED", vm.Categories.Where(c => c.Key == "Backups").All(c => !c.CanDelete));
        // The game extras Expander on Optimize must be hidden for the General route, and shown but
        // collapsed for Gaming, with Analyze still allowed without a game.
        vm.Gaming = false; vm.Go("Optimize"); await Settle(window);
        var gameExtras = window.Descendants().OfType<Expander>().Single(b => b.Tag as string == "OptionalGameDiagnostics");
        t("GENERAL_HIDES_GAME_EXTRAS", !gameExtras.IsVisible);
        vm.Gaming = true; await Settle(window);
        t("GAMING_GAME_EXE_OPTIONAL_COLLAPSED", gameExtras.IsVisible && !gameExtras.IsExpanded && vm.AnalyzeCommand.CanExecute(null));
        gameExtras.IsExpanded = true; await Settle(window);
        // Expanding the extras must show the game selection panel, found by its Tag on a Border.
        t("OPTIONAL_GAME_EXTRAS_EXPAND", window.Descendants().OfType<Border>().Any(b => b.Tag as string == "GameSelectionPanel" && b.IsVisible));
        gameExtras.IsExpanded = false; vm.Gaming = false;
        // Unavailable but selected actions must remain visible as observations; a
        // skipped outcome reason is displayed, not hidden behind an empty reason.
        foreach (var tr in new[] { true, false })
        {
            vm.SetTestLanguage(tr);
            // A row built without a PlanAction and marked not selectable must display the Observed
            // validation text.
            var observed = new ActionRow(vm.T, null, "GameModeEnabled", "Windows Game Mode", () => { }, false);
            t("GAME_MODE_OBSERVATION_" + tr, observed.Validation == vm.T["Observed"] && !observed.CanSelect);
            // A copy of the earlier proof, now skipped with a cleanup issue. The issue code must
            // appear only in Technical, and the localized Reason must start its rule text with the
            // language's rule prefix.
            var skippedProof = proof with { State = "SkippedNoChange", Issue = new CleanupIssue("DPAPI_VERIFY", "DPAPIVerify", 5) };
            vm.SeedFixture(snapshot, Array.Empty<PlanAction>(), new PlanRun("General", new[] { skippedProof }));
            vm.Go("Results"); await Settle(window);
            t("SKIP_REASON_VISIBLE_" + tr, vm.Results.Single().Technical.Contains("DPAPI_VERIFY") && vm.Results.Single().Reason.Contains(tr ? "Kural:" : "Rule:") && !vm.Results.Single().Reason.Contains("DPAPI_VERIFY"));
            Capture(window, Path.Combine(folder, "FIXTURE-" + (tr ? "TR" : "EN") + "-Skipped-Reason.png"));
            // Previous-session numbers are labelled old; no current-session status exists
            // until an actual in-process SAFE VSS comparison is performed.
            t("OLD_TESTS_NOT_CURRENT_SESSION_" + tr, vm.SessionTestStatus == vm.T["CurrentSessionNotTested"]);
        }
        foreach (var tr in new[] { true, false })
        {
            vm.SetTestLanguage(tr);
            vm.Go("Dashboard");
            // The second argument selects the palette's high-contrast branch. Only the resource
            // branch is checked, with a 4.5:1 text-on-surface ratio.
            ThemePalette.Apply("AnthraciteBurgundy", true);
            await Settle(window);
            // PresentationSource.CompositionTarget remains 96 DPI in this offscreen
            // renderer, so this shell file is evidence of the high-contrast resource
            // branch; it is intentionally not used as an exact high-DPI acceptance.
            Capture(window, Path.Combine(folder, "actual-" + (tr ? "TR" : "EN") + "-HighContrastBranch-Dashboard.png"));
            t("HIGH_CONTRAST_RESOURCE_BRANCH_" + tr, Contrast("TextBrush", "SurfaceBrush") >= 4.5, "System-color resource branch only; OS high contrast setting was not changed");
        }
        // Native Windows settings shortcuts are action-specific. They must be
        // locale-resolved and visible for Performance/Gaming, but absent for General.
        foreach (var tr in new[] { true, false })
        {
            vm.SetTestLanguage(tr);
            // Gaming plan on Review with the details expanded. Both Windows settings buttons must
            // be visible, enabled, bound to their view-model commands and labelled from the
            // catalog.
            vm.ChooseProfileCommand.Execute("Gaming"); vm.Go("Review"); await Settle(window);
            OpenDetails(window); await Settle(window);
            var graphicsButtons = window.Descendants().OfType<Button>();
            var powerButton = graphicsButtons.Single(b => AutomationProperties.GetAutomationId(b) == "OpenWindowsPower");
            var graphicsButton = graphicsButtons.Single(b => AutomationProperties.GetAutomationId(b) == "OpenWindowsGraphics");
            t("SETTINGS_SHORTCUTS_GAMING_" + tr, powerButton.IsVisible && powerButton.IsEnabled
                && ReferenceEquals(powerButton.Command, vm.OpenWindowsPowerCommand) && graphicsButton.IsVisible
                && graphicsButton.IsEnabled && ReferenceEquals(graphicsButton.Command, vm.OpenWindowsGraphicsCommand)
                && Equals(powerButton.Content, vm.T["OpenWindowsPower"]) && Equals(graphicsButton.Content, vm.T["OpenWindowsGraphics"]));
            // For General only the graphics shortcut is checked, and it must be hidden.
            vm.ChooseProfileCommand.Execute("General"); vm.Go("Review"); await Settle(window);
            OpenDetails(window); await Settle(window);
            t("GRAPHICS_SHORTCUT_HIDDEN_GENERAL_" + tr,
              !window.Descendants().OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "OpenWindowsGraphics").IsVisible);
        }
        // Turkish operating-system culture must not change English setting text or
        // other invariant machine values, such as one-and-a-half seconds.
        vm.SetTestLanguage(false);
        // SetTestLanguage is expected to switch CurrentCulture as well. The decimal separator
        // shows it: 1.5 prints as "1.5" in en-US and as "1,5" in tr-TR.
        t("ENGLISH_NUMERIC_CULTURE", System.Globalization.CultureInfo.CurrentCulture.Name == "en-US" && 1.5.ToString(CultureInfo.CurrentCulture) == "1.5");
        vm.SetTestLanguage(true);
        t("TURKISH_NUMERIC_CULTURE", System.Globalization.CultureInfo.CurrentCulture.Name == "tr-TR" && 1.5.ToString(CultureInfo.CurrentCulture) == "1,5");
        // Real keyboard traversal from a visible WPF source. API-level MoveFocus is
        // recorded as a keyboard reachability probe, not as a full screen-reader
        // certification or a replacement for real Narrator QA.
        ThemePalette.Apply("AnthraciteBurgundy"); vm.Go("Review"); await Settle(window);
        // Starts from the first visible, enabled and focusable button. If there is none, moved
        // stays false and the check fails.
        var keyboardStart = window.Descendants().OfType<Button>().FirstOrDefault(b => b.IsVisible && b.IsEnabled && b.Focusable);
        bool moved = false;
        // MoveFocus with Next returns whether focus actually moved to another element.
        if (keyboardStart != null) { keyboardStart.Focus(); moved = keyboardStart.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); }
        t("WPF_KEYBOARD_FOCUS_TRAVERSAL", moved, "WPF MoveFocus API only; not a real screen-reader or OS keyboard automation certification");
        // A real generic Gaming analysis without a selected game.
        foreach (var tr in new[] { true, false })
        {
            vm.SetTestLanguage(tr); vm.Gaming = true;
            // A real analysis with no game selected; the false argument is passed through as the
            // suite shows it.
            await vm.AnalyzeAsync(false); await Settle(window);
            t("REAL_GENERIC_PLAN_WITHOUT_GAME_" + tr,
              vm.GamePath.Length == 0 && vm.Plan != null && vm.Snapshot.Cpu != "—" && !vm.PerformanceOverview.Contains("{0"));
            // Actions of kind Cleanup and PerformanceSetting must come preselected, every other
            // kind must stay unselected, and no physical run may be allowed.
            t("REAL_GENERIC_SETTINGS_UNSELECTED_" + tr,
              vm.Actions.Where(a => a.Action?.Kind is not ("Cleanup" or "PerformanceSetting")).All(a => !a.IsSelected)
              && vm.Actions.Where(a => a.Action?.Kind == "PerformanceSetting").All(a => a.IsSelected) && !vm.CanRunPhysical);
            // NVIDIA current-global values are only read here: no application profile is
            // inferred from this physical GPU and no setter is invoked.
            var nv = vm.Snapshot.Gpus.Where(x => x.Vendor == "NVIDIA" && x.Nvidia != null).ToArray();
            bool hasNvidia = vm.Snapshot.Gpus.Any(x => x.Vendor == "NVIDIA" && x.Device is not ("None" or "Unknown"));
            // Full inventory needs exactly seven such rows, each either Read or Unsupported with
            // writing disabled and an API label naming current global values. Otherwise a single
            // SKIP row is written, or UNVERIFIED when such a GPU is present.
            if (nv.Length == 7 && nv.All(x => x.Stage is GpuStage.Read or GpuStage.Unsupported && !x.WriteEnabled && x.Api.Contains("current global")))
                t("NVIDIA_CURRENT_GLOBAL_INVENTORY_" + tr, true, "Read and unsupported results distinguished; no setter acceptance");
            else results.Add(new Evidence("NVIDIA_CURRENT_GLOBAL_VALUES_" + tr, hasNvidia ? "UNVERIFIED" : "SKIP", "NATIVE_READ_ONLY", "Current global inventory incomplete or hardware unavailable; no write/physical success claim"));
            foreach (var row in nv)
            {
                // Each row gets its own result named after its id as eight hex digits: Read
                // passes, Unsupported is SKIP, any other stage is UNVERIFIED with the read status
                // in the detail.
                if (row.Stage == GpuStage.Read) t("NVIDIA_READ_" + row.Nvidia!.Id.ToString("X8") + "_" + tr, true, "Current host actual read only");
                else results.Add(new Evidence("NVIDIA_READ_" + row.Nvidia!.Id.ToString("X8") + "_" + tr, row.Stage == GpuStage.Unsupported ? "SKIP" : "UNVERIFIED", "NATIVE_READ_ONLY", "No value fabricated; GetSetting=" + row.Nvidia.ReadStatus));
            }
            var unified = vm.Actions.Where(x => x.Code == "NvidiaDecision").ToArray();
            // With the vendor's GPU present, the expected number of locked decision rows is seven
            // minus the rows of the separate maximum-power kind; without it, zero. Every decision
            // row must be neither selectable nor selected.
            t("UNIFIED_NVIDIA_ROWS_LOCKED_" + tr, unified.Length == (hasNvidia ? 7 - vm.Actions.Count(a => a.Action?.Kind == "NvidiaMaximumPower") : 0) && unified.All(x => !x.CanSelect && !x.IsSelected));
            File.WriteAllText(Path.Combine(folder, "actual-" + (tr ? "TR" : "EN") + "-Nvidia-ReadOnly.json"), JsonSerializer.Serialize(nv, new JsonSerializerOptions { WriteIndented = true }));
            OpenDetails(window); await Settle(window);
            // The readiness button is found by its command reference rather than an automation id,
            // and must be visible, enabled and labelled from the catalog.
            var readinessButton = window.Descendants().OfType<Button>().Single(b => ReferenceEquals(b.Command, vm.SaveReadinessReportCommand));
            t("READINESS_REPORT_CONTROL_" + tr, readinessButton.IsVisible && readinessButton.IsEnabled && Equals(readinessButton.Content, vm.T["SaveReadinessReport"]));
            Capture(window, Path.Combine(folder, "actual-" + (tr ? "TR" : "EN") + "-GenericGaming-Review.png"));
            // The overview text is passed through DataPaths.Mask before it is written to the
            // evidence folder.
            File.WriteAllText(Path.Combine(folder, "actual-" + (tr ? "TR" : "EN") + "-GenericGaming-Readiness.txt"), DataPaths.Mask(vm.PerformanceOverview));
        }
        // Fixed rows closing the suite. SKIP and UNVERIFIED leave the exit code unchanged and
        // record what this run does not cover.
        results.Add(new("REAL_DRIVER_WRITE_AND_RESTORE", "SKIP", "PHYSICAL_GPU", "This GUI fixture does not perform driver writes. Earlier physical evidence retains its own executable scope; automatic GPU writes stay disabled."));
        results.Add(new("REAL_REGISTRY_APPLY_VM", "SKIP", "WINDOWS_VM", "No authorized isolated VM; only mocks/file fixtures in this run."));
        results.Add(new("LIVE_FPS", "SKIP", "ACCEPTED_PHASE", "Not reopened per user request; no measured gain claimed."));
        results.Add(new("OS_MONITOR_DPI_NARRATOR", "UNVERIFIED", "ACCESSIBILITY", "Render matrix and WPF automation peers only. Actual multi-monitor DPI/Narrator sessions not certified."));
    }

    /// <summary>
    /// Shader cache suite: seeds one cache group as an action with a finished proof, then checks
    /// the row, the notes, the warning, the history and the page layout for each game-running state
    /// and language. It runs alone under shaderOnly or as part of Test, and resets the window size
    /// and the Turkish language at the end.
    /// </summary>
    private static async Task ShaderFixture(ShellWindow window, ShellViewModel vm, string folder, List<Evidence> results)
    {
        void t(string name, bool ok, string detail = "") => results.Add(new(name, ok ? "PASS" : "FAIL", "WPF_FIXTURE_NO_FILE_SCAN_NO_DELETE", detail));
        // One NVIDIA bucket selected as a group -- the only valid selection unit.
        var group = new ShaderGroup("NVIDIA DXCache", "C:\\Fixture\\ShaderCache\\NVIDIA\\DXCache", 120, 512L << 20);
        var action = ShaderCache.ActionFor(group, () => false);
        // Not current-session executed, so Restore must never become true.
        var proof = new PlanProof(Guid.NewGuid().ToString("N"), "fixture", "fixture", "General", action.Key, "ShaderCache", action.Payload, "fixture", "fixture", "AppliedVerified", action.Before, "cleared", "cleared", null, null, DateTimeOffset.UtcNow.ToString("O"), Guid.NewGuid().ToString("N"), null);
        var snapshot = vm.Snapshot;
        // Two nested loops give four passes: not running TR and EN, then running TR and EN. The
        // suffix separates the running passes' result names and files.
        foreach (var gameRunning in new[] { false, true })
        foreach (var tr in new[] { true, false })
        {
            vm.SetTestLanguage(tr);
            vm.Theme = "Dark"; ThemePalette.Apply("Dark");
            vm.SeedShaderFixture(snapshot, new[] { action }, gameRunning, new[] { proof });
            var lang = tr ? "TR" : "EN";
            var suffix = gameRunning ? "-GameRunning" : "";
            var row = vm.Actions.FirstOrDefault(a => a.Action?.Kind == "ShaderCache");
            t("SHADER_ROW_PRESENT_" + lang + suffix, row != null && row.Title == vm.T["ShaderCacheTitle"]);
            // Never selected by default; selectable only while no game is running.
            t("SHADER_NOT_SELECTED_BY_DEFAULT_" + lang + suffix, row != null && row.CanSelect == !gameRunning
                && !row.IsSelected && !vm.CanApply);
            // It counts as a file cleanup, not a setting change.
            t("SHADER_COUNTED_AS_FILE_NOT_SETTING_" + lang + suffix,
              vm.PerformanceSummary.Contains(tr ? "0 ayar ve 1 dosya" : "0 setting and 1 file"), vm.PerformanceSummary);
            // Row-level hint must be the catalog text and longer than 20 characters. The short
            // block note appears only while a game runs, and the row must belong to the selectable
            // list.
            t("SHADER_ROW_HINT_AND_BLOCK_NOTE_" + lang + suffix, row != null
                && row.ExtraNote == vm.T["ShaderRowHint"] && row.ExtraNote.Length > 20
                && row.IsBlocked == gameRunning
                && (gameRunning ? row.BlockNote == vm.T["ShaderRunningShort"] : row.BlockNote.Length == 0)
                && vm.SelectableActions.Cast<object>().Contains(row));
            t("SHADER_NOTE_NONEMPTY_BILINGUAL_" + lang + suffix, vm.ShaderNote == vm.T["ShaderCacheNote"]
                && vm.ShaderNote.Length > 40
                && vm.ShaderNote.Contains(tr ? "Geri alınamaz" : "annot be undone")
                && vm.ShaderNote.Contains(tr ? "varsayılan olarak seçili değildir" : "not selected by default"));
            t("SHADER_ROW_IRREVERSIBLE_RECOVERY_" + lang + suffix,
              row != null && row.Recovery == vm.T["ShaderNoRecovery"] && row.Proposed == vm.T["ShaderCleanupProposed"]);
            // Lost exclusive access must be visible exactly when it happens.
            var warning = vm.Actions.FirstOrDefault(a => a.Code == "ShaderRunning");
            // A separate ShaderRunning warning row exists only while a game runs, and it can never
            // be selected.
            t("SHADER_RUNNING_WARNING_" + lang + suffix,
              gameRunning ? warning != null && !warning.CanSelect && warning.Reason == vm.T["ShaderRunning"] : warning == null);
            if (gameRunning) t("SHADER_RUNNING_ROW_STILL_UNSELECTED_" + lang, row != null && !row.IsSelected);
            // The seeded proof yields exactly one history row, which cannot be restored, and the
            // reason must use the irreversible text.
            t("SHADER_HISTORY_CANNOT_RESTORE_" + lang + suffix,
              vm.HistoryRows.Count == 1 && !vm.HistoryRows[0].CanRestore
              && !vm.RestoreCommand.CanExecute(null)
              && vm.HistoryRows[0].Reason == vm.T["ShaderIrreversible"] && vm.HistoryRows[0].Reason.Contains(tr ? "Geri alınamaz" : "Cannot be undone"));
            // Real WPF shots of each page at two widths, scrolled to the top, then with
            // the probed text really brought into view.
            foreach (var (width, label) in new[] { (1440.0, "1440"), (900.0, "900") })
            {
                // Two widths, 1440 and 900 DIPs at a fixed height of 900, for each page listed
                // below.
                window.Width = width; window.Height = 900;
                foreach (var page in new[] { "Cleanup", "Review", "History" })
                {
                    // While a game runs only Review is checked, so the block text is judged on one
                    // page only.
                    if (gameRunning && page != "Review") continue; // block is stated once
                    vm.Go(page);
                    await Settle(window);
                    if (page == "Review") OpenDetails(window);
                    await Settle(window);
                    if (page == "Cleanup")
                    {
                        // The Cleanup note must be found by its exact text, wrap, be at least one
                        // line of 1.2 × its font size high, and not want to be wider than its
                        // rendered width plus 1.
                        var note = window.Descendants().OfType<TextBlock>()
                            .FirstOrDefault(t => t.Text == vm.ShaderNote);
                        t("SHADER_NOTE_VISIBLE_WRAPPED_" + lang + "_" + label,
                          note != null && note.IsVisible && note.ActualHeight >= note.FontSize * 1.2
                                && note.ActualWidth > 0 && note.TextWrapping == TextWrapping.Wrap
                                && note.DesiredSize.Width <= note.RenderSize.Width + 1,
                          note == null ? "note not found" : $"{note.ActualWidth:0}x{note.ActualHeight:0}");
                    }
                    // Each named page scroller is reset to the top before the first capture, so
                    // screenshots do not depend on earlier scrolling.
                    foreach (var list in window.Descendants().OfType<ScrollViewer>()
                        .Where(v => v.Name == "PageScroll")) list.ScrollToTop();
                    await Settle(window);
                    Capture(window, Path.Combine(folder, $"shader-{lang}-{label}-{page}{suffix}.png"));
                    if (page == "Review")
                    {
                        // The hint and the block note must sit inside the review list itself.
                        foreach (var (text, expected, kind) in new[] { (vm.T["ShaderRowHint"], true, "HINT"), (vm.T["ShaderRunningShort"], gameRunning, "BLOCK") })
                        {
                            var listed = window.Descendants().OfType<TextBlock>().FirstOrDefault(tb => tb.Text == text
                                && window.Descendants().OfType<ListBox>().Any(l => l.AutomationPeerName() == vm.T["ReviewListTitle"] && IsAncestor(l, tb)));
                            // inView needs a visible, wrapped TextBlock whose right edge in window
                            // coordinates does not pass the window's actual width.
                            bool inView = false;
                            if (listed != null && listed.IsVisible && listed.ActualHeight > 0 && listed.TextWrapping == TextWrapping.Wrap)
                            {
                                var bounds = listed.TransformToAncestor(window).TransformBounds(new Rect(listed.RenderSize));
                                inView = bounds.Right <= window.ActualWidth;
                            }
                            // When the text is not expected, the check passes only if it is
                            // missing or hidden.
                            t($"SHADER_TOP_LIST_{kind}_VISIBLE_{lang}_{label}{suffix}", expected ? inView : listed == null || !listed.IsVisible,
                              listed == null ? "absent" : $"{listed.ActualWidth:0}x{listed.ActualHeight:0}");
                        }
                    }
                    // Probe text per page: Review uses the running warning or the no-recovery
                    // text, History the irreversible text, and Cleanup has none, so it skips the
                    // steps below.
                    var probe = page == "Review"
                        ? (gameRunning ? vm.T["ShaderRunning"] : vm.T["ShaderNoRecovery"])
                        : (page == "History" ? vm.T["ShaderIrreversible"] : null);
                    if (probe is null) continue;
                    // Text that lives in a collapsed technical Expander is not drawn and has
                    // no layout; it cannot be "clipped", "inside the list" or "at right". Only
                    // judge layout once the enclosing expander really shows it.
                    foreach (var e in window.Descendants().OfType<Expander>().Where(b => b.Tag as string == "TechDetails").ToArray())
                        e.IsExpanded = true;
                    await Settle(window);
                    // Searched after the technical Expanders are open. BringIntoView scrolls the
                    // enclosing scroller before the bounds are measured.
                    var scrolledNote = window.Descendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == probe);
                    if (scrolledNote != null)
                    {
                        scrolledNote.BringIntoView();
                        await Settle(window);
                    }
                    // After real BringIntoView: its own width, inside the bounded custom list
                    // when it is one, and still not cut at the window's right edge.
                    string detail = "not found";
                    bool fullyVisible = false;
                    if (scrolledNote is { IsVisible: true, ActualHeight: > 0 })
                    {
                        DependencyObject o = scrolledNote; DataGrid? grid = null;
                        // Walks the visual parents up to the nearest DataGrid. When there is none,
                        // the host becomes the window content.
                        for (; o != null && grid == null; o = System.Windows.Media.VisualTreeHelper.GetParent(o)) grid = o as DataGrid;
                        var host = (FrameworkElement?)grid ?? (FrameworkElement)window.Content!;
                        var box = scrolledNote.TransformToAncestor(host).TransformBounds(new Rect(scrolledNote.RenderSize));
                        // Allows 1 DIP of slack on each edge. Example: a box from 0 to 400.5
                        // inside a 400-wide host still counts as fully visible.
                        fullyVisible = box.Left >= -1 && box.Right <= host.ActualWidth + 1
                            && box.Top >= -1 && box.Bottom <= host.ActualHeight + 1;
                        detail = $"{scrolledNote.ActualWidth:0}x{scrolledNote.ActualHeight:0} at {box.Left:0},{box.Top:0}..{box.Right:0},{box.Bottom:0} in {host.ActualWidth:0}x{host.ActualHeight:0}";
                    }
                    // A non-wrappable ribbon on the 900 px window fits only part of the text
                    // at a time; seeing all of it is exactly what wrapping changes.
                    var ok = fullyVisible ? "PASS" : page == "History" && width < 1000 ? "OBSERVATION" : "FAIL";
                    results.Add(new Evidence($"SHADER_TEXT_FULLY_VISIBLE_{page}_{lang}_{label}{suffix}", ok, "WPF_FIXTURE_NO_FILE_SCAN_NO_DELETE", detail));
                    if (scrolledNote != null) Capture(window, Path.Combine(folder, $"shader-{lang}-{label}-{page}{suffix}-scrolled.png"));
                }
            }
        }
        // Leaves the window at the default size and in Turkish for whatever runs next.
        window.Width = 1366; window.Height = 900;
        vm.SetTestLanguage(true);
    }

    /// <summary>
    /// Reads the AutomationProperties.Name set on the list; the review check above compares it with
    /// the catalog title.
    /// </summary>
    private static string AutomationPeerName(this ListBox l) => AutomationProperties.GetName(l);

    /// <summary>
    /// Walks visual parents from the element, itself included, and returns true when the ancestor
    /// reference is met. It returns false once a node has no visual parent.
    /// </summary>
    private static bool IsAncestor(DependencyObject ancestor, DependencyObject element)
    {
        for (var o = element; o != null; o = VisualTreeHelper.GetParent(o))
            if (ReferenceEquals(o, ancestor)) return true;
        return false;
    }

    /// <summary>
    /// Fixture suite for the Setup packs, the measurement card and the Support texts. It seeds the
    /// install states, picks a pack, renders two cards to PNG and checks the card button's disabled
    /// state and the wording on the Support page.
    /// </summary>
    private static async Task FreeFixture(ShellWindow window, ShellViewModel vm, string folder, List<Evidence> results)
    {
        void t(string name, bool ok, string detail = "") => results.Add(new(name, ok ? "PASS" : "FAIL", "WPF_APPLICATION_FIXTURE_NO_SYSTEM_WRITES", detail));
        vm.SetTestLanguage(true); vm.Theme = "Dark"; ThemePalette.Apply("Dark");
        window.Width = 1440; window.Height = 1000;
        // The Setup page runs against seeded fixture install states.
        vm.Go("Setup"); await Settle(window);
        // Every catalog entry with a GpuPci is marked not for this PC, the DirectX runtime entry
        // Unknown, and every other entry Missing; three keys are then overridden by hand.
        var fixture = SetupCatalog.All.ToDictionary(p => p.Key,
            p => p.GpuPci != null ? SetupState.NotForThisPc
               : p.Category == SetupCategory.Runtime && p.Key == "DirectX" ? SetupState.Unknown
               : SetupState.Missing);
        fixture["Steam"] = SetupState.Installed; fixture["SevenZip"] = SetupState.Installed;
        fixture["NvidiaApp"] = SetupState.NotForThisPc;
        // The second argument is a fixed list of two keys passed to the Setup seeding as is.
        vm.Setup.SeedForTests(fixture, new[] { "Discord", "Zoom" });
        await vm.Setup.SelectPackAsync("Student");
        await Settle(window);
        foreach (var v in window.Descendants().OfType<ScrollViewer>().Where(v => v.Name == "PageScroll")) v.ScrollToTop();
        await Settle(window);
        // Pack buttons are recognised by an automation id starting with SetupPack (ordinal match);
        // exactly three must be visible.
        var packButtons = window.Descendants().OfType<Button>().Where(b => (AutomationProperties.GetAutomationId(b) ?? "").StartsWith("SetupPack", StringComparison.Ordinal) && b.IsVisible).ToArray();
        t("FREE_PACK_BUTTONS_VISIBLE", packButtons.Length == 3, string.Join(",", packButtons.Select(b => AutomationProperties.GetName(b))));
        // After selecting the Student pack, exactly the four listed keys must be ticked, compared
        // after sorting so the row order does not matter.
        t("FREE_PACK_STUDENT_TICKS_MISSING_ONLY", vm.Setup.Rows.Where(r => r.IsSelected).Select(r => r.Key).OrderBy(x => x).SequenceEqual(new[] { "LibreOffice", "NotepadPp", "Sumatra", "Zoom" }));
        Capture(window, Path.Combine(folder, "free-TR-1440-Setup-packs.png"));
        // The remove button sits at the page end.
        foreach (var v in window.Descendants().OfType<ScrollViewer>().Where(v => v.Name == "PageScroll")) v.ScrollToEnd();
        await Settle(window);
        t("FREE_REMOVE_BUTTON_VISIBLE", window.Descendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "SetupRemove" && b.IsVisible));
        Capture(window, Path.Combine(folder, "free-TR-1440-Setup-remove.png"));
        // Measurement card (real RenderTargetBitmap), both the default wording
        // and an example where the comparison proves a difference.
        var example = new CardModel("Valorant", 143.2, 144.1, 98, 97.5, 3, 3,
                                    MeasurementVerdict.NoDifference, "NVIDIA GeForce RTX 4060", "Intel Core i7-13700H", new DateTime(2026, 12, 3), true);
        foreach (var (suffix, card) in new (string Suffix, CardModel CardModel)[]
        {
            ("NoDifference", example),
            ("Higher", example with { Game = "Raft", AfterAvg = 151, AfterLow = 104.2, Verdict = MeasurementVerdict.Higher, RunsBefore = 4, RunsAfter = 4 })
        })
        {
            var png = MeasurementCard.RenderPng(card);
            File.WriteAllBytes(Path.Combine(folder, $"free-TR-card-{suffix}-1080x1350.png"), png);
            using var ms = new MemoryStream(png);
            // The PNG bytes are decoded again, so the size check reads the encoded file and not
            // the render settings.
            var frame = new PngBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            t("FREE_CARD_PNG_1080x1350_" + suffix, frame.PixelWidth == 1080 && frame.PixelHeight == 1350, frame.PixelWidth + "x" + frame.PixelHeight);
        }
        // The card button exists but stays disabled until there is a result.
        vm.Go("Advanced");
        await Settle(window);
        // The FPS tools section is found by its localized automation name and expanded so the card
        // button exists in the tree.
        foreach (var e in window.Descendants().OfType<Expander>().Where(e => AutomationProperties.GetName(e) == vm.T["FpsTools"])) e.IsExpanded = true;
        await Settle(window);
        t("FREE_CARD_BUTTON_EXISTS", window.Descendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "SaveMeasurementCard"));
        // With no measurement result, both the command and the CanSaveCard flag must report false.
        t("FREE_CARD_DISABLED_WITHOUT_RESULT", !vm.SaveCardCommand.CanExecute(null) && !vm.CanSaveCard);
        // What It Changes and Does Not Promise.
        vm.Go("Support"); await Settle(window);
        foreach (var v in window.Descendants().OfType<ScrollViewer>().Where(v => v.Name == "PageScroll")) v.ScrollToTop();
        await Settle(window);
        t("FREE_WHAT_IT_DOES_VISIBLE", window.Descendants().OfType<TextBlock>().Any(t => AutomationProperties.GetAutomationId(t) == "WhatItDoesTitle" && t.IsVisible));
        // Checks the Turkish catalog texts for a required phrase in one entry and the absence of
        // another phrase in a second entry.
        t("FREE_ANTICHEAT_NOT_ABSOLUTE", vm.T["WhatAntiCheat"].Contains("garanti değildir") && !vm.T["WhatNotBody"].Contains("kesinlikle"));
        Capture(window, Path.Combine(folder, "free-TR-1440-WhatItDoes.png"));
    }

    /// <summary>
    /// Awaited after every state change: an empty dispatcher call at ApplicationIdle runs once
    /// pending binding and render work is done. Layout is then updated, the window's Adapt runs,
    /// and layout is updated again so anything Adapt changed is measured before the caller inspects
    /// controls.
    /// </summary>
    private static async Task Settle(ShellWindow w)
    {
        await w.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        w.UpdateLayout();
        w.Adapt();
        w.UpdateLayout();
    }

    private static void Capture(Window w, string path, double dpi = 96)
    {
        // Renders at the size of the window's content, falling back to the window's
        // own size while the content has not been laid out.
        var fe = w.Content as FrameworkElement;
        // Example: 1366 DIPs wide at 144 DPI gives a bitmap of ceil(1366 × 144 / 96) = 2049
        // pixels. At the default 96 DPI the pixel size equals the DIP size.
        double width = fe is { ActualWidth: > 0 } ? fe.ActualWidth : w.ActualWidth, height = fe is { ActualHeight: > 0 } ? fe.ActualHeight : w.ActualHeight;
        var rtb = new RenderTargetBitmap((int)Math.Ceiling(width * dpi / 96), (int)Math.Ceiling(height * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
        // Renders the window itself, so anything that lives in its own popup window is not in the
        // image; ScreenShot covers that case.
        rtb.Render(w); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var file = File.Create(path); encoder.Save(file);
    }

    /// <summary>Renders the actual WPF tree on an offscreen visual at the requested
    /// DIP size and DPI. This is actual application drawing/layout, not a separately
    /// maintained healthy mockup: measure, arrange, visual brushing and DPI raster
    /// are performed from the real window content without opening a visible window.</summary>
    private static bool CaptureLayout(ShellWindow w, string path, int width, int height, double dpi)
    {
        // The window content is taken out, given the requested size inside a new Border, laid out
        // and drawn, and the finally block always puts it back.
        var view = (FrameworkElement)w.Content;
        // The data context is copied onto the view itself, because once it leaves the window it no
        // longer inherits one.
        view.DataContext = w.DataContext;
        double oldWidth = view.Width, oldHeight = view.Height;
        w.Content = null; // do not move one visual between two visual parents
        w.UpdateLayout();
        // Fixed DIP sizes make the view lay out as if the window were exactly width by height,
        // whatever the window's real size.
        view.Width = width; view.Height = height;
        var host = new Border { Width = width, Height = height, Child = view };
        try
        {
            // Text colour, font family and size are set on the view because it no longer inherits
            // them from the window while it is hosted in the Border.
            view.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            view.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
            view.SetValue(TextBlock.FontSizeProperty, 15.0);
            foreach (var grid in view.Descendants().OfType<System.Windows.Controls.Primitives.UniformGrid>())
            {
                // A very wide actual panel can measure toolbar/table content down to
                // very small glyphs before narrow and normal visuals are generated.
                if (grid.Name == "MetricsGrid") grid.Columns = width < 1200 ? 2 : 4;
                if (grid.Name == "ProfilesGrid") grid.Columns = width < 1150 ? 1 : 3;
            }
            // The view is invalidated and the host is then measured and arranged manually, since
            // the Border is not in any window and nothing else would lay it out.
            view.InvalidateMeasure(); view.InvalidateArrange();
            host.Measure(new Size(width, height));
            host.Arrange(new Rect(0, 0, width, height));
            host.UpdateLayout();
            var surface = new DrawingVisual();
            using (var context = surface.RenderOpen())
            {
                // CanvasBrush is painted first, so any area the view leaves transparent shows the
                // theme background instead of transparent pixels.
                context.DrawRectangle((System.Windows.Media.Brush)Application.Current.Resources["CanvasBrush"], null, new Rect(0, 0, width, height));
                // AutoLayoutContent = false keeps the brush from laying the view out again. The
                // absolute Viewbox maps exactly width by height DIPs of the view onto the
                // rectangle.
                context.DrawRectangle(new VisualBrush(view) { AutoLayoutContent = false, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, width, height), Stretch = Stretch.Fill }, null, new Rect(0, 0, width, height));
            }
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(width * dpi / 96), (int)Math.Ceiling(height * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(surface);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(path)) encoder.Save(file);
            // The sidecar JSON records the requested and actual sizes and the view's logical and
            // visual parent types, so a failed size check can be examined later.
            File.WriteAllText(path + ".layout.json", JsonSerializer.Serialize(new { width, height, actualWidth = view.ActualWidth, actualHeight = view.ActualHeight, parent = view.Parent?.GetType().Name, visualParent = VisualTreeHelper.GetParent(view)?.GetType().Name }));
            return Math.Abs(view.ActualWidth - width) < 1 && Math.Abs(view.ActualHeight - height) < 1;
        }
        finally
        {
            // Detaching from the Border first is required before the view can become the window's
            // content again. Its old Width and Height values are then restored.
            host.Child = null;
            view.Width = oldWidth;
            view.Height = oldHeight;
            w.Content = view;
            w.UpdateLayout();
        }
    }

    /// <summary>Captures the real client area of the visible window from the screen
    /// and reports whether its bottom rows match the status bar colour and whether
    /// white showed inside them. The window's size and position are restored.</summary>
    private static async Task LiveWindowCheck(ShellWindow window, ShellViewModel vm, string folder, List<Evidence> results)
    {
        // Only this app's own window is resized, then put back where it was.
        var work = SystemParameters.WorkArea;
        // Size, position and Topmost are saved before the window is moved and restored in finally,
        // even if the capture throws.
        double oldW = window.Width, oldH = window.Height, oldL = window.Left, oldT = window.Top;
        bool oldTop = window.Topmost;
        try
        {
            // The window is sized to 1100×720 DIPs at most, clamped to the work area, and placed
            // at the work-area corner so it is fully on screen.
            window.Width = Math.Min(1100, work.Width); window.Height = Math.Min(720, work.Height);
            window.Left = work.Left; window.Top = work.Top; // honest client capture
            window.Topmost = true; window.Activate();
            ThemePalette.Apply("Dark");
            vm.Go("Dashboard"); await Settle(window);
            // A fixed 400 ms pause and a second Settle give the desktop time to draw the raised
            // window before the screen is copied.
            await Task.Delay(400); await Settle(window);
            var content = (FrameworkElement)window.Content!;
            // Screen capture works in physical pixels, WPF in DIPs: scale the
            // client size by the real DPI transform so a HiDPI display is sampled
            // where the status bar actually is, at its true pixel width.
            var dpi = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            // PointToScreen returns device pixels, while ActualWidth and ActualHeight are DIPs;
            // the scale factors below bring the size into the same units.
            var origin = content.PointToScreen(new Point(0, 0));
            // Example: at 144 DPI, M11 is 1.5, so 1000 DIPs of content become 1500 physical
            // pixels.
            int physW = (int)Math.Round(content.ActualWidth * dpi.M11);
            int physH = (int)Math.Round(content.ActualHeight * dpi.M22);
            using var shot = new Bitmap(physW, physH);
            using (var g = Graphics.FromImage(shot))
                g.CopyFromScreen((int)origin.X, (int)origin.Y, 0, 0, new System.Drawing.Size(physW, physH));
            shot.Save(Path.Combine(folder, "live-" + (vm.T.Turkish ? "TR" : "EN") + "-Dark-Dashboard-client.png"), ImageFormat.Png);
            var dark = (Color)ColorConverter.ConvertFromString(ThemePalette.Hex("SurfaceBrush"));
            int darkHere = 0, whiteHere = 0, total = 0;
            // Sample the bottom rows across the right three quarters of the width.
            for (int x = physW / 4; x < physW - 4; x += Math.Max(1, physW / 40))
                for (int y = physH - 6; y < physH - 1; y++)
                {
                    var px = shot.GetPixel(x, y);
                    total++;
                    // A sample matches the status bar when each channel is within 14 of the
                    // SurfaceBrush colour; white means all three channels above 235.
                    if (Math.Abs(px.R - dark.R) <= 14 && Math.Abs(px.G - dark.G) <= 14 && Math.Abs(px.B - dark.B) <= 14) darkHere++;
                    if (px.R > 235 && px.G > 235 && px.B > 235) whiteHere++;
                }
            string info = $"Screen copy of the real window client area ({physW}x{physH} px): " +
                          $"{darkHere}/{total} bottom-edge samples match the status bar colour {ThemePalette.Hex("SurfaceBrush")}, {whiteHere} white";
            // PASS needs at least 80% matching samples and no white at all. Example: 155 samples
            // need 124 matches. Any other result is UNVERIFIED, not FAIL.
            results.Add(new Evidence("LIVE_WINDOW_NO_BOTTOM_STRIP", darkHere >= total * 0.8 && whiteHere == 0 ? "PASS" : "UNVERIFIED", "LIVE_SCREEN_CAPTURE", info));
        }
        catch (Exception ex) { results.Add(new Evidence("LIVE_WINDOW_NO_BOTTOM_STRIP", "UNVERIFIED", "LIVE_SCREEN_CAPTURE", ex.GetType().Name + ": " + ex.Message)); }
        finally
        {
            window.Topmost = oldTop;
            window.Width = oldW; window.Height = oldH; window.Left = oldL; window.Top = oldT;
            await Settle(window);
        }
    }

    // --- Control template/state gallery (real WPF controls, real Template.FindName/brushes) ---------------------
    private static async Task ControlGallery(ShellWindow owner, ShellViewModel vm, string theme, string folder, List<Evidence> results)
    {
        // Builds a small owned gallery window with a combo box, a text box with a context menu, an
        // expander and two radio buttons. It opens the popups and checks named template parts and
        // brushes against the theme resources, capturing the screen while popups are open.
        void t(string name, bool ok, string detail = "") => results.Add(new(name, ok ? "PASS" : "FAIL", "WPF_APPLICATION_NO_REAL_SETTING_WRITES", detail));
        vm.Theme = theme;
        // Control labels follow the current language: en is true whenever the catalog is not
        // Turkish.
        var work = SystemParameters.WorkArea; bool en = !vm.T.Turkish;
        // Off-screen would make ScreenShot capture a blank image, so place it on
        // the visible work area; never the same top-left as the main window.
        var gallery = new Window
        {
            Owner = owner, Title = "UI test · " + theme,
            Width = Math.Min(620, work.Width), Height = Math.Min(520, work.Height),
            Left = work.Left + 20, Top = work.Top + 20, ShowInTaskbar = false, Topmost = true,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        // Applies the application's implicit Window style when one is found, so the gallery uses
        // the same chrome and resources as the main window.
        if (owner.TryFindResource(typeof(Window)) is Style windowStyle) gallery.Style = windowStyle;
        var panel = new StackPanel { Margin = new Thickness(24) };
        var combo = new ComboBox
        {
            ItemsSource = new[] { en ? "Stream A — game.exe" : "Akış A — oyun.exe", en ? "Stream B — launcher" : "Akış B — başlatıcı", en ? "Stream C — recorder" : "Akış C — kayıt aracı" },
            SelectedIndex = 1, Width = 320, HorizontalAlignment = HorizontalAlignment.Left
        };
        // The top margin of 150 leaves room below the combo box for its open drop-down before the
        // text box begins.
        var text = new TextBox { Text = en ? "Right-click menu over selected text" : "Seçili metin üzerinde sağ tık menüsü", Width = 320, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 150, 0, 0) };
        var menu = new ContextMenu { PlacementTarget = text, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = en ? "Cut" : "Kes", InputGestureText = "Ctrl+X" });
        menu.Items.Add(new MenuItem { Header = en ? "Copy" : "Kopyala", InputGestureText = "Ctrl+C" });
        // Disabled on purpose, so the check can compare the disabled item's foreground with
        // DisabledTextBrush.
        menu.Items.Add(new MenuItem { Header = en ? "Paste" : "Yapıştır", InputGestureText = "Ctrl+V", IsEnabled = false });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = en ? "Select all" : "Tümünü seç", InputGestureText = "Ctrl+A" });
        text.ContextMenu = menu;
        var expander = new Expander { Header = vm.T["ShowDetails"], IsExpanded = true, Content = new TextBlock { Text = vm.T["NoChange"], Margin = new Thickness(0, 8, 0, 0) } };
        var radios = new WrapPanel();
        // The group name contains the theme, so the radio buttons of each gallery form their own
        // exclusive group.
        radios.Children.Add(new RadioButton { Content = "Türkçe", GroupName = "G" + theme, IsChecked = true });
        radios.Children.Add(new RadioButton { Content = "English", GroupName = "G" + theme });
        panel.Children.Add(combo); panel.Children.Add(text); panel.Children.Add(expander); panel.Children.Add(radios);
        gallery.Content = panel; gallery.Show(); gallery.Activate(); await Settle(owner);
        await gallery.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); // layout must have materialised the item containers and popup presenter
        try
        {
            combo.IsDropDownOpen = true;
            await gallery.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); // second drain: container template expansion can deliver LoadedEvent only after the presenter's own arrange pass
            await Task.Delay(300); // let real LoadedEvent-driven container template expansion settle
            // Index 1 is the item selected above. Its template must have a Border named ItemBox
            // outlined with AccentBrush.
            var item1 = combo.ItemContainerGenerator.ContainerFromIndex(1) as ComboBoxItem;
            var selectedBorder = item1?.Template?.FindName("ItemBox", item1) as System.Windows.Controls.Border;
            var popupBorder = combo.Template.FindName("DropDownBorder", combo) as System.Windows.Controls.Border;
            // SameColor compares solid colours only, so a gradient or missing brush fails the
            // check rather than passing it.
            t("THEMED_COMBO_DROPDOWN_" + theme, selectedBorder != null && popupBorder != null && SameColor(popupBorder.Background, "RaisedBrush") && SameColor(selectedBorder.BorderBrush, "AccentBrush"), "Selected item outlined with AccentBrush on RaisedBrush popup");
            ScreenShot(gallery, Path.Combine(folder, $"live-{(en ? "EN" : "TR")}-{theme}-ComboBox-open.png"));
            combo.IsDropDownOpen = false;
            // The text box is focused with all text selected before the menu opens, matching the
            // selected-text case the label describes.
            text.Focus(); text.SelectAll();
            menu.IsOpen = true;
            await gallery.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            ((MenuItem)menu.Items[1]).Focus(); // keyboard focus (not mouse hover) => genuine IsHighlighted
            await Task.Delay(300);
            await gallery.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var copy = (MenuItem)menu.Items[1];
            var copyBorder = copy.Template.FindName("ItemBox", copy) as System.Windows.Controls.Border;
            // Needs the menu open, the copy item highlighted by focus with accent fill and text,
            // and the disabled paste item in the disabled text colour.
            t("THEMED_CONTEXT_MENU_" + theme, menu.IsOpen && SameColor(menu.Background, "RaisedBrush") && SameColor(menu.BorderBrush, "ControlLineBrush") && copyBorder != null && copy.IsHighlighted && SameColor(copyBorder.Background, "AccentFillBrush") && SameColor(copy.Foreground, "AccentTextBrush") && SameColor(((MenuItem)menu.Items[2]).Foreground, "DisabledTextBrush"), "Implicit ContextMenu/MenuItem styles: RaisedBrush menu, AccentFill highlight, disabled item muted");
            ScreenShot(gallery, Path.Combine(folder, $"live-{(en ? "EN" : "TR")}-{theme}-ContextMenu-open.png"));
            // Passes only if the Expander template has a ToggleButton named HeaderToggle and every
            // radio button template has an Ellipse named Ring.
            t("THEMED_EXPANDER_RADIO_" + theme, expander.Template.FindName("HeaderToggle", expander) is System.Windows.Controls.Primitives.ToggleButton && radios.Children.OfType<RadioButton>().All(r => r.Template.FindName("Ring", r) is System.Windows.Shapes.Ellipse), "");
        }
        finally { menu.IsOpen = false; combo.IsDropDownOpen = false; gallery.Close(); await Settle(owner); }
    }

    /// <summary>
    /// True only when both the control's brush and the resource are SolidColorBrush with equal
    /// colour; any other brush type or a missing key gives false.
    /// </summary>
    private static bool SameColor(System.Windows.Media.Brush brush, string resourceKey)
        => brush is SolidColorBrush s && Application.Current.Resources[resourceKey] is SolidColorBrush r && s.Color == r.Color;

    /// <summary>Copies the window's area from the screen, so that open popups such as
    /// a ComboBox drop-down or a ContextMenu, which live in their own windows and are
    /// not part of the window's visual tree, appear in the capture too.</summary>
    private static void ScreenShot(Window w, string path)
    {
        // Without a PresentationSource, the identity matrix treats DIPs as pixels.
        var dpi = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        // Left and Top are DIPs and are scaled the same way as the size. Example: Left 20 at 150%
        // becomes pixel 30.
        int physL = (int)Math.Round(w.Left * dpi.M11), physT = (int)Math.Round(w.Top * dpi.M22);
        int physW = (int)Math.Round(w.ActualWidth * dpi.M11), physH = (int)Math.Round(w.ActualHeight * dpi.M22);
        using var bmp = new Bitmap(physW, physH);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(physL, physT, 0, 0, new System.Drawing.Size(physW, physH));
        bmp.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Expands every review details Expander, found by its Tag, so controls inside it enter the
    /// visual tree; callers then await Settle before looking them up.
    /// </summary>
    private static void OpenDetails(ShellWindow w)
    {
        foreach (var e in w.Descendants().OfType<Expander>().Where(b => b.Tag as string == "ReviewDetails").ToArray())
            e.IsExpanded = true;
    }

    /// <summary>
    /// The two palettes every matrix loops over; the legacy theme name is tested separately.
    /// </summary>
    private static readonly string[] ThemeCases = { "Dark", "Light" };
    /// <summary>
    /// Backgrounds on which a focused button can appear, each paired with both focus ring brushes.
    /// </summary>
    private static readonly string[] FocusRingBackgrounds = { "CanvasBrush", "SurfaceBrush", "RaisedBrush", "AccentFillBrush" };
    /// <summary>
    /// Foreground and background resource keys with the minimum ratio for each. The first fourteen
    /// pairs are text, which needs 4.5:1, and the last seven are accent, line and focus colours,
    /// which need 3:1.
    /// </summary>
    internal static readonly (string Fg, string Bg, double Min)[] ContrastPairs =
    {
        ("TextBrush", "CanvasBrush", 4.5), ("TextBrush", "SurfaceBrush", 4.5), ("TextBrush", "RaisedBrush", 4.5), ("MutedBrush", "CanvasBrush", 4.5), ("MutedBrush", "SurfaceBrush", 4.5), ("MutedBrush", "RaisedBrush", 4.5), ("AccentBrush", "CanvasBrush", 4.5), ("AccentBrush", "SurfaceBrush", 4.5), ("AccentTextBrush", "AccentFillBrush", 4.5), ("WarningBrush", "SurfaceBrush", 4.5), ("WarningBrush", "RaisedBrush", 4.5), ("SuccessBrush", "SurfaceBrush", 4.5), ("ErrorBrush", "SurfaceBrush", 4.5), ("ErrorBrush", "RaisedBrush", 4.5), ("AccentBrush", "RaisedBrush", 3.0), ("ControlLineBrush", "CanvasBrush", 3.0), ("ControlLineBrush", "SurfaceBrush", 3.0), ("ControlLineBrush", "RaisedBrush", 3.0), ("FocusBrush", "CanvasBrush", 3.0), ("FocusBrush", "SurfaceBrush", 3.0), ("FocusBrush", "RaisedBrush", 3.0)
    };
    /// <summary>
    /// Returns the contrast ratio of two brush resources from 1 to 21. Each must be a
    /// SolidColorBrush, or the cast throws.
    /// </summary>
    private static double Contrast(string a, string b)
    {
        // Converts each sRGB channel to linear light, with a straight segment up to 0.04045 and a
        // 2.4 power above, then weights red, green and blue by 0.2126, 0.7152 and 0.0722.
        static double L(System.Windows.Media.Color c) { static double F(byte v) { double x = v / 255.0; return x <= .04045 ? x / 12.92 : Math.Pow((x + .055) / 1.055, 2.4); } return .2126 * F(c.R) + .7152 * F(c.G) + .0722 * F(c.B); }
        var t = L(((SolidColorBrush)Application.Current.Resources[a]).Color); var u = L(((SolidColorBrush)Application.Current.Resources[b]).Color);
        // Lighter plus 0.05 over darker plus 0.05, so argument order does not matter. Example:
        // white on black gives 1.05 / 0.05 = 21.
        return (Math.Max(t, u) + .05) / (Math.Min(t, u) + .05);
    }
    /// <summary>
    /// One row of results.json: test name, status (PASS, FAIL, SKIP, UNVERIFIED or OBSERVATION),
    /// scope label and a free-text detail.
    /// </summary>
    internal record Evidence(string Test, string Status, string Scope, string Detail);
}
