/*
 * Drives the desktop shell. It holds the navigation, analysis plan, history, measurement and
 * GPU-validation state that the views bind to, and exposes user actions as UiCommand instances.
 * Long-running actions go through Guard, which sets Busy, owns a CancellationTokenSource and turns
 * exceptions into an error status, then refreshes all bindings and every registered command. The
 * main path starts with AnalyzeAsync, which reads a DeviceSnapshot and builds a plan. PopulatePlan
 * turns that plan into review rows, and ApplyAsync re-reads the device, runs the selected actions
 * and reloads local history through ReadLocalAsync. The pending count, storage availability and
 * the NVIDIA recovery flag are shared gates: they block applying and physical runs until a later
 * read clears them, while test mode swaps in fixtures and makes many file, process and recovery
 * paths return early.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PCOptimizer;

namespace PCOptimizer.Presentation;

/// <summary>
/// Setters rely on Notify's Set reporting whether the value actually changed, and they run their
/// follow-up resets and refreshes only in that case.
/// </summary>
internal sealed class ShellViewModel : Notify
{
    /// <summary>
    /// Key of the current page. SelectedNav and BuildNavigation keep it in step with nav, and Page,
    /// PageTitle, PageSubtitle, IsSubPage and BackTarget read it.
    /// </summary>
    private string page;
    /// <summary>
    /// Created once per instance as a 32-character hexadecimal GUID without hyphens. It tags saved
    /// test events, TestRow entries and physical validation requests with this session.
    /// </summary>
    private readonly string sessionId;
    /// <summary>
    /// Null until RunTestsAsync finishes in this session, then "PASS" or "FAIL". SessionTestStatus
    /// shows the not-tested text while it is null.
    /// </summary>
    private string sessionTestResult;
    /// <summary>
    /// Set when the self-test process exits with a nonzero code, and cleared only by a later
    /// passing run. While it is set, CanApply stays false.
    /// </summary>
    private bool cleanupTestFailed;
    /// <summary>
    /// Selectable-row count, excluded count and time of the last analysis. Every profile change
    /// clears it together with Plan.
    /// </summary>
    private (int Actions, int Excluded, string Time)? analysisSnapshot;
    /// <summary>
    /// Supplied by the view to ask the user. While it is null, Confirm returns false, so apply,
    /// restore, delete, capture and physical runs all stop before doing anything.
    /// </summary>
    internal Func<string, string, string, Task<bool>>? ConfirmAsync;
    /// <summary>
    /// Consulted only when parsing raises CsvGroupChoiceException. A null delegate or a null answer
    /// ends the import as cancelled.
    /// </summary>
    internal Func<IReadOnlyList<CsvGroup>, Task<string?>>? SelectCsvGroup;
    private string theme;
    private NavRow nav;
    /// <summary>
    /// report holds the path of the last written report or export and enables OpenReportCommand.
    /// gamePath starts empty, vendor starts as NVIDIA, and exeHash stays null until InitializeAsync
    /// hashes the executable.
    /// </summary>
    private string? technical, exeHash, gamePath, vendor, report;
    /// <summary>
    /// hardwareRead stays false until the first snapshot read, so hardware texts show the reading
    /// placeholder instead of an unknown value. storageAvailable becomes true only after a
    /// successful ReadLocalAsync or a fixture seed.
    /// </summary>
    private bool installedDiscovery, busy, gaming, optionalWindows, reduceMotion, discovery, dedicated, currentHostTest, workloadsClosed, gpuWide, storageAvailable, fixtureData, hardwareRead;
    /// <summary>
    /// pending mirrors the executor's pending count. It is raised to at least 1 by an error, a
    /// storage failure or a failed NVIDIA recovery, and while it is nonzero it blocks CanApply and
    /// CanRunPhysical. excluded is copied from Plan.Excluded.
    /// </summary>
    private int pending, excluded;
    /// <summary>
    /// PopulatePlan copies cleanupBytes from Plan.CandidateBytes. backupBytes is the summed size of
    /// the .bin files in the reversible-cleanup folder, computed by ReadLocalAsync.
    /// </summary>
    private long cleanupBytes, backupBytes;
    /// <summary>
    /// Current status message, normally written through SetActivity. Error and
    /// RecoverNvidiaGamesAsync assign it directly, so an error replaces it even while ordinary
    /// status updates are suppressed.
    /// </summary>
    private UiEvent activity;
    /// <summary>
    /// Token source of the operation running inside Guard, and null otherwise. CancelCommand is
    /// enabled only while it exists.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private ProofRow? selectedHistory;
    private CleanupHistoryRow? selectedFile;
    private CategoryRow? selectedCategory;
    private GameChoice? selectedGame;
    private PhysicalChoice? selectedPhysical;
    /// <summary>
    /// Fixed at construction. It makes PackageRestricted true even when the real package check does
    /// not.
    /// </summary>
    private readonly bool simulatedPackage;
    /// <summary>
    /// Fixed at construction. It makes many file, process, dialog and recovery paths return early,
    /// and it lets the test-only methods run instead of throwing.
    /// </summary>
    private readonly bool testMode;
    /// <summary>
    /// Live frame capture. StartFpsAsync and StopFpsAsync drive it, and Dispose releases it.
    /// </summary>
    private readonly PresentMonCapture fps;
    /// <summary>
    /// Frame statistics of the last accepted before run and after run. They are set only when
    /// AddMeasurement reports Added and are cleared by ResetMeasurement.
    /// </summary>
    private FrameStats? before;
    private FrameStats? after;
    /// <summary>
    /// Collects before and after runs, rejects repeated fingerprints and decides whether a result
    /// exists. CanSaveCard, the card and the measurement texts all read from it.
    /// </summary>
    private readonly MeasurementSession measurement;
    /// <summary>
    /// Every command built through the constructor's Command helper is added here, so RefreshAll
    /// can re-query its CanExecute.
    /// </summary>
    private readonly List<UiCommand> commands;
    internal Func<bool>? ShowAgreementDialog;
    /// <summary>
    /// When this is null, ShowNotices writes the notices into the technical details instead.
    /// </summary>
    internal Action<string, string>? ShowText;
    /// <summary>
    /// While this is true, SetActivity ignores every call, PhysicalRecoveryPending reports true and
    /// ReadLocalAsync keeps pending at 1 or more. Only a successful recovery call clears it.
    /// </summary>
    private bool nvRecoveryFailed;
    public UiCatalog T { get; }

    /// <summary>
    /// Test mode reads no preferences, starts dark and never touches the installed user's data:
    /// the setup page is a fixture and no recovery is probed.
    /// </summary>
    internal ShellViewModel(bool testMode = false, bool simulatedPackage = false)
    {
        this.testMode = testMode;
        this.simulatedPackage = simulatedPackage;
        T = new UiCatalog();
        // In test mode the preferences are fixed, keeping the catalog's current language and the
        // dark theme. Otherwise the stored preferences are loaded and their language is applied at
        // once.
        var preferences = testMode ? new UiPreferences(T.Turkish, "Dark", true, false) : PreferenceStore.Load();
        if (!testMode) T.Set(preferences.Turkish);
        // The stored theme name goes through the same normalization as the Theme setter before it
        // is used.
        theme = ThemePalette.Normalize(preferences.Theme);
        reduceMotion = preferences.ReduceMotion;
        discovery = preferences.DiscoverGames;
        installedDiscovery = preferences.DiscoverInstalledGames;
        measurement = new MeasurementSession();
        fps = new PresentMonCapture();
        sessionId = Guid.NewGuid().ToString("N");
        activity = new UiEvent("Ready", []);
        // Starts from the empty snapshot, so the many Snapshot! reads in bound properties have an
        // object before the first hardware read.
        Snapshot = DeviceSnapshot.Empty;
        gamePath = "";
        vendor = "NVIDIA";
        // In test mode the probe always reports nothing pending. Otherwise a recovery is pending
        // when physical validation has pending runs or the GPU operation store has pending
        // entries.
        recoveryProbe = testMode ? () => false : () => PhysicalGpuValidation.PendingRuns().Length > 0 || GpuOperationStore.PendingCount() > 0;
        // A blocked row stays in the review list, so the reason it cannot run is shown.
        SelectableActions = new System.Windows.Data.ListCollectionView(Actions) { Filter = row => row is ActionRow { CanSelect: true } or ActionRow { IsBlocked: true } };
        commands = new();
        // Local helper that wraps the two delegates, registers the command in commands and returns
        // it, so RefreshAll refreshes each command built below.
        UiCommand Command(Action<object?> run, Func<object?, bool>? can = null) { var command = new UiCommand(run, can); commands.Add(command); return command; }
        void Review(object? _) => Go("Review");
        // Writes all five preference values together, so saving one setting keeps the others as
        // they are.
        void SavePreferences() => PreferenceStore.Save(new UiPreferences(T.Turkish, Theme, ReduceMotion, DiscoveryConsent, InstalledDiscoveryConsent));

        // Reads the hardware on a worker thread with Guard's token and then rebuilds the hardware
        // rows. The plan and the review rows are left untouched.
        HardwareCommand = Command(async _ => await Guard(async token =>
        {
            Snapshot = await Task.Run(() => CompatibilityDetector.Read(token), token);
            hardwareRead = true;
            PopulateHardware();
            SetActivity("Ready");
        }), _ => !Busy);
        // Any parameter other than "tr", compared ignoring case and including null, selects
        // English. The choice is saved right away.
        LanguageCommand = Command(p => { SetLanguage(string.Equals(p as string, "tr", StringComparison.OrdinalIgnoreCase)); PersistLanguage(); });
        // A null or non-string parameter falls back to Dark, and the Theme setter then normalizes
        // the name.
        ThemeCommand = Command(p => { Theme = p as string ?? "Dark"; PersistTheme(); });
        NavigateCommand = Command(p => Go(p as string ?? "Dashboard"));
        AnalyzeCommand = Command(async _ => await AnalyzeAsync(), _ => !Busy);
        PreviewCommand = Command(Review, _ => Plan is not null);
        // Gaming and Custom are matched exactly. Any other value, including null, selects General.
        ChooseProfileCommand = Command(p =>
        {
            if (p as string == "Gaming") Gaming = true;
            else if (p as string == "Custom") Custom = true;
            else General = true;
        }, _ => !Busy);
        ApplyCommand = Command(async _ => await ApplyAsync(), _ => CanApply);
        // Only signals the token. The running operation decides when to stop, and Guard reports
        // the cancellation as a status.
        CancelCommand = Command(_ => cancellation?.Cancel(), _ => Busy && cancellation is not null);
        CleanupCommand = Command(async _ => await AnalyzeAsync(cleanupOnly: true), _ => !Busy);
        // Moves to Review only when at least one Cleanup row exists. Shader-cache rows alone do
        // not enable it.
        StageCleanupCommand = Command(Review, _ => Plan is not null && EligibleCount > 0);
        RefreshCommand = Command(async _ => await RefreshLocalAsync(), _ => !Busy);
        RestoreCommand = Command(async _ => await RestoreAsync(), _ => !Busy && SelectedHistory is { CanRestore: true });
        RestoreFileCommand = Command(async _ => await RestoreFileAsync(), _ => !Busy && SelectedFile is { CanRestore: true });
        OpenCategoryCommand = Command(_ => OpenCategory(), _ => SelectedCategory is not null);
        DeleteCategoryCommand = Command(async _ => await DeleteCategoryAsync(), _ => !Busy && SelectedCategory is { CanDelete: true });
        // Builds the privacy summary on a worker thread from the current snapshot and the executor
        // history. It keeps the output path so that OpenReportCommand becomes available.
        ExportCommand = Command(async _ =>
        {
            if (testMode) return;
            await Guard(async token =>
            {
                report = await Task.Run(() => PrivacyStore.ExportSummary(Snapshot!, OptimizationExecutor.History()), token);
                SetActivity("Exported");
            });
        }, _ => !Busy);
        // Any save failure is reported with the language-save message and is not rethrown.
        SaveSettingsCommand = Command(_ =>
        {
            if (testMode) return;
            try { SavePreferences(); SetActivity("SavedSettings"); }
            catch (Exception) { SetActivity("LanguageSaveFailed"); }
        });
        ChooseGameCommand = Command(_ => ChooseGame(), _ => !Busy);
        DiscoverGamesCommand = Command(async _ => await DiscoverGamesAsync(), _ => !Busy);
        ProbePhysicalCommand = Command(async _ => await ProbePhysicalAsync(), _ => !Busy && CanProbePhysical);
        RunPhysicalCommand = Command(async _ => await RunPhysicalAsync(false), _ => CanRunPhysical);
        // Enabled whenever a recovery is pending, the package is not restricted and nothing is
        // running, without any RiskyFeatures check. Recovery therefore stays reachable when the
        // physical features are off.
        RecoverPhysicalCommand = Command(async _ => await RunPhysicalAsync(true), _ => PhysicalRecoveryPending && !Busy && !PackageRestricted);
        RunTestsCommand = Command(async _ => await RunTestsAsync(), _ => !Busy && !testMode);
        OpenReportCommand = Command(_ => OpenReport(), _ => report is not null);
        ImportBeforeCommand = Command(async _ => await ImportAsync(true), _ => !Busy);
        ImportAfterCommand = Command(async _ => await ImportAsync(false), _ => !Busy);
        // Needs a selected game, because StartFpsAsync starts the capture for that game's process
        // id.
        StartFpsCommand = Command(async _ => await StartFpsAsync(), _ => !Busy && !testMode && SelectedGame is not null);
        StopFpsCommand = Command(async _ => await StopFpsAsync(), _ => !Busy && !testMode);
        LicensesCommand = Command(_ => ShowNotices());
        CopyCommand = Command(_ =>
        {
            try { System.Windows.Clipboard.SetText(TechnicalDetails); }
            catch (Exception ex) when (ex is ExternalException or InvalidOperationException) { }
        }, _ => HasTechnical);
        // Enabled only for a restorable row that belongs to a plan session. Rows without a PlanId
        // can use only the single-record restore.
        RestoreSessionCommand = Command(async _ => await RestoreSessionAsync(), _ => !Busy && !testMode && SelectedHistory is { CanRestore: true, Raw.PlanId: not null });
        QuickProfileCommand = Command(async p => await QuickProfileAsync(p as string ?? ""), _ => !Busy && !PackageRestricted);
        QuickRestoreCommand = Command(async _ => await QuickRestoreAsync(), _ => !Busy && !PackageRestricted);
        OpenWindowsPowerCommand = Command(_ => OpenWindowsSettings("ms-settings:powersleep"));
        OpenWindowsGraphicsCommand = Command(_ => OpenWindowsSettings("ms-settings:display-advancedgraphics"));
        // The readiness report is built from the current mode, snapshot and plan. A failure goes
        // through Error, which also raises pending.
        SaveReadinessReportCommand = Command(_ =>
        {
            if (testMode || Plan is null) return;
            try { report = PerformanceReadiness.SaveReport(SelectedMode, Snapshot!, Plan, T); SetActivity("ReadinessReportSaved"); }
            catch (Exception e) { Error(e); }
        }, _ => !Busy && Plan is not null);
        ShowAgreementCommand = Command(_ => ShowAgreementAgain());
        // Grants installed-game discovery and saves it best effort, ignoring a save failure. It
        // then reruns the analysis, so the plan is built with the new consent.
        FindGamesCommand = Command(async _ =>
        {
            InstalledDiscoveryConsent = true;
            if (!testMode) try { SavePreferences(); } catch (Exception) { }
            await AnalyzeAsync();
        }, _ => !Busy && CanFindGames);
        SaveCardCommand = Command(_ => SaveCard(), _ => CanSaveCard);
        // Test mode uses the fixture setup page and passes on the simulated-package flag;
        // otherwise the host page is used. Both pages then share this instance's Confirm, so setup
        // prompts also go through ConfirmAsync.
        Setup = testMode ? SetupViewModel.ForFixture(T, simulatedPackage) : SetupViewModel.ForHost(T);
        Setup.Confirm = Confirm;
        // Runs last because restore-only filtering can read PhysicalRecoveryPending, which needs
        // the recoveryProbe assigned above.
        BuildNavigation("Dashboard");
    }

    /// <summary>
    /// Undoes every applied change of the selected session, newest first, after a confirmation
    /// that names how many changes it undoes.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        // Returns when nothing is selected, when the selected row has no plan id, or in test mode.
        if (SelectedHistory?.Raw.PlanId is not { } planId || testMode) return;
        // The count shown covers this plan's history rows in state AppliedVerified, leaving out
        // ShaderCache rows. For example, three applied settings plus one shader-cache entry of the
        // same plan show 3.
        var count = HistoryRows.Count(h => h.Raw.PlanId == planId && h.Raw.State == "AppliedVerified" && h.Raw.Kind != "ShaderCache");
        if (!await Confirm(T["RestoreSession"], T["RestoreSessionBody"], T.Get("RestoreSessionCount", count))) return;
        await Guard(async token =>
        {
            // The executor restores the whole plan on a worker thread. A false result is reported
            // as a conflict, and history is reloaded in both cases.
            var verified = await Task.Run(() => OptimizationExecutor.RestoreSession(planId), token);
            SetActivity(verified ? "Restored" : "RecoveryConflict");
            await ReadLocalAsync();
        });
    }
    public ObservableCollection<NavRow> Navigation { get; } = new();
    public ObservableCollection<ActionRow> Actions { get; } = new();

    /// <summary>The five primary destinations of the desktop layout, in order.</summary>
    public IReadOnlyList<NavRow> MainNavigation { get; private set; } = [];

    /// <summary>
    /// Rebuilds every NavRow from scratch. startPage must be one of the twelve keys below, because
    /// Single throws for any other key before the restore-only filtering runs.
    /// </summary>
    private void BuildNavigation(string? startPage)
    {
        Navigation.Clear();
        // This is the order of Navigation, which Go relies on: an unknown key falls back to the
        // first remaining row.
        foreach (var (key, icon) in new[] { ("Dashboard", "\uE80F"), ("Setup", "\uE896"), ("Optimize", "\uE9D9"),
            ("Review", "\uE8FD"), ("Results", "\uE9D5"), ("Hardware", "\uE7F4"), ("Cleanup", "\uE74D"),
            ("History", "\uE81C"), ("Privacy", "\uE72E"), ("Support", "\uE897"), ("Settings", "\uE713"), ("Advanced", "\uE90F") })
            Navigation.Add(new NavRow(T, key, icon));
        // MainNavigation reuses the same NavRow objects as Navigation, so selecting through either
        // keeps SelectedNav and SelectedMain in step.
        MainNavigation = new[] { "Dashboard", "Cleanup", "Setup", "History", "Settings" }
            .Select(k => Navigation.Single(n => n.Key == k)).ToArray();
        nav = Navigation.Single(n => n.Key == startPage);
        page = startPage;
        if (UserAgreement.RestoreOnly)
        {
            // The agreement was declined: only recovery surfaces remain. A pending
            // physical recovery keeps its Advanced entry so it can still be restored;
            // no optimization or system-changing action is reachable otherwise.
            foreach (var n in Navigation.Where(n =>
                n.Key is not ("History" or "Privacy" or "Support" or "Settings") &&
                    !(n.Key == "Advanced" && PhysicalRecoveryPending)).ToList()) Navigation.Remove(n);
            // Dashboard, Cleanup and Setup were removed above, so the main strip shrinks to these
            // two rows.
            MainNavigation = new[] { "History", "Settings" }
                .Select(k => Navigation.Single(n => n.Key == k)).ToArray();
            // A start page other than History or Settings no longer exists here, so the selection
            // moves to History. For example, BuildNavigation("Dashboard") in restore-only mode
            // lands on History.
            if (startPage is not ("History" or "Settings"))
            {
                nav = Navigation.Single(n => n.Key == "History");
                page = "History";
            }
        }
    }
    /// <summary>
    /// Null while a sub-page is open. Setting null is ignored, so clearing the main strip's
    /// selection never clears the page.
    /// </summary>
    public NavRow? SelectedMain
    {
        get => MainNavigation.FirstOrDefault(n => n.Key == page);
        set { if (value is not null) SelectedNav = value; }
    }
    /// <summary>
    /// True for every page outside MainNavigation, for example Review, Hardware or Privacy.
    /// </summary>
    public bool IsSubPage => !MainNavigation.Any(n => n.Key == page);
    /// <summary>
    /// Pages reached from Settings return to Settings, and every other page returns to Dashboard.
    /// Go falls back to the first row when the target is absent.
    /// </summary>
    public string BackTarget => page is "Hardware" or "Privacy" or "Support" or "Advanced" or "Optimize"
        ? "Settings" : "Dashboard";

    public ObservableCollection<CapabilityRow> Capabilities { get; } = new();
    public ObservableCollection<FactRow> DiskRows { get; } = new();
    public ObservableCollection<FactRow> VolumeRows { get; } = new();
    public ObservableCollection<MonitorRow> MonitorRows { get; } = new();
    public ObservableCollection<ProofRow> Results { get; } = new();
    public ObservableCollection<ProofRow> HistoryRows { get; } = new();
    public ObservableCollection<CleanupHistoryRow> FileHistory { get; } = new();
    public ObservableCollection<TestRow> TestHistory { get; } = new();
    public ObservableCollection<CategoryRow> Categories { get; } = new();
    public ObservableCollection<GameChoice> Games { get; } = new();
    public ObservableCollection<PhysicalChoice> PhysicalCandidates { get; } = new();

    public event Action<string>? NavigationChanged;

    internal DeviceSnapshot? Snapshot { get; private set; }
    internal OptimizationPlanBuilder.BuildResult? Plan { get; private set; }
    internal PlanRun? Outcome { get; private set; }
    public System.Windows.Data.ListCollectionView SelectableActions { get; private set; } = null!;

    public UiCommand HardwareCommand { get; }
    public UiCommand LanguageCommand { get; }
    public UiCommand ThemeCommand { get; }
    public UiCommand NavigateCommand { get; }
    public UiCommand AnalyzeCommand { get; }
    public UiCommand PreviewCommand { get; }
    public UiCommand ChooseProfileCommand { get; }
    public UiCommand ApplyCommand { get; }
    public UiCommand CancelCommand { get; }
    public UiCommand CleanupCommand { get; }
    public UiCommand StageCleanupCommand { get; }
    public UiCommand RefreshCommand { get; }
    public UiCommand RestoreCommand { get; }
    public UiCommand RestoreFileCommand { get; }
    public UiCommand OpenCategoryCommand { get; }
    public UiCommand DeleteCategoryCommand { get; }
    public UiCommand ExportCommand { get; }
    public UiCommand SaveSettingsCommand { get; }
    public UiCommand ChooseGameCommand { get; }
    public UiCommand DiscoverGamesCommand { get; }
    public UiCommand ProbePhysicalCommand { get; }
    public UiCommand RunPhysicalCommand { get; }
    public UiCommand RecoverPhysicalCommand { get; }
    public UiCommand RunTestsCommand { get; }
    public UiCommand OpenReportCommand { get; }
    public UiCommand ImportBeforeCommand { get; }
    public UiCommand ImportAfterCommand { get; }
    public UiCommand StartFpsCommand { get; }
    public UiCommand StopFpsCommand { get; }
    public UiCommand LicensesCommand { get; }
    public UiCommand CopyCommand { get; }
    public UiCommand RestoreSessionCommand { get; }
    public SetupViewModel Setup { get; }

    /// <summary>Guided first-care quick start: analyze with a recommended
    /// profile, then land on Review. Never applies anything by itself.</summary>
    public UiCommand QuickProfileCommand { get; }

    /// <summary>One-click destination for restore concerns: finds the newest
    /// restorable session and runs the normal confirmed restore path.</summary>
    public UiCommand QuickRestoreCommand { get; }

    /// <summary>Opens the documented Windows power settings page (ms-settings URI).</summary>
    public UiCommand OpenWindowsPowerCommand { get; }

    /// <summary>Opens the documented Windows Graphics settings page (ms-settings URI).</summary>
    public UiCommand OpenWindowsGraphicsCommand { get; }
    public UiCommand SaveReadinessReportCommand { get; }
    public UiCommand ShowAgreementCommand { get; }
    public UiCommand FindGamesCommand { get; }
    /// <summary>
    /// Becomes false once installed discovery is granted, so the offer disappears after
    /// FindGamesCommand. It also requires the Gaming profile, the GPU-preference acceptance and an
    /// unrestricted package.
    /// </summary>
    public bool CanFindGames => Gaming && GamingAcceptance.GpuPreference && !PackageRestricted && !InstalledDiscoveryConsent;

    /// <summary>
    /// Reacts to the dialog's outcome only when the session was restore-only before the dialog
    /// opened. Otherwise the dialog is shown and nothing else changes.
    /// </summary>
    private void ShowAgreementAgain()
    {
        var wasRestoreOnly = UserAgreement.RestoreOnly;
        ShowAgreementDialog?.Invoke();
        if (!wasRestoreOnly) return;
        if (UserAgreement.IsAccepted() && !UserAgreement.RestoreOnly)
        {
            // Agreement accepted: return to the normal destinations, starting at the
            // Settings overview that now contains this agreement control.
            BuildNavigation("Settings");
            SetActivity("AgreementAccepted");
            RefreshAll();
            // BuildNavigation sets page without raising the SelectedNav notifications, so
            // listeners are told about the new page here.
            NavigationChanged?.Invoke(page);
            return;
        }
        // Still declined: the restore-only window is unchanged.
        SetActivity("AgreementNotAccepted");
    }

    /// <summary>
    /// Writes all five preferences. A failure changes only the status text.
    /// </summary>
    private void PersistLanguage()
    {
        if (testMode) return;
        try { PreferenceStore.Save(new UiPreferences(T.Turkish, Theme, ReduceMotion, DiscoveryConsent, InstalledDiscoveryConsent)); }
        catch (Exception) { SetActivity("LanguageSaveFailed"); }
    }

    /// <summary>Records the selected theme without overwriting other preferences.</summary>
    private void PersistTheme()
    {
        if (testMode) return;
        try { PreferenceStore.Save(new UiPreferences(T.Turkish, Theme, ReduceMotion, DiscoveryConsent, InstalledDiscoveryConsent)); }
        catch (Exception) { SetActivity("ThemeSaveFailed"); }
    }

    /// <summary>Stores the effective theme for resources and native window chrome.</summary>
    public string Theme
    {
        get => theme;
        set
        {
            // Normalizing first means the IsDarkTheme, IsLightTheme and IsSystemTheme flags
            // compare against the same name that Apply receives.
            theme = ThemePalette.Normalize(value);
            ThemePalette.Apply(theme);
            Changed();
            Changed(nameof(IsDarkTheme));
            Changed(nameof(IsLightTheme));
            Changed(nameof(IsSystemTheme));
        }
    }

    public bool IsDarkTheme => theme == "Dark";
    public bool IsLightTheme => theme == "Light";
    public bool IsSystemTheme => theme == "System";

    public NavRow SelectedNav
    {
        get => nav;
        // A null value or the row that is already selected does nothing. Otherwise every
        // page-derived property is announced again and NavigationChanged carries the new key.
        set { if (value is not null && Set(ref nav, value)) { page = value.Key; Changed(nameof(Page)); Changed(nameof(PageTitle)); Changed(nameof(PageSubtitle)); Changed(nameof(SelectedMain)); Changed(nameof(IsSubPage)); Changed(nameof(BackTarget)); NavigationChanged?.Invoke(page); } }
    }
    public string Page => page;
    public string PageTitle => T[page];
    /// <summary>
    /// Maps each page key to its subtitle key. The Setup subtitle depends on RiskyFeatures, and a
    /// key not listed falls back to AboutText.
    /// </summary>
    public string PageSubtitle => T[page switch { "Dashboard" => "DashboardSub", "Setup" => RiskyFeatures.Enabled ? "SetupSubDrivers" : "SetupSub", "Optimize" => "ScopeBody", "Review" => "ReviewSub", "Results" => "ResultsSub", "Hardware" => "HardwareSub", "Cleanup" => "CleanupSub", "History" => "HistorySub", "Privacy" => "PrivacySub", "Support" => "SupportSub", "Settings" => "SettingsSub", "Advanced" => "AdvancedSub", _ => "AboutText" }];

    public bool Busy
    {
        get => busy;
        // Every Busy change refreshes all bindings and commands, so commands guarded by !Busy
        // re-evaluate when an operation starts and when it ends.
        private set { if (Set(ref busy, value)) RefreshAll(); }
    }

    public bool Gaming
    {
        get => gaming;
        set
        {
            // custom is cleared directly on the field, with no notification of its own, and the
            // RefreshAll below announces it.
            if (value) custom = false;
            // A real profile change discards the plan, the analysis summary and all review rows. A
            // plan built for one profile is therefore not kept after switching.
            if (Set(ref gaming, value)) { Plan = null; analysisSnapshot = null; Actions.Clear(); RefreshAll(); }
        }
    }

    private bool custom;

    /// <summary>True while the bespoke "Custom" profile is chosen.</summary>
    public bool Custom
    {
        get => custom;
        set
        {
            if (Set(ref custom, value))
            {
                // Choosing Custom clears gaming directly on the field, so SelectedMode becomes
                // Custom without running the Gaming setter's reset a second time.
                if (value) gaming = false;
                Plan = null;
                analysisSnapshot = null;
                Actions.Clear();
                RefreshAll();
            }
        }
    }

    /// <summary>
    /// Custom takes precedence over Gaming, and with both false the mode is General.
    /// </summary>
    internal OptimizationMode SelectedMode => Custom ? OptimizationMode.Custom : Gaming ? OptimizationMode.Gaming : OptimizationMode.General;

    /// <summary>
    /// Setting General to true clears Custom first and then Gaming. Setting it to false does
    /// nothing, because General only means that neither of the other two is set.
    /// </summary>
    public bool General { get => !Gaming && !Custom; set { if (value) { Custom = false; Gaming = false; } } }
    /// <summary>
    /// Reads the power plan of the current snapshot, which stays the empty snapshot until the first
    /// hardware read.
    /// </summary>
    public bool HasReferencePowerPlan => DocumentedWindowsSettings.IsReferencePowerPlan(Snapshot!.PowerPlan);
    private void OpenWindowsSettings(string uri)
    {
        if (testMode) return;
        try
        {
            // Documented ms-settings URI only; nothing is changed by opening it.
            var startInfo = new ProcessStartInfo(uri) { UseShellExecute = true };
            // The returned Process, if there is one, is disposed at once, because only the launch
            // matters.
            using (Process.Start(startInfo)) { }
        }
        catch (System.ComponentModel.Win32Exception) { SetActivity("WindowsSettingsUnavailable"); }
        catch (InvalidOperationException) { SetActivity("WindowsSettingsUnavailable"); }
    }
    public string WindowsSettingsOverview
    {
        get
        {
            // Without an analysis, no Windows settings are read at all.
            if (Plan is null) return T["NoAnalysis"];
            try
            {
                // Describes the host by its OS build number, a laptop chassis code, AC power,
                // membership in the Administrators role, the count of distinct GPU devices other
                // than None and Unknown, whether GamePath is a valid game, and whether the power
                // source is known. For example, two entries of one device plus one Unknown count
                // as 1.
                var host = new WindowsHost(Environment.OSVersion.Version.Build,
                    Snapshot!.ChassisCode == "ReportedLaptop",
                    Snapshot.PowerCode == "Ac",
                    new System.Security.Principal.WindowsPrincipal(
                        System.Security.Principal.WindowsIdentity.GetCurrent())
                            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator),
                    Snapshot.Gpus.Select(g => g.Device)
                        .Where(g => g is not ("None" or "Unknown")).Distinct().Count(),
                    ValidGame(GamePath),
                    Snapshot.PowerCode is "Ac" or "Battery");
                // PowerPlan and WindowAnimation rows are dropped when the plan already contains an
                // action of that kind, so one setting is not listed twice.
                var rows = DocumentedWindowsSettings.Analyze(SelectedMode, host, new NativeWindowsSettings())
                    .Where(row => (row.Key != "PowerPlan" || !Plan.Actions.Any(a => a.Kind == "PowerPlan"))
                        && (row.Key != "WindowAnimation" || !Plan.Actions.Any(a => a.Kind == "WindowAnimation")));
                // Each row becomes one line of name, status and current → desired values, using
                // "—" for a missing value. The explanation is appended only when it is non-empty,
                // and the power-mode description and the gate text follow the rows.
                return string.Join(Environment.NewLine, rows.Select(row =>
                {
                    var name = row.Key switch
                    {
                        "PowerPlan" => Words.T("Güç planı", "Power plan"),
                        "PowerPolicy" => Words.T("Güç politikası", "Power policy"),
                        "GameGpuPreference" => Words.T("Oyun için GPU tercihi", "Game GPU preference"),
                        "CaptureAndWindowedGraphics" => Words.T("Kayıt ve pencereli grafik ayarları", "Capture and windowed graphics"),
                        "WindowAnimation" => Words.T("Pencere animasyonu", "Window animation"),
                        _ => "Game Mode"
                    };
                    // Any status other than the four named ones is shown as unverified.
                    var status = row.Status switch
                    {
                        "ALREADY_SUITABLE" => T["Observed"],
                        "READ_ONLY" => T["ReadOnly"],
                        "UNSUPPORTED" => T["NotSupported"],
                        "ADMIN_REQUIRED" => Words.T("Yönetici yetkisi gerekli", "Administrator permission required"),
                        _ => T["Unverified"],
                    };
                    var explanation = DocumentedWindowsSettings.Explain(row);
                    return name + " · " + status + " · " + (row.Current ?? "—") + " → " + (row.Desired ?? "—")
                        + (explanation.Length > 0 ? " · " + explanation : "");
                })) + Environment.NewLine + WindowsPowerMode.Describe(
                    WindowsPowerMode.Analyze(SelectedMode, new NativePowerModeStore(false)), T.Turkish)
                  + Environment.NewLine + T["WindowsNativeGate"];
            }
            catch (Exception ex) { return T["WindowsNativeGate"] + " · " + ex.GetType().Name; }
        }
    }

    public string SessionTestStatus => sessionTestResult is null ? T["CurrentSessionNotTested"]
        : T[sessionTestResult == "PASS" ? "Pass" : "Fail"];

    public string PerformanceOverview => Plan is null ? T["NoAnalysis"]
        : PerformanceReadiness.Render(PerformanceReadiness.Analyze(SelectedMode, Snapshot!, Plan, T), T);

    public string PerformanceSummary
    {
        get
        {
            if (Plan is null) return T["NoAnalysis"];
            // Splits the plan actions into settings and cleanup items. For example, one Cleanup,
            // one ShaderCache and two Startup actions give 2 settings and 2 cleanup items.
            var settings = Plan.Actions.Count(a => a.Kind is not ("Cleanup" or "ShaderCache"));
            var cleanupItems = Plan.Actions.Count(a => a.Kind is "Cleanup" or "ShaderCache");
            // Readiness is analysed again on every read of this property. Only rows in the REVIEW
            // state add the review sentence.
            var reviewed = PerformanceReadiness.Analyze(SelectedMode, Snapshot!, Plan, T).Count(r => r.State == "REVIEW");
            var summary = settings + cleanupItems == 0
                ? T["ReadinessSummaryNone"]
                : T.Get("ReadinessSummary", settings, cleanupItems);
            if (reviewed > 0) summary += T.Get("ReadinessSummaryReview", reviewed);
            return summary + T["ReadinessSummaryNote"];
        }
    }

    public string AnalysisSummary => analysisSnapshot is { } a ? T.Get("AnalysisSummary", a.Actions, a.Excluded, a.Time) : T["NoAnalysis"];
    /// <summary>
    /// The first count is selectable Cleanup rows. The second is selectable rows whose action is
    /// any kind other than Cleanup or ShaderCache, so shader-cache rows and informational rows fall
    /// into neither count.
    /// </summary>
    public string SafeRecommendations => Plan is null ? T["NoAnalysis"] : T.Get("SafeRecommendationCount", Actions.Count(a => a.Action?.Kind == "Cleanup" && a.CanSelect), Actions.Count(a => a.CanSelect && a.Action is not null and { Kind: not ("Cleanup" or "ShaderCache") }));
    /// <summary>
    /// Only a GameMode tuple with GameMode true and Afterburner equal to 1 counts. Any other
    /// combination shows the no-evidence text.
    /// </summary>
    public string SuitableSettings => Plan is null ? T["NoAnalysis"] : Plan.GameMode is { GameMode: true, Afterburner: 1 } ? T["GameModeEnabled"] : T["NoSuitableEvidence"];
    public string UnverifiedOptions => T["UnverifiedScope"];
    /// <summary>Name of the approach chosen on the Optimize step.</summary>
    public string ProfileName => T[Custom ? "CustomProfile" : Gaming ? "Gaming" : "General"];

    /// <summary>
    /// Setting either flag to false is ignored, so a language changes only when its own flag is set
    /// to true. Unlike LanguageCommand, these setters do not save the choice.
    /// </summary>
    public bool English { get => !T.Turkish; set { if (value) SetLanguage(false); } }
    public bool Turkish { get => T.Turkish; set { if (value) SetLanguage(true); } }
    public bool ReduceMotion { get => reduceMotion; set => Set(ref reduceMotion, value); }
    public bool DiscoveryConsent
    {
        get => discovery;
        set
        {
            if (!Set(ref discovery, value)) return;
            // The game list is kept while the other consent is still on, because either consent
            // can supply it. Withdrawing both clears the list and the selection.
            if (!value && !InstalledDiscoveryConsent) { Games.Clear(); SelectedGame = null; }
            RefreshAll();
        }
    }
    public bool InstalledDiscoveryConsent
    {
        get => installedDiscovery;
        set
        {
            if (!Set(ref installedDiscovery, value)) return;
            if (!value && !DiscoveryConsent) { Games.Clear(); SelectedGame = null; }
            RefreshAll();
        }
    }
    public bool OptionalWindows
    {
        get => optionalWindows;
        set
        {
            // Turning the option on outside test mode requires the native settings' physical
            // acceptance. Without it only the gate message is shown and the value stays off, while
            // turning it off is always accepted.
            if (value && !testMode && !new NativeWindowsSettings().PhysicalAcceptance)
            {
                SetActivity("WindowsNativeGate");
                return;
            }
            if (!Set(ref optionalWindows, value)) return;
            // Each row re-evaluates its optional state and the view filter runs again, because the
            // filter reads CanSelect and IsBlocked.
            foreach (var row in Actions) row.AllowOptional(value);
            SelectableActions.Refresh();
            RefreshAll();
        }
    }
    /// <summary>
    /// Snapshot issues come first and plan issues second. A null source on either side counts as
    /// empty.
    /// </summary>
    private IEnumerable<ReadIssue> AllReadIssues
        => (Snapshot!.ReadIssues ?? Array.Empty<ReadIssue>()).Concat(Plan?.Issues ?? Array.Empty<ReadIssue>());
    private string ReasonText(ReadIssue issue)
        => T[issue.Denied ? "ReasonDenied" : "ReasonNoAnswer"];
    /// <summary>
    /// Before the first read this returns the Reading placeholder. Afterwards, the first issue
    /// recorded for the item adds its reason to the Unknown text, for example that access was
    /// denied.
    /// </summary>
    private string Unavailable(string item)
    {
        if (!hardwareRead) return T["Reading"];
        var issue = AllReadIssues.FirstOrDefault(i => i.Item == item);
        return issue is null ? T["Unknown"] : T["Unknown"] + " (" + ReasonText(issue) + ")";
    }
    /// <summary>
    /// Each issue becomes one line whose label key is "Read" plus the item name. For example, item
    /// Gpu looks up ReadGpu.
    /// </summary>
    public string ReadIssuesText => string.Join("\n", AllReadIssues
        .Select(i => T["Read" + i.Item] + ": " + ReasonText(i)));
    public bool HasReadIssues => hardwareRead && AllReadIssues.Any();
    public string Cpu => hardwareRead ? (Snapshot!.Cpu is "—" or "" ? Unavailable("Cpu") : Snapshot.Cpu) : T["Reading"];
    public string Os => Snapshot!.Os;
    /// <summary>
    /// Lists only devices read successfully, leaving out Unknown and any name containing GPU index,
    /// with duplicates removed. An empty result falls back to the unavailable text.
    /// </summary>
    public string GpuSummary { get { var value = string.Join(" / ", Snapshot!.Gpus.Where(g => g.Stage == GpuStage.Read).Select(g => g.Device).Where(d => d != "Unknown" && !d.Contains("GPU index", StringComparison.OrdinalIgnoreCase)).Distinct()).Trim(); return value.Length > 0 ? value : Unavailable("Gpu"); } }
    /// <summary>
    /// A total RAM of zero is treated as memory not read.
    /// </summary>
    public string Memory => Snapshot!.TotalRam > 0 ? T.Get("MemoryAvailable", Snapshot.AvailableRam, Snapshot.TotalRam) : Unavailable("Memory");
    /// <summary>
    /// Each disk contributes its media and bus pair, and identical pairs appear once.
    /// </summary>
    public string StorageSummary => Snapshot!.Disks.Count == 0 ? Unavailable("Storage") : string.Join(" · ", Snapshot.Disks.Select(d => d.Media + " / " + d.Bus).Distinct());
    public string Power => T[Snapshot!.PowerCode] + " · " + T[Snapshot.ChassisCode];
    public string Activity => activity.Render(T);
    public string TechnicalDetails => DataPaths.Display(technical);
    public string SelectedHistoryTechnical => SelectedHistory is null ? "" : DataPaths.Display(SelectedHistory.Technical);
    public bool HasSelectedHistory => SelectedHistory is not null;
    /// <summary>
    /// CPU usage is shown with one decimal place. The temperature line is always the fixed unknown
    /// text.
    /// </summary>
    public string TelemetrySummary => T["Cpu"] + ": " + (Snapshot!.CpuUsage is { } cpu ? $"{cpu:F1}%" : Unavailable("CpuUsage")) + " · " + T["InstantSample"] + "\n" + T["CpuTempUnknown"] + "\n" + T["PowerPlan"] + ": " + (PowerPlanNames.Name(Snapshot.PowerPlan) ?? Unavailable("PowerPlan"));
    public string TelemetryTechnical => TechnicalLanguage.Text(DataPaths.Display(Snapshot!.Technical));
    public bool HasTelemetryTechnical => !string.IsNullOrWhiteSpace(Snapshot!.Technical);
    public string TelemetryDetails => TelemetrySummary + "\n" + TelemetryTechnical;
    public string HardwareReasons => string.Join("\n\n", Capabilities.Select(c => c.Reason).Distinct());
    public bool HasHardwareReasons => Capabilities.Count > 0;
    public bool HasTechnical => !string.IsNullOrWhiteSpace(technical);
    public bool HasDecisions => Actions.Count > 0;
    public bool HasActions => Actions.Any(a => a.Action is not null);
    public bool HasSelected => Actions.Any(a => a.CanSelect && a.IsSelected);
    public bool ShowEmpty => !HasSelected;
    public bool PackageRestricted => PackageSafety.Restricted || simulatedPackage;
    /// <summary>
    /// Applying needs every gate at once: an unrestricted package, no failed self-test, no running
    /// operation, at least one selected selectable row, a plan, nothing pending and readable local
    /// storage.
    /// </summary>
    public bool CanApply => !PackageRestricted && !cleanupTestFailed && !Busy && HasSelected && Plan is not null && pending == 0 && storageAvailable;
    public string ReviewedStatus => T[Plan is null ? "PendingAnalysis" : "ReviewReady"];
    /// <summary>
    /// Counts restorable cleanup files plus restorable history rows. For example, two files and one
    /// setting show 3, and zero shows the no-backup text.
    /// </summary>
    public string BackupStatus => FileHistory.Count(f => f.CanRestore) + HistoryRows.Count(h => h.CanRestore) > 0 ? T.Get("BackupCount", FileHistory.Count(f => f.CanRestore) + HistoryRows.Count(h => h.CanRestore)) : T["BackupNone"];
    /// <summary>
    /// Counts Cleanup rows whether or not they are selected. ShaderCache rows are not counted,
    /// which is why NoCleanup checks them separately.
    /// </summary>
    public int EligibleCount => Actions.Count(a => a.Action?.Kind == "Cleanup");
    public string CandidateSize => Plan is null ? "—" : Format.Bytes(cleanupBytes);
    public string EligibleDisplay => Plan is null ? "—" : EligibleCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
    public string ExcludedDisplay => Plan is null ? "—" : ExcludedCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
    public string CleanupEmptyTitle => T[Plan is null ? "NoAnalysis" : "CleanupNone"];
    public string CleanupEmptyBody => T[Plan is null ? "AnalyzeFirstPrompt" : "CleanupNoneBody"];
    public string EmptyPlanTitle => T[Plan is null ? "NoAnalysis" : HasActions ? "NoSelectionTitle" : "NoSafe"];
    public string EmptyPlanBody => T[Plan is null ? "AnalyzeFirstPrompt" : HasActions ? "NoSelection" : "NoSafeBody"];
    public int ExcludedCount => excluded;
    public string RecoverySize => Format.Bytes(backupBytes);
    public bool NoCleanup => EligibleCount == 0 && !Actions.Any(a => a.Action?.Kind == "ShaderCache");

    /// <summary>Explains, in the language chosen by the user, why the shader
    /// cache appears as its own item and that no cached data is removed.</summary>
    public string ShaderNote => T["ShaderCacheNote"];
    public string CleanupRoot
    {
        get
        {
            var root = Plan?.Root;
            // A temporary-folder path must never reach the interface or a wrapped
            // startup message raw: the username would be exposed again. Without an
            // analysis, the neutral placeholder is shown instead of the folder.
            return root is null ? T["NoAnalysis"] : DataPaths.Friendly(root);
        }
    }
    public bool NoOutcome => Outcome is null;
    public bool HasOutcome => Outcome is not null;
    /// <summary>
    /// These counters group proof states into AppliedVerified, any state starting with Skipped, and
    /// the two failure states.
    /// </summary>
    public int ChangedCount => Outcome?.Proofs.Count(p => p.State == "AppliedVerified") ?? 0;
    public int SkippedCount => Outcome?.Proofs.Count(p => p.State.StartsWith("Skipped", StringComparison.Ordinal)) ?? 0;
    public int FailedCount => Outcome?.Proofs.Count(p => p.State is "FailedOriginalConfirmed" or "CriticalNeedsReview") ?? 0;
    /// <summary>Settings whose verified rollback itself failed in this run. The
    /// intended change remains in place, the observed state is never restored.</summary>
    public int RollbackFailedCount => Outcome?.Proofs.Count(p => p.State == "RollbackFailed") ?? 0;
    public bool HasRollbackFailed => RollbackFailedCount > 0;

    /// <summary>User-visible warning for rollback failures, with the per-setting
    /// reason where a safe manual step exists.</summary>
    public string RollbackFailedBanner =>
        T.Get("RollbackFailedBanner", RollbackFailedCount) + " "
        + string.Join(" ", (Outcome?.Proofs ?? Array.Empty<PlanProof>())
            .Where(p => p.State == "RollbackFailed")
            .Select(p => new ProofRow(T, p).Title + ": " + T[RollbackNotice.HintKey(p.Kind)]));
    public bool HasNotes => Outcome?.Notes is { Length: > 0 };
    public string NotesText => T["JournalNoteHeading"] + " " + string.Join(" ", Outcome?.Notes ?? Array.Empty<string>());
    public int RestoredCount => Outcome?.Proofs.Count(p => p.State == "RestoredVerified") ?? 0;
    /// <summary>
    /// The order of checks matters: rollback failures, then journal notes, then a critical run,
    /// then changes, then failures. ApplyAsync chooses its status key in the same order.
    /// </summary>
    public string OutcomeTitle => Outcome is null ? T["NoResult"] : RollbackFailedCount > 0 ? T["OutcomeRollbackFailed"] : HasNotes ? T["OutcomeJournalFailed"] : Outcome.Critical ? T["OutcomeCritical"]
        : ChangedCount > 0 ? T.Get("OutcomeChanged", ChangedCount) : FailedCount > 0 ? T["Failed"] : T["OutcomeNoChanges"];
    public bool HistoryEmpty => HistoryRows.Count == 0 && FileHistory.Count == 0;
    public bool TestsEmpty => TestHistory.Count == 0;
    /// <summary>
    /// Null until InitializeAsync has hashed the executable.
    /// </summary>
    public string ExeHash => exeHash!;
    public string AppVersion => UserAgreement.CurrentAppVersion;
    public string VersionLabel => T.Get("VersionLabel", UserAgreement.CurrentAppVersion);
    public string SupportContact => "support@vendor.example";
    public string SupportContactText => T.Get("SupportContactBody", "support@vendor.example");
    public string HomeSetupBody => T[RiskyFeatures.Enabled ? "HomeSetupBodyDrivers" : "HomeSetupBody"];

    /// <summary>Builds and saves a PNG measurement card into the local Exports
    /// folder and copies a short share text. Nothing leaves the computer unless
    /// the user posts the saved card themselves.</summary>
    public UiCommand SaveCardCommand { get; }

    /// <summary>
    /// Evaluates the measurement session again each time the command state is queried.
    /// </summary>
    public bool CanSaveCard => measurement.Evaluate().HasResult;

    internal CardModel? BuildCard()
    {
        // Takes the first GPU device that is neither blank nor None. The CPU placeholder "—" is
        // passed on as null.
        var gpu = Snapshot!.Gpus.Select(g => g.Device).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d) && d != "None");
        return MeasurementCard.From(measurement.Evaluate(), SelectedGame?.Name,
            Snapshot.Cpu == "—" ? null : Snapshot.Cpu, gpu, DateTime.Now, T.Turkish);
    }

    private void SaveCard()
    {
        if (testMode) return;
        try
        {
            var card = BuildCard();
            if (card is null) { SetActivity("CardNoResult"); return; }
            var bytes = MeasurementCard.RenderPng(card);
            // The file name carries the local time to the second, so cards saved in different
            // seconds get different names.
            var path = Path.Combine(DataPaths.Folder("Exports"),
                "olcum-karti-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
            File.WriteAllBytes(path, bytes);
            // A clipboard failure does not undo the saved card. It only changes the message.
            var copied = true;
            try { System.Windows.Clipboard.SetText(MeasurementCard.ShareText(card)); }
            catch (Exception ex) when (ex is ExternalException or InvalidOperationException) { copied = false; }
            SetActivity(copied ? "CardSaved" : "CardSavedNoClip", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        { SetActivity("CardFailed", ex.GetType().Name); }
    }
    public string FaqText => string.Join("\n\n", T["FaqNoSuggestion"], T[RiskyFeatures.Enabled ? "FaqGpuDrivers" : "FaqGpu"], T["FaqNoSpace"], T["FaqUndoConflict"]);
    public string RuntimeVersion => RuntimeInformation.FrameworkDescription + " · " + RuntimeInformation.ProcessArchitecture;
    public string GamePath
    {
        get => gamePath!;
        set
        {
            if (!Set(ref gamePath, value)) return;
            // A new game path discards the probed GPU candidates, because they were probed for the
            // previous path.
            PhysicalCandidates.Clear(); SelectedPhysical = null; RefreshAll();
        }
    }
    public string Vendor
    {
        get => vendor!;
        set { if (Set(ref vendor, value)) { PhysicalCandidates.Clear(); SelectedPhysical = null; RefreshAll(); } }
    }
    public bool IsNvidia => Vendor == "NVIDIA";
    /// <summary>
    /// DedicatedHost and CurrentHostTest exclude each other: setting one to true clears the other's
    /// field directly.
    /// </summary>
    public bool DedicatedHost { get => dedicated; set { if (Set(ref dedicated, value)) { if (value) currentHostTest = false; RefreshAll(); } } }
    public bool CurrentHostTest { get => currentHostTest; set { if (Set(ref currentHostTest, value)) { if (value) dedicated = false; RefreshAll(); } } }
    public bool WorkloadsClosed { get => workloadsClosed; set { if (Set(ref workloadsClosed, value)) RefreshAll(); } }
    public bool GpuWide { get => gpuWide; set { if (Set(ref gpuWide, value)) RefreshAll(); } }
    private bool globalPowerTest;
    private bool globalPowerConsent;
    /// <summary>
    /// Switching between global-power and per-game testing withdraws the global-power consent and
    /// discards candidates probed for the other target.
    /// </summary>
    public bool GlobalPowerTest { get => globalPowerTest; set { if (Set(ref globalPowerTest, value)) { globalPowerConsent = false; PhysicalCandidates.Clear(); SelectedPhysical = null; RefreshAll(); } } }
    public bool GlobalPowerConsent { get => globalPowerConsent; set { if (Set(ref globalPowerConsent, value)) RefreshAll(); } }
    /// <summary>
    /// Global-power probing needs the NVIDIA vendor. Per-game probing needs AMD or a valid game
    /// executable.
    /// </summary>
    public bool CanProbePhysical => GlobalPowerTest ? Vendor == "NVIDIA" : Vendor == "AMD" || ValidGame(GamePath);
    public bool RestoreOnlyMode => UserAgreement.RestoreOnly;

    /// <summary>Bilingual explanation shown while restore-only mode is active.</summary>
    public string RestoreOnlyNotice => UserAgreement.RestoreOnlyNotice(T.Turkish);

    private Func<bool>? recoveryProbe;

    /// <summary>The probe currently used to detect a pending recovery.</summary>
    internal Func<bool>? RecoveryProbe => recoveryProbe;

    /// <summary>Test seam: replaces the recovery probe so tests can simulate an
    /// unresolved or resolved pending marker without touching the installed
    /// user's data.</summary>
    internal void SetRecoveryProbeForTests(Func<bool> probe)
    {
        recoveryProbe = probe;
        Changed(nameof(PhysicalRecoveryPending));
        RecoverPhysicalCommand.Refresh();
    }

    /// <summary>True while a durable pending record or marker could still
    /// change a setting this process started, or after NVIDIA recovery failed.
    /// Corrupt or inaccessible data is reported conservatively as pending.</summary>
    public bool PhysicalRecoveryPending
    {
        get
        {
            if (nvRecoveryFailed) return true;
            // The constructor always assigns recoveryProbe, and SetRecoveryProbeForTests replaces
            // it with a non-null delegate.
            try { return recoveryProbe!(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                System.Text.Json.JsonException) { return true; }
        }
    }
    /// <summary>
    /// Physical GPU surfaces appear when risky features are enabled. Without them, they appear only
    /// while a recovery is pending.
    /// </summary>
    public bool PhysicalAvailable => RiskyFeatures.Enabled || PhysicalRecoveryPending;
    /// <summary>
    /// A new physical run needs risky features, an unrestricted package outside test mode, and
    /// nothing running or pending. It also needs a selected candidate, consent for a global-power
    /// plan, one host confirmation, closed workloads, the GPU-wide acknowledgement for AMD, and
    /// readable storage.
    /// </summary>
    public bool CanRunPhysical => RiskyFeatures.Enabled && !PackageRestricted && !Busy && !testMode && pending == 0 && SelectedPhysical is not null
        && (SelectedPhysical.Plan.Setting != "GlobalPower" || GlobalPowerConsent) && (DedicatedHost || CurrentHostTest) && WorkloadsClosed
        && (Vendor != "AMD" || GpuWide) && storageAvailable;
    public ProofRow? SelectedHistory { get => selectedHistory; set { if (Set(ref selectedHistory, value)) RefreshAll(); } }
    public CleanupHistoryRow? SelectedFile { get => selectedFile; set { if (Set(ref selectedFile, value)) RefreshAll(); } }
    public CategoryRow? SelectedCategory { get => selectedCategory; set { if (Set(ref selectedCategory, value)) RefreshAll(); } }
    public GameChoice? SelectedGame
    {
        get => selectedGame;
        set
        {
            var previous = selectedGame;
            if (!Set(ref selectedGame, value)) return;
            // Measurements belong to a game path. Choosing a different executable, compared
            // ignoring case, clears them, while reselecting the same path keeps them.
            if (!string.Equals(previous?.Path, value?.Path, StringComparison.OrdinalIgnoreCase)) ResetMeasurement();
            // Setting GamePath also clears the physical candidates when the path changes.
            if (value is not null) GamePath = value.Path;
            RefreshAll();
        }
    }

    /// <summary>Adds one finished capture without ever letting it overwrite an
    /// accepted one. A duplicate is reported instead of silently replacing
    /// already-entered data.</summary>
    internal AddOutcome AddMeasurement(bool isBefore, FrameStats frames, string fingerprint)
    {
        // The session keeps its own record of every outcome. Only an Added run becomes the
        // displayed before or after statistics.
        var result = measurement.Add(isBefore, MeasurementRun.From(frames), fingerprint);
        if (result == AddOutcome.Added)
        {
            if (isBefore) before = frames; else after = frames;
        }
        RefreshAll();
        return result;
    }

    /// <summary>
    /// Clears the session and both displayed statistics without refreshing. The SelectedGame setter
    /// refreshes afterwards.
    /// </summary>
    internal void ResetMeasurement()
    {
        measurement.Clear();
        before = null;
        after = null;
    }

    internal int MeasurementValidRuns(bool isBefore) => measurement.ValidCount(isBefore);
    public PhysicalChoice? SelectedPhysical
    {
        get => selectedPhysical;
        set { if (Set(ref selectedPhysical, value)) RefreshAll(); }
    }
    public bool FixtureData { get => fixtureData; private set => Set(ref fixtureData, value); }
    public string BeforeFrames => before is null ? T["NoFrames"] : T.Get("FrameStats", before.AverageFps, before.LowOnePercent, before.P99Ms, before.Samples);
    public string AfterFrames => after is null ? T["NoFrames"] : T.Get("FrameStats", after.AverageFps, after.LowOnePercent, after.P99Ms, after.Samples);
    public string MeasurementRuns => T.Get("MeasureRuns", measurement.ValidCount(true), measurement.ValidCount(false), 3, measurement.DiscardedCount(true) + measurement.DiscardedCount(false));
    public string MeasurementResultLine => MeasurementSession.Describe(measurement.Evaluate(), T.Turkish);

    /// <summary>
    /// Does not save the choice. LanguageCommand saves after calling this, while the Turkish and
    /// English setters and SetTestLanguage do not.
    /// </summary>
    private void SetLanguage(bool tr)
    {
        T.Set(tr);
        RefreshLanguage();
    }

    /// <summary>Recomputes every visible string after a language change.
    /// Reachable from every screen; never calls PersistLanguage (that would
    /// recurse) and never writes a file, launches a process or applies
    /// anything. Page selection and the active screen are preserved.</summary>
    private void RefreshLanguage()
    {
        // Hardware rows are rebuilt rather than refreshed, because some of their texts, such as
        // free space, are formatted when each row is created.
        PopulateHardware();
        // The other row collections keep their objects and are only asked to refresh, so
        // selections such as SelectedHistory survive a language change.
        foreach (var item in Navigation.Cast<Notify>().Concat(Actions).Concat(Capabilities).Concat(Results)
            .Concat(HistoryRows).Concat(FileHistory).Concat(TestHistory).Concat(Categories).Concat(PhysicalCandidates)) item.Refresh();
        RefreshAll();
    }
    /// <summary>
    /// Changed with an empty name tells WPF bindings that any property may have changed. Each
    /// registered command then re-evaluates CanExecute.
    /// </summary>
    private void RefreshAll() { Changed(string.Empty); foreach (var command in commands) command.Refresh(); }
    /// <summary>
    /// An unknown or removed key falls back to the first navigation row. In restore-only mode, for
    /// example, Go("Review") lands on History, the first remaining row.
    /// </summary>
    internal void Go(string key) => SelectedNav = Navigation.FirstOrDefault(n => n.Key == key) ?? Navigation[0];
    private void SetActivity(string key, params object[] args)
    {
        // Pending NVIDIA recovery text must never be overwritten by an unrelated
        // generic status (analysis, dashboard, restore, cancel) afterwards.
        if (nvRecoveryFailed) return;
        activity = new UiEvent(key, args);
        Changed(nameof(Activity));
    }

    /// <summary>Test seam "Reset NVIDIA test" uses this instead of calling the
    /// private SetActivity directly, so it can assert status precedence.</summary>
    internal void SetActivityForTests(string key)
    {
        if (!testMode) throw new InvalidOperationException();
        SetActivity(key);
    }
    /// <summary>
    /// Raises pending to at least 1, which disables applying and physical runs until ReadLocalAsync
    /// recomputes it.
    /// </summary>
    private void Error(Exception e)
    {
        pending = Math.Max(pending, 1);
        // Blocked-cleanup and rollback exceptions keep their own texts. Any other exception is
        // shown as its type name, its HResult as eight hexadecimal digits and its masked message.
        technical = e is CleanupBlockedException blocked ? blocked.Issue.Describe(T.Turkish)
            : e is RollbackFailedException rollbackFailed ? rollbackFailed.Message
            : e.GetType().Name + " / 0x" + e.HResult.ToString("X8") + "\n" + DataPaths.Mask(e.Message);
        // A restore that left a note behind never concealed itself: keep the
        // user-relevant part of the outcome with the error instead of losing it.
        var note = RollbackGuard.NoteOf(e);
        if (note is not null) technical += "\n" + note;
        // Assigns activity directly instead of calling SetActivity, so an error replaces the
        // status even while a failed NVIDIA recovery suppresses ordinary updates. Access denial
        // and rollback failures get their own keys, and everything else is Failed.
        activity = new UiEvent(e is UnauthorizedAccessException ? "PermissionDenied"
            : e is RollbackFailedException ? "OutcomeRollbackFailed" : "Failed", Array.Empty<object>(), "Error", technical);
        RefreshAll();
    }

    /// <summary>
    /// Runs one operation at a time: a call made while Busy returns without running the action.
    /// </summary>
    private async Task Guard(Func<CancellationToken, Task> action)
    {
        if (Busy) return;
        Busy = true;
        // cancellation is set back to null in finally, before the using declaration disposes the
        // source at the end of the method.
        using var cts = new CancellationTokenSource();
        cancellation = cts;
        RefreshAll();
        // Cancellation turns into the Cancelled status, and any other exception goes through
        // Error. Either way Busy ends up false.
        try { await action(cts.Token); }
        catch (OperationCanceledException) { SetActivity("Cancelled"); }
        catch (Exception ex) { Error(ex); }
        finally { cancellation = null; Busy = false; RefreshAll(); }
    }

    // Test seam replacing the NVIDIA per-game recovery call; while it is null
    // the production recovery runs.
    private Func<int>? nvRecovery;
    /// <summary>Test seam "Reset NVIDIA test": replaces the NVIDIA recovery call.
    /// Only callable in test mode; never reachable from a real run or the
    /// installed user.</summary>
    internal void SetNvidiaRecoveryForTests(Func<int> recovery)
    {
        if (!testMode) throw new InvalidOperationException();
        nvRecovery = recovery;
    }

    /// <summary>True after NVIDIA recovery last failed. A later generic outcome must
    /// not clear pending/recovery state while this is set: the application-allowlist
    /// recheck still needs to see the durable pending record and retry. Only cleared
    /// when a recovery run succeeds.</summary>
    internal bool NvidiaRecoveryFailed => nvRecoveryFailed;

    /// <summary>Test seam: drives the real RunPhysicalAsync(recover: true) path
    /// with the NVIDIA recovery call substituted, so the success/failure
    /// handling under test is the product's own code. Only callable in test
    /// mode; never reachable from a real run or the installed user.</summary>
    internal Task RunRecoveryForTestsAsync()
    {
        if (!testMode) throw new InvalidOperationException();
        return RunPhysicalAsync(true);
    }
    internal string ActivityCode => activity.Code;
    internal string ActivitySeverity => activity.Severity;

    /// <summary>Reconciles durable NVIDIA per-application entries. A failure
    /// keeps the recovery buttons available for the durable pending record so
    /// the retry path is never hidden behind a successful generic outcome.</summary>
    private async Task<int> RecoverNvidiaGamesAsync(CancellationToken token)
    {
        // Returns 0 without recovering in a restricted package, and in test mode unless a
        // substitute recovery is installed. Here && binds tighter than ||.
        if (testMode && nvRecovery is null || PackageRestricted) return 0;
        try
        {
            // Runs the substitute when one is installed and the production recovery otherwise, on
            // a worker thread.
            var recovered = await Task.Run(() => nvRecovery is null
                ? NvidiaPerGame.RecoverPending() : nvRecovery(), token);
            // A successful call clears the failure flag before callers set their own status, so
            // SetActivity works again.
            nvRecoveryFailed = false; return recovered;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here, so it reaches Guard. For other failures, Error
            // records the technical text and raises pending, and then the status is overwritten
            // with the recovery-specific key carrying that same text.
            nvRecoveryFailed = true;
            Error(ex);
            activity = new UiEvent("NvRecoveryFailed", Array.Empty<object>(), "Error", technical);
            RefreshAll(); return 0;
        }
    }

    /// <summary>
    /// Startup sequence inside one Guard: NVIDIA reconciliation first, then the hardware read,
    /// local history and the executable hash. The final status depends on the recovery outcome.
    /// </summary>
    internal async Task InitializeAsync()
    {
        await Guard(async token =>
        {
            var recoveredGames = await RecoverNvidiaGamesAsync(token);
            Snapshot = await Task.Run(() => CompatibilityDetector.Read(token), token);
            hardwareRead = true;
            PopulateHardware();
            await ReadLocalAsync();
            // Hashes the running executable with SHA-256. Convert.ToHexString yields 64 uppercase
            // hex characters, and RunTestsAsync stores this value with each saved self-test event.
            var hash = await Task.Run(() => { using var stream = File.OpenRead(System.Windows.Forms.Application.ExecutablePath); return Convert.ToHexString(SHA256.HashData(stream)); }, token);
            exeHash = hash;
            // Recovery outcomes stay visible: a pending NVIDIA recovery message is
            // the only instruction for retrying, and a successful recovery's message
            // confirms it. Nothing else overwrites it afterwards: nvRecoveryFailed
            // keeps SetActivity suppressed, and success reports how many games were
            // reconciled instead of falling through to the neutral Ready message.
            if (nvRecoveryFailed) { Changed(nameof(PhysicalRecoveryPending)); RecoverPhysicalCommand.Refresh(); }
            else if (recoveredGames > 0) SetActivity("NvGameRecovered", recoveredGames);
            else SetActivity("Ready");
        });
    }

    /// <summary>
    /// Rebuilds all four hardware collections from the current snapshot, with one row for each GPU,
    /// disk, volume and display.
    /// </summary>
    private void PopulateHardware()
    {
        Capabilities.Clear();
        foreach (var gpu in Snapshot!.Gpus) Capabilities.Add(new CapabilityRow(T, gpu));
        DiskRows.Clear();
        foreach (var disk in Snapshot.Disks) DiskRows.Add(new FactRow(disk.Name, disk.Media + " · " + disk.Bus));
        VolumeRows.Clear();
        foreach (var volume in Snapshot.Volumes) VolumeRows.Add(new FactRow(volume.Name, T.Get("FreeSpace", volume.FreeGb)));
        MonitorRows.Clear();
        foreach (var display in Snapshot.Displays) MonitorRows.Add(MonitorFrom(display));
        RefreshAll();
    }
    /// <summary>
    /// Splits a display text into a name line and a detail line, and uses the part of the detail
    /// after the first ": " as the value. For example, "Name\nLabel: a, b, c" gives the name Name,
    /// the value "a, b, c" and a count of 3 comma-separated entries.
    /// </summary>
    private MonitorRow MonitorFrom(string text)
    {
        var lines = text.Split(['\r', '\n'], 2, StringSplitOptions.RemoveEmptyEntries);
        var name = lines.Length > 0 ? lines[0].Trim() : text;
        var detail = lines.Length > 1 ? lines[1].Trim() : "";
        var split = detail.IndexOf(": ", StringComparison.Ordinal);
        var value = split >= 0 ? detail[(split + 2)..] : detail;
        // An empty value, or one starting with either unavailable marker, marks the display as
        // missing. A missing display gets an empty value and a count of 0.
        var missing = value.Length == 0 || value.StartsWith("Okunamadı", StringComparison.Ordinal) || value.StartsWith("Unavailable", StringComparison.Ordinal);
        // A disconnected head is unavailable, not a monitor whose name and
        // reason are folded into its model line.
        return new MonitorRow(T, T["DisplayLabel"], missing && detail.Length > 0 ? name + " · " + detail : name, missing ? "" : value, missing ? 0 : value.Split(',').Length);
    }

    internal async Task QuickProfileAsync(string choice)
    {
        // Accepts only General and Gaming. Custom or any other text, a busy state or a restricted
        // package leave everything unchanged.
        if (choice is not ("General" or "Gaming") || Busy || PackageRestricted) return;
        Custom = false;
        Gaming = choice == "Gaming";
        // Test mode skips the real analysis and only navigates.
        if (testMode) { Go("Review"); return; }
        await AnalyzeAsync();
    }

    private async Task QuickRestoreAsync()
    {
        if (Busy || PackageRestricted) return;
        if (!testMode) await RefreshLocalAsync();
        // Takes the first restorable row that has a plan id, in the order HistoryRows was filled.
        // If there is none, History opens with nothing selected.
        SelectedHistory = HistoryRows.FirstOrDefault(row => row.CanRestore && row.Raw.PlanId is not null);
        Go("History");
        // Goes through the command so its CanExecute rules apply, and RestoreSessionAsync still
        // asks for confirmation.
        if (SelectedHistory is not null && RestoreSessionCommand.CanExecute(null))
            RestoreSessionCommand.Execute(null);
    }

    internal async Task AnalyzeAsync(bool cleanupOnly = false)
    {
        await Guard(async token =>
        {
            SetActivity("Analyzing");
            // The mode is read once here, so the plan is built for the profile that was chosen
            // when the analysis started.
            var mode = SelectedMode;
            Snapshot = await Task.Run(() => CompatibilityDetector.Read(token), token);
            hardwareRead = true;
            PopulateHardware();
            // Installed-game discovery consent is read at this point, so a later consent change
            // takes effect only on the next analysis.
            Plan = await Task.Run(() => OptimizationPlanBuilder.Build(mode, Snapshot, cleanupOnly, InstalledDiscoveryConsent), token);
            PopulatePlan();
            // Records the selectable-row count, the plan's excluded count and the local time in
            // the general short format.
            analysisSnapshot = (Actions.Count(a => a.CanSelect), Plan.Excluded, DateTimeOffset.Now.ToString("g"));
            await ReadLocalAsync();
            SetActivity("Analyzed", Actions.Count(a => a.CanSelect), Actions.Count);
            // A cleanup-only analysis stays on the Cleanup page, and a full analysis goes to
            // Review.
            Go(cleanupOnly ? "Cleanup" : "Review");
        });
    }
    /// <summary>
    /// Turns the plan into review rows: one row per plan action first, then informational rows
    /// without an action. Informational rows can be shown but never applied, because ApplyAsync
    /// only takes rows that have an action.
    /// </summary>
    private void PopulatePlan()
    {
        Actions.Clear();
        if (Plan is null) return;
        foreach (var action in Plan.Actions)
        {
            // The row name comes from the action payload: a startup entry's name, a cleanup file's
            // file name or a shader group's id. Every other kind is labelled Windows Game Mode.
            var name = action.Kind is "Startup" or "VerifiedStartup" ? JsonSerializer.Deserialize<StartupEntry>(action.Payload)!.Name
                : action.Kind == "Cleanup" ? Path.GetFileName(JsonSerializer.Deserialize<CleanItem>(action.Payload)!.Path)
                : action.Kind == "ShaderCache" ? JsonSerializer.Deserialize<ShaderGroup>(action.Payload)!.Id
                : "Windows Game Mode";
            // A shader cache item stays blocked while a cache user is running.
            Actions.Add(new ActionRow(T, action, "UnsupportedReason", name, RefreshAll, OptionalWindows)
            {
                Blocked = action.Kind == "ShaderCache" && Plan.ShaderUserRunning
            });
        }
        // Excluded cleanup candidates are evidence, not silence: carry their bounded
        // application-supplied reason into the proof/report path.
        foreach (var excluded in Plan.CleanupDecisions ?? [])
            if (excluded.Issue is not null) Actions.Add(new ActionRow(T, null, "CleanupExcluded", excluded.File, RefreshAll, false, excluded.Issue));
        // A scan-level issue adds one excluded row, titled with the Cleanup label.
        if (Plan.ScanIssue is { } scanIssue) Actions.Add(new ActionRow(T, null, "CleanupExcluded", T["Cleanup"], RefreshAll, false, scanIssue));
        // Performance rows that already have an action are covered by the action rows above. Only
        // the others are added, under a key built from "Perf" and their status.
        foreach (var row in Plan.PerformanceRows ?? [])
            if (row.Action is null) Actions.Add(new ActionRow(T, null, "Perf" + row.Status, row.Title(T.Turkish), RefreshAll));
        // NVIDIA game entries are listed for information only; no action is attached.
        foreach (var row in Plan.NvidiaGameRows ?? [])
            Actions.Add(new ActionRow(T, null, row.Status, row.Game, RefreshAll));
        if (Plan.GameMode is { GameMode: true, Afterburner: 1 }) Actions.Add(new ActionRow(T, null, "GameModeEnabled", "Windows Game Mode", RefreshAll));
        // The NVIDIA power decision is left out when the plan already holds an NvidiaMaximumPower
        // action, so that setting is not shown twice.
        foreach (var nvidia in NvidiaReview.Build(SelectedMode, Snapshot!.PowerCode, Snapshot.Gpus).Where(n => n.SettingId != NvidiaSettingsCatalog.Power || !Plan.Actions.Any(a => a.Kind == "NvidiaMaximumPower")))
            Actions.Add(new ActionRow(T, null, "NvidiaDecision", null, RefreshAll, false, null, nvidia));
        // This informational row is added on every analysis, whatever GPUs were read.
        Actions.Add(new ActionRow(T, null, "NoGpuTuning", "AMD / Intel", RefreshAll));
        if (Plan.WorkloadRunning) Actions.Add(new ActionRow(T, null, "InstallRunning", T["Cleanup"], RefreshAll));
        if (Plan.ShaderUserRunning) Actions.Add(new ActionRow(T, null, "ShaderRunning", T["ShaderCacheTitle"], RefreshAll));
        if (Plan.OwnedSettings > 0) Actions.Add(new ActionRow(T, null, "ExistingSettingOwned", T["ExistingSettingOwned"], RefreshAll));
        // The cleanup-page counters are taken from the plan here rather than recomputed from the
        // rows.
        excluded = Plan.Excluded; cleanupBytes = Plan.CandidateBytes;
        // With the Custom profile every row starts unselected, so analysis never
        // implies consent.
        if (Custom) foreach (var row in Actions) row.IsSelected = false;
        RefreshAll();
    }
    /// <summary>
    /// Returns false without asking when the view has supplied no confirmation delegate.
    /// </summary>
    private async Task<bool> Confirm(string title, string message, string details = "")
        => ConfirmAsync is not null && await ConfirmAsync(title, message, details);

    private async Task ApplyAsync()
    {
        // Checks CanApply and the plan again when the command runs, and never applies in test
        // mode.
        if (!CanApply || Plan is null || testMode) return;
        // The executed list and the confirmation details are both taken from the same selection
        // before the dialog opens. The details show each row's title with its current and proposed
        // values.
        var actions = Actions.Where(a => a.IsSelected && a.CanSelect && a.Action is not null).Select(a => a.Action!).ToArray();
        if (actions.Length == 0) return;
        if (!await Confirm(T["ApplyConfirm"], T.Get("ApplyConfirmBody", actions.Length),
            string.Join("\n", Actions.Where(a => a.IsSelected && a.CanSelect && a.Action is not null).Select(a => a.Title + " · " + a.Current + " → " + a.Proposed)))) return;
        await Guard(async token =>
        {
            // Re-reads the device before running. A changed fingerprint, or a plan hash that no
            // longer matches the fingerprint and actions, discards the plan and stops with
            // PlanStale.
            var snapshot = await Task.Run(() => CompatibilityDetector.Read(token), token);
            if (snapshot.Fingerprint != Snapshot!.Fingerprint || Plan.PlanHash != OptimizationPlanBuilder.Hash(Snapshot.Fingerprint, Plan.Actions)) { Plan = null; SetActivity("PlanStale"); return; }
            // A nonzero pending count from the executor stops the run, even when pending was zero
            // while the command was enabled.
            if (OptimizationExecutor.Pending() > 0) { SetActivity("PendingRecovery"); return; }
            var run = await Task.Run(() => OptimizationExecutor.ApplyMixed(SelectedMode, actions, token));
            Outcome = run;
            Results.Clear(); foreach (var proof in Outcome.Proofs) Results.Add(new ProofRow(T, proof));
            report = await Task.Run(() => WriteRunReport(Outcome!));
            SetActivity(RollbackFailedCount > 0 ? "OutcomeRollbackFailed"
                : HasNotes ? "OutcomeJournalFailed"
                : Outcome.Critical ? "OutcomeCritical"
                : ChangedCount > 0 ? "OutcomeChanged" : FailedCount > 0 ? "Failed" : "OutcomeNoChanges", ChangedCount);
            // A run uses up the plan: the plan and its rows are cleared, so applying again
            // requires a new analysis.
            Plan = null; Actions.Clear(); await ReadLocalAsync(); Go("Results");
        });
    }
    /// <summary>
    /// Engine.Report writes the text under the Results title, and the returned value is kept as the
    /// report to open.
    /// </summary>
    private string WriteRunReport(PlanRun run) => Engine.Report(T["Results"], RunReportText(run));

    /// <summary>
    /// Builds one line per proof: id, title, status, reason, the reason code only when it is
    /// non-empty, and hashes of the before and after evidence, with "—" when there is no after
    /// state. Journal notes and info lines follow when present.
    /// </summary>
    internal string RunReportText(PlanRun run)
    {
        var text = OutcomeTitle + "\n" + T["NetSpace"] + "\n" + T["PerformanceNote"] + "\n" + string.Join("\n", run.Proofs.Select(p => p.Id + " | " + new ProofRow(T, p).Title + " | " + new ProofRow(T, p).Status + " | " + new ProofRow(T, p).Reason + (string.IsNullOrEmpty(new ProofRow(T, p).ReasonCode) ? "" : " | " + new ProofRow(T, p).ReasonCode) + " | " + T["BeforeEvidence"] + "=" + OptimizationPlan.Hash(p.Before) + " | " + T["AfterEvidence"] + "=" + (p.After is null ? "—" : OptimizationPlan.Hash(p.After))));
        if (run.Notes is { Length: > 0 }) text += "\n" + T["JournalNoteHeading"] + "\n" + string.Join("\n", run.Notes);
        if (run.Info is { Length: > 0 }) text += "\n" + string.Join("\n", run.Info);
        return text;
    }
    /// <summary>
    /// All five reads run together on one worker thread, and the collections are filled afterwards,
    /// so a read that fails in the worker leaves the previous rows in place. On any failure,
    /// storage becomes unavailable, pending is set to 1 and the masked exception text becomes the
    /// technical detail.
    /// </summary>
    private async Task ReadLocalAsync()
    {
        try
        {
            var result = await Task.Run(() => (
                PrivacyStore.Categories(T),
                OptimizationExecutor.History(),
                Directory.Exists(Path.Combine(DataPaths.Root, "Backups", "ReversibleCleanup")) ? new ReversibleCleanup(ReversibleCleanup.Folder, Environment.MachineName, Engine.Sid(), null, null, null, null).Records().ToArray() : [],
                PrivacyStore.Tests(),
                OptimizationExecutor.Pending()));
            Categories.Clear(); foreach (var category in result.Item1) Categories.Add(category);
            // The first category is selected after every reload, replacing any earlier choice.
            SelectedCategory = Categories.FirstOrDefault();
            HistoryRows.Clear(); foreach (var item in result.Item2) HistoryRows.Add(new ProofRow(T, item));
            FileHistory.Clear(); foreach (var item in result.Item3) FileHistory.Add(new CleanupHistoryRow(T, item));
            TestHistory.Clear(); foreach (var item in result.Item4) TestHistory.Add(new TestRow(T, item, sessionId));
            // Only files with the .bin extension are summed, and a missing folder gives 0.
            backupBytes = Directory.Exists(ReversibleCleanup.Folder) ? new DirectoryInfo(ReversibleCleanup.Folder).EnumerateFiles("*.bin").Sum(f => f.Length) : 0;
            // A failed NVIDIA recovery keeps pending at 1 even when the executor reports 0.
            pending = Math.Max(result.Item5, nvRecoveryFailed ? 1 : 0); storageAvailable = true;
        }
        catch (Exception e) { storageAvailable = false; pending = 1; technical = DataPaths.Mask(e.GetType().Name + ": " + e.Message); SetActivity("StorageUnavailable"); }
        RefreshAll();
    }
    private async Task RefreshLocalAsync() => await Guard(async _ => { await ReadLocalAsync(); });
    /// <summary>
    /// Restores the single selected history record after a confirmation that names its id and
    /// title.
    /// </summary>
    private async Task RestoreAsync()
    {
        var row = SelectedHistory;
        if (row is null || !row.CanRestore || testMode) return;
        if (!await Confirm(T["RestoreConfirm"], T["RestoreConfirmBody"], row.Id + " · " + row.Title)) return;
        await Guard(async token =>
        {
            // The executor's false result is shown as a conflict, and history is reloaded either
            // way.
            var verified = await Task.Run(() => OptimizationExecutor.Restore(row.Raw), token);
            SetActivity(verified ? "Restored" : "RecoveryConflict"); await ReadLocalAsync();
        });
    }
    private async Task RestoreFileAsync()
    {
        var row = SelectedFile;
        if (row is null || !row.CanRestore || testMode) return;
        if (!await Confirm(T["RestoreConfirm"], T["RestoreConfirmBody"], row.Id)) return;
        await Guard(async token =>
        {
            // A new ReversibleCleanup is built for this machine name and the Engine.Sid value and
            // restores the file by id. The proof's RestoreVerified flag chooses the message.
            var proof = await Task.Run(() => new ReversibleCleanup(ReversibleCleanup.Folder, Environment.MachineName, Engine.Sid(), null, null, null, null).Restore(row.Id), token);
            SetActivity(proof.RestoreVerified ? "Restored" : "RecoveryConflict"); await ReadLocalAsync();
        });
    }
    private void OpenCategory()
    {
        try
        {
            if (SelectedCategory is null) return;
            // The path is validated before the shell opens it. A failure surfaces through Error,
            // which also raises pending.
            SafeCleanup.ValidateRoot(SelectedCategory.FullPath);
            Process.Start(new ProcessStartInfo(SelectedCategory.FullPath) { UseShellExecute = true });
        }
        catch (Exception e) { Error(e); }
    }
    private async Task DeleteCategoryAsync()
    {
        var selected = SelectedCategory;
        if (selected is null || !selected.CanDelete || testMode) return;
        if (!await Confirm(T["DeleteConfirm"], T.Get("DeleteConfirmBody", selected.Name), "")) return;
        await Guard(async token =>
        {
            await Task.Run(() => DataPaths.DeleteCategory(selected.Key), token);
            // History is reloaded first and the Deleted status is set after it.
            await ReadLocalAsync(); SetActivity("Deleted");
        });
    }
    /// <summary>
    /// The dialog allows only an existing .exe. ValidGame then rejects launchers, reparse points
    /// and non-local files, and a rejected pick leaves GamePath unchanged.
    /// </summary>
    private void ChooseGame()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Executable (*.exe)|*.exe", CheckFileExists = true, Title = T["ChooseGame"] };
        if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
        {
            if (!ValidGame(dialog.FileName)) { SetActivity("LauncherRejected"); return; }
            GamePath = dialog.FileName;
        }
    }
    /// <summary>
    /// Static check used for picked, discovered and analysed game paths. Any exception, including
    /// one thrown for a null path, yields false.
    /// </summary>
    internal static bool ValidGame(string path)
    {
        try
        {
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !LocalPathPolicy.ExistingLocalFile(path)) return false;
            var name = Path.GetFileNameWithoutExtension(path);
            // Refuses a fixed list of launcher names and this application's own executable name,
            // compared without the extension and ignoring case.
            if (new[] { "steam", "RiotClientServices", "EADesktop", "EpicGamesLauncher", "Battle.net", "UbisoftConnect", "PC-Optimizer-Pro" }
                .Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
            // Refuses a file that is a reparse point, such as a symbolic link.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
        catch { return false; }
    }
    private async Task DiscoverGamesAsync()
    {
        // Needs at least one consent. Matching running processes depends on DiscoveryConsent, and
        // reading installed libraries depends on InstalledDiscoveryConsent.
        if (!DiscoveryConsent && !InstalledDiscoveryConsent) { SetActivity("DiscoveryDenied"); return; }
        await Guard(async token =>
        {
            var discovered = await Task.Run(() =>
            {
                var result = new List<GameChoice>();
                // Every process object is disposed in finally, matching or not. An access error on
                // one process skips only that process, while cancellation escapes to Guard.
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        // Matches the process name against a fixed list of game process names,
                        // then accepts the process only if its main module path passes ValidGame.
                        if (DiscoveryConsent && new[] { "VALORANT-Win64-Shipping", "cs2", "FortniteClient-Win64-Shipping", "r5apex", "RainbowSix", "League of Legends", "Overwatch", "eldenring", "GTA5" }
                            .Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase) && process.MainModule?.FileName is { } game && ValidGame(game))
                            result.Add(new GameChoice(process.Id, process.ProcessName, game));
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException) { }
                    finally { process.Dispose(); }
                }
                // Installed-game library enumeration is a separate consent.
                var installed = InstalledDiscoveryConsent ? InstalledGameDiscovery.Read(token)
                    : new GameDiscoveryResult(Array.Empty<GameChoice>(), 0);
                // Installed games are appended after running ones, skipping any path already found
                // (ignoring case), so a game that is both installed and running appears once.
                foreach (var game in installed.Games)
                    if (!result.Any(current => string.Equals(current.Path, game.Path, StringComparison.OrdinalIgnoreCase)))
                        result.Add(game);
                return new GameDiscoveryResult(result, installed.UnreadableSources);
            }, token);
            Games.Clear();
            foreach (var game in discovered.Games) Games.Add(game);
            SelectedGame = Games.FirstOrDefault();
            // Partial discovery takes precedence whenever any source could not be read, even if
            // games were found.
            SetActivity(discovered.UnreadableSources > 0 ? "DiscoveryPartial" : discovered.Games.Count > 0 ? "DiscoveryComplete" : "NoGames", discovered.Games.Count, discovered.UnreadableSources);
        });
    }
    private async Task ProbePhysicalAsync()
    {
        if (!CanProbePhysical) { SetActivity("GameRequired"); return; }
        await Guard(async _ =>
        {
            // Global-power testing probes a fixed target name instead of the game path.
            var result = await PhysicalGpuProcess.Probe(Vendor, GlobalPowerTest ? "NVAPI_CURRENT_GLOBAL_POWER" : GamePath);
            PhysicalCandidates.Clear();
            foreach (var plan in result.Plans) PhysicalCandidates.Add(new PhysicalChoice(T, plan));
            SelectedPhysical = PhysicalCandidates.FirstOrDefault();
            technical = string.Join("\n", result.Notes);
            // Without candidates, a note mentioning a shared NVIDIA profile gets its own message.
            // Otherwise the no-candidates message is shown.
            SetActivity(result.Plans.Length > 0 ? "PhysicalAnalyzed" :
                technical.Contains("shared NVIDIA profile", StringComparison.OrdinalIgnoreCase) ? "SharedProfile" :
                "NoPhysicalCandidates", result.Plans.Length);
        });
    }
    /// <summary>
    /// Runs one physical validation through the supervisor process. It sends either a new request
    /// for the selected candidate or, when recover is true, a replay of the first pending run.
    /// </summary>
    private async Task RunPhysicalAsync(bool recover)
    {
        // Here && binds tighter than ||. It returns for a new run without risky features, for any
        // run in a restricted package, in test mode unless this is a recovery with a substitute
        // installed, and for a new run that CanRunPhysical or the host confirmation does not
        // allow.
        if (!recover && !RiskyFeatures.Enabled || PackageRestricted || testMode && (!recover || nvRecovery is null) || !recover && (!CanRunPhysical || (!DedicatedHost && !CurrentHostTest))) return;
        PhysicalRequest request;
        if (recover)
        {
            // NVIDIA per-game reconciliation runs first. Its outcome message stays
            // visible instead of being replaced by an unrelated physical-validation
            // message.
            var recoveredGames = await RecoverNvidiaGamesAsync(CancellationToken.None);
            // After a failed reconciliation the failure message stays and no physical run is
            // replayed.
            if (nvRecoveryFailed) { RefreshAll(); return; }
            if (recoveredGames > 0)
            {
                SetActivity("NvGameRecovered", recoveredGames);
                // Test mode clears pending directly instead of reading the executor. Otherwise
                // pending is recomputed from storage.
                if (testMode) pending = 0; else await ReadLocalAsync();
                RefreshAll();
                return;
            }
            var pendingRuns = PhysicalGpuValidation.PendingRuns();
            // With no pending run, the recovery ends here with NonePending.
            if (pendingRuns.Length == 0) { SetActivity("NonePending"); if (testMode) pending = 0; else await ReadLocalAsync(); RefreshAll(); return; }
            // Recovery replays the original request; it never reinterprets it
            // with newly selected candidates or settings.
            request = PhysicalGpuValidation.Load<PhysicalRequest>(Path.Combine(PhysicalGpuValidation.RunFolder(pendingRuns[0]), "request.json")) with { Recovery = true };
        }
        else request = new PhysicalRequest(Guid.NewGuid().ToString("N"),
            Environment.MachineName, Engine.Sid(), SelectedPhysical!.Plan, DedicatedHost, true, GpuWide, false,
            CurrentHostTest, sessionId, GlobalPowerConsent);
        // A recovery confirms with the restore text, and a new run uses the global-power or the
        // general physical text. The details show the device, the setting and the before → desired
        // values from the request's plan.
        if (!await Confirm(T["PhysicalValidation"], recover ? T["RestoreConfirmBody"] : request.Plan.Setting == "GlobalPower" ? T["GlobalPowerConfirm"] : T["PhysicalConfirmBody"], request.Plan.Device + " · " + request.Plan.Setting + " · " + request.Plan.Before.Value + " → " + request.Plan.Desired.Value)) return;
        await Guard(async _ =>
        {
            // Starts the supervisor with the request and waits at most 120 seconds for it to exit.
            // A timeout surfaces through Guard as an error.
            using var process = await PhysicalGpuProcess.StartAuthorized("--physical-supervisor", request);
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(120));
            // The outcome is read from result.json in the run folder named by the request's run
            // id.
            var result = PhysicalGpuValidation.Load<PhysicalResult>(Path.Combine(PhysicalGpuValidation.RunFolder(request.RunId), "result.json"));
            technical = PhysicalGpuValidation.StatusText(result.Status) + " [" + result.Status + "]\n" + DataPaths.Mask(result.Detail);
            report = PhysicalGpuValidation.WriteReport(request, result);
            SetActivity("PhysicalOutcome", PhysicalGpuValidation.StatusText(result.Status), result.AppliedReadback ? Words.T("evet", "yes") : Words.T("hayır", "no"), result.RestoreReadback ? Words.T("evet", "yes") : Words.T("hayır", "no"));
            // Every host and consent confirmation is withdrawn after a run, so the next run must
            // be confirmed again. Setting GlobalPowerTest to false also drops the candidates.
            DedicatedHost = false; CurrentHostTest = false; WorkloadsClosed = false; GpuWide = false; GlobalPowerConsent = false; GlobalPowerTest = false;
            PhysicalCandidates.Clear(); SelectedPhysical = null;
            await ReadLocalAsync();
        });
    }
    /// <summary>
    /// Starts this executable with --self-test and an output path under Reports, and waits at most
    /// 45 seconds. A timeout or a process that fails to start surfaces as an error.
    /// </summary>
    private async Task RunTestsAsync()
    {
        if (testMode) return;
        await Guard(async _ =>
        {
            var id = Guid.NewGuid().ToString("N"); var output = Path.Combine(DataPaths.Folder("Reports"), "safe-test-" + id + ".txt");
            var startInfo = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath) { UseShellExecute = false, CreateNoWindow = true };
            startInfo.ArgumentList.Add("--self-test"); startInfo.ArgumentList.Add(output);
            using var process = Process.Start(startInfo) ?? throw new IOException("Test process unavailable");
            if (!await PhysicalGpuProcess.WaitBounded(process, TimeSpan.FromSeconds(45))) throw new TimeoutException();
            // Exit code 0 means PASS and anything else FAIL. A FAIL also blocks applying through
            // cleanupTestFailed.
            var status = process.ExitCode == 0 ? "PASS" : "FAIL";
            sessionTestResult = status; cleanupTestFailed = status != "PASS";
            PrivacyStore.SaveTest(new TestEvent(id, "SafeTests", status, DateTimeOffset.Now.ToString("O"), "FILE_FIXTURE_AND_MOCK_ONLY_NO_REAL_SETTINGS_OR_LIVE_FPS", exeHash!, sessionId));
            // The technical text is the masked output file, followed by its .cleanup.json
            // companion when that file exists.
            technical = DataPaths.Mask(File.ReadAllText(output)
                + (File.Exists(output + ".cleanup.json") ? "\n" + File.ReadAllText(output + ".cleanup.json") : ""));
            report = Engine.Report(T["SafeTests"], T["SafeTestsNote"] + "\n" + technical + "\n" + T["PerformanceNote"]);
            SetActivity("TestCompleted", status);
            await ReadLocalAsync();
        });
    }

    /// <summary>
    /// first is true for the before side and false for the after side.
    /// </summary>
    private async Task ImportAsync(bool first)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "CSV (*.csv)|*.csv", CheckFileExists = true };
        if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true) return;
        await Guard(async token =>
        {
            FrameStats frames;
            try
            {
                // A CsvGroupChoiceException lets the user pick a group, and the file is then
                // parsed again with that group. No choice ends the import as cancelled.
                try { frames = await Task.Run(() => Engine.ParseCsv(dialog.FileName), token); }
                catch (CsvGroupChoiceException choice)
                {
                    var chosen = SelectCsvGroup is not null ? await SelectCsvGroup(choice.Groups) : null;
                    if (chosen is null) { SetActivity("Cancelled"); return; }
                    frames = await Task.Run(() => Engine.ParseCsv(dialog.FileName, chosen), token);
                }
            }
            // A run is only accepted from a complete, sufficiently long CSV;
            // anything else is discarded and counted with an explicit reason.
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other parse failure is recorded as a failed run on that side and then
                // rethrown, so Guard still shows the error.
                measurement.Add(first, MeasurementRun.Failed(ex.GetType().Name));
                throw;
            }
            // The fingerprint is a SHA-256 of the file bytes, so importing the same content again
            // is reported as a duplicate even under a different file name.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dialog.FileName)));
            var outcome = AddMeasurement(first, frames, hash);
            if (outcome == AddOutcome.Duplicate)
            {
                SetActivity("MeasureDuplicate");
                return;
            }
            if (outcome == AddOutcome.Discarded)
            {
                // The run status is derived again from the frames to choose the reason text.
                var status = MeasurementRun.From(frames).Status;
                SetActivity("MeasureDiscarded", status == RunStatus.TooShort
                    ? Words.T("çok kısa (en az 100 kare ve 10 sn gerekir)", "too short (at least 100 frames and 10 s needed)")
                    : Words.T("geçersiz kare verisi", "invalid frame data"));
                return;
            }
            // Only an accepted run rewrites the FPS report.
            report = Engine.Report(T["FpsTools"], BeforeFrames + "\n" + AfterFrames + "\n" + MeasurementRuns + "\n" + MeasurementResultLine + "\n" + T["FpsImported"] + "\n" + T["PerformanceNote"]);
            SetActivity("FpsImported");
        });
    }
    private async Task StartFpsAsync()
    {
        var selected = SelectedGame;
        if (selected is null || testMode) return;
        if (!await Confirm(T["FpsTools"], T["FpsClosed"], selected.Name)) return;
        await Guard(async _ =>
        {
            // The capture uses the process id stored with the chosen game.
            await fps.StartAsync(selected.Id);
            SetActivity("FpsCaptureStarted");
        });
    }
    private async Task StopFpsAsync()
    {
        await Guard(async _ =>
        {
            await fps.StopAsync();
            SetActivity("FpsCaptureStopped");
        });
    }
    private void OpenReport()
    {
        // Opens only an existing report path. A null path fails File.Exists and nothing happens.
        try { if (File.Exists(report)) Process.Start(new ProcessStartInfo(report) { UseShellExecute = true }); }
        catch (Exception e) { Error(e); }
    }
    private void ShowNotices()
    {
        string? text = null;
        // The notices file next to the executable is tried first. A missing file or a read error
        // falls through to the embedded copy.
        try { var path = Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.md"); if (File.Exists(path)) text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { text = null; }
        // Portable/one-file publishing may not keep loose files next to the
        // executable. The notices are then read from the embedded resource,
        // and a missing copy is announced.
        text ??= ReadEmbeddedNotices();
        if (text is null) { SetActivity("NoticesMissing"); text = T["NoticesMissing"]; }
        // Without a ShowText delegate, the text goes into the technical details, and their two
        // bindings are refreshed individually.
        if (ShowText is not null) ShowText(T["NoticesTitle"], text);
        else { technical = text; Changed(nameof(TechnicalDetails)); Changed(nameof(HasTechnical)); }
    }
    private static string? ReadEmbeddedNotices()
    {
        // The resource name must match the embedded notices exactly, and a null stream means there
        // is no such resource.
        using var stream = typeof(ShellViewModel).Assembly.GetManifestResourceStream("PCOptimizer.THIRD_PARTY_NOTICES.md");
        if (stream is null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Cancels any running Guard operation and releases the capture.
    /// </summary>
    internal void Dispose()
    {
        cancellation?.Cancel();
        fps.Dispose();
    }
    /// <summary>
    /// Test-only seeding that fills the snapshot, plan, rows and results directly, one row per
    /// action, without the informational rows PopulatePlan would add.
    /// </summary>
    internal void SeedFixture(DeviceSnapshot device, IReadOnlyList<PlanAction> actions, PlanRun? result = null)
    {
        if (!testMode) throw new InvalidOperationException();
        FixtureData = true; hardwareRead = true; Snapshot = device;
        // The plan hash comes from the fixture's fingerprint and actions, in the same form
        // ApplyAsync compares against.
        Plan = new OptimizationPlanBuilder.BuildResult(actions, actions.Count, 0, 0, null,
            (true, 1), false, OptimizationPlanBuilder.Hash(device.Fingerprint, actions));
        Actions.Clear();
        foreach (var action in actions) Actions.Add(new ActionRow(T, action, "UnsupportedReason", "UI fixture", RefreshAll));
        Outcome = result; Results.Clear();
        if (result is not null) foreach (var proof in result.Proofs) Results.Add(new ProofRow(T, proof));
        storageAvailable = true; pending = 0; PopulateHardware(); RefreshAll();
    }

    /// <summary>Test-only: seeds the shader-cache plan/history through the same
    /// plan-ownership path as real analysis, so the execution flow is exercised
    /// without touching a real shader cache.</summary>
    internal void SeedShaderFixture(DeviceSnapshot device, IReadOnlyList<PlanAction> actions,
        bool shaderUserRunning, IReadOnlyList<PlanProof> history)
    {
        if (!testMode) throw new InvalidOperationException();
        FixtureData = true; hardwareRead = true; Snapshot = device;
        Plan = new OptimizationPlanBuilder.BuildResult(actions, actions.Count, 0, 0, null,
            (true, 1), false, OptimizationPlanBuilder.Hash(device.Fingerprint, actions),
            ShaderUserRunning: shaderUserRunning);
        // Unlike SeedFixture, the rows come from PopulatePlan, so shader-cache blocking and the
        // informational rows are built as in a real analysis.
        PopulatePlan();
        Outcome = null; Results.Clear(); HistoryRows.Clear();
        foreach (var proof in history) HistoryRows.Add(new ProofRow(T, proof));
        SelectedHistory = HistoryRows.FirstOrDefault();
        storageAvailable = true; pending = 0; PopulateHardware(); RefreshAll();
    }

    /// <summary>Test-only: drives the product's real localization switch
    /// (SetLanguage → RefreshLanguage), so UI tests exercise the same
    /// code path the language buttons use, without touching files.</summary>
    internal void SetTestLanguage(bool tr)
    {
        if (!testMode) throw new InvalidOperationException();
        SetLanguage(tr);
    }

    /// <summary>Test-only: whether destructive paths are disabled in this run.</summary>
    internal bool IsTestMode => testMode;

}
