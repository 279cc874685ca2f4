/*
 * Builds the optimization plan shown to the user. It starts with a cleanup preview of the user
 * temp root and the actions from OptimizationPlan.Build, then adds shader cache, power, gaming,
 * startup, animation and performance actions, each gated on mode, flags and the cleanup execution
 * context. Actions whose keys are already owned according to executor history are removed. The
 * remaining list is hashed with the device fingerprint into PlanHash. Read failures become notes
 * and ReadIssue entries instead of stopping the build.
 */
using System.Text.Json;

namespace PCOptimizer.Presentation;

internal static class OptimizationPlanBuilder
{
    /// <summary>
    /// Excluded counts previewed cleanup items without a matching Cleanup action, while
    /// OwnedSettings counts actions removed because history already owns their key.
    /// </summary>
    internal record BuildResult(IReadOnlyList<PlanAction> Actions, int RawCandidates, int Excluded,
        long CandidateBytes, string? Root, (bool GameMode, int? Afterburner) GameMode, bool WorkloadRunning, string PlanHash,
        IReadOnlyList<CleanupDecision>? CleanupDecisions = null, CleanupIssue? ScanIssue = null,
        int OwnedSettings = 0, IReadOnlyList<ReadIssue>? Issues = null,
        IReadOnlyList<PerfRow>? PerformanceRows = null,
        IReadOnlyList<NvidiaGameRow>? NvidiaGameRows = null,
        bool ShaderUserRunning = false);

    /// <summary>
    /// When cleanupOnly is set, startup candidates, game mode and the whole power, gaming, startup
    /// and animation block are skipped; findGames allows game discovery for the per-game actions.
    /// </summary>
    internal static BuildResult Build(OptimizationMode mode, DeviceSnapshot device,
        bool cleanupOnly = false, bool findGames = false)
    {
        List<PlanAction> actions = new();
        List<string> notes = new();
        List<ReadIssue> issues = new();
        // Runs a factory and puts any non-null action at the front. Each listed exception type is
        // recorded by name in notes and adds one shared WindowsSettings issue, which is created
        // only once. As a closure it writes into the lists that actions and issues hold when it is
        // called, which here is the plan list built below.
        void Collect(Func<PlanAction?> make)
        {
            try { if (make() is { } action) actions.Insert(0, action); }
            catch (Exception ex) when (ex is IOException or NotSupportedException
                or UnauthorizedAccessException or InvalidOperationException
                or System.Security.SecurityException or System.ComponentModel.Win32Exception
                or DllNotFoundException or InvalidDataException)
            {
                notes.Add(ex.GetType().Name);
                if (!issues.Any(i => i.Item == "WindowsSettings")) issues.Add(ReadIssue.From("WindowsSettings", ex));
            }
        }
        List<CleanItem> preview = new();
        List<CleanItem> rescuePreview = new();
        List<CleanupDecision> decisions = new();
        CleanupIssue? scanIssue = null;
        string? root = null;
        // While a known game or installation is running the cleanup preview is skipped, so root
        // stays null and the preview, decisions and raw count stay empty.
        bool gameRunning = Engine.KnownGameRunning() || Engine.KnownInstallationRunning();
        if (!gameRunning)
        {
            try
            {
                // Any exception here, including one from the support check, becomes the scan issue
                // with code ROOT_UNSAFE instead of propagating.
                CleanupExecutionContext.RequireSupported(); root = SafeCleanup.UserTempRoot();
                preview = SafeCleanup.Preview(root, DateTime.UtcNow, OptimizationPlan.CleanupDays(mode));
                CleanupPreview scan = ReversibleCleanup.PreviewDetailed(root, DateTime.UtcNow, OptimizationPlan.CleanupDays(mode));
                rescuePreview = scan.Items; decisions = scan.Decisions;
            }
            catch (Exception ex) { scanIssue = CleanupDiagnostics.FromException("PreviewRoot", ex, "ROOT_UNSAFE"); }
        }
        // Read issues are collected into a fresh list from here on.
        issues = new List<ReadIssue>();
        List<StartupEntry> startup = cleanupOnly ? new() : StartupManager.Candidates();
        (bool gameModeOn, int? gameModeSetting) gameMode = (false, null);
        try { gameMode = Engine.ReadGameMode(); } catch (Exception ex) { issues.Add(ReadIssue.From("GameMode", ex)); }
        List<NvidiaGameRow> nvidiaRows = new();
        actions = OptimizationPlan.Build(mode, startup, cleanupOnly ? (false, null) : gameMode, root, rescuePreview, notes);
        // Startup and game mode actions come back only through the accepted paths below.
        actions.RemoveAll(a => a.Kind is "Startup" or "GameMode");
        bool shaderUserRunning = false;
        if (CleanupExecutionContext.Check() is null && !Engine.KnownInstallationRunning())
        {
            shaderUserRunning = ShaderCache.UserOfCacheRunning();
            actions.AddRange(ShaderCache.Build(notes: notes));
        }
        if (!cleanupOnly && CleanupExecutionContext.Check() is null)
        {
            NativePowerModeStore modeStore = new(false);
            PowerModeDecision host = WindowsPowerMode.Analyze(mode, modeStore);
            // Both power actions are inserted at the front, so the accepted power plan, inserted
            // last, ends up ahead of the Windows power mode action.
            if (host.Status == "APPLICABLE") actions.Insert(0, WindowsPowerMode.ActionFor(host, modeStore));
            var acceptedPlan = AcceptedPowerPlan.Preview(mode, device.PowerCode, device.PowerPlan);
            if (acceptedPlan is not null) actions.Insert(0, acceptedPlan);
            if (mode == OptimizationMode.Gaming && !PackageSafety.Restricted)
            {
                Collect(() => GamingSettings.NvidiaPower(mode, device.PowerCode == "Ac",
                    new NativeNvidiaPowerStore(false)));
                // GPU preference needs more than one adapter across the three vendor IDs; for
                // example, one integrated and one discrete adapter gives 2.
                bool networkGamingAvailable = findGames && GamingAcceptance.GpuPreference
                    && new[] { "VEN_10DE", "VEN_1002", "VEN_8086" }
                        .Sum(v => GpuAdapters.Devices(v).Length) > 1;
                bool nvidiaGameProfilesAvailable = findGames && RiskyFeatures.PerGameNvidiaEnabled
                    && GpuAdapters.Devices("VEN_10DE").Length > 0;
                // Games are read only if a per-game feature is on, and at most 30 are used, so the
                // null-forgiving loops below run only on a read list.
                List<GameChoice>? games = networkGamingAvailable || nvidiaGameProfilesAvailable
                    ? InstalledGameDiscovery.Read(CancellationToken.None).Games.Take(30).ToList() : null;
                if (networkGamingAvailable)
                    foreach (GameChoice game in games!)
                        Collect(() => GamingSettings.GpuPreference(mode, game.Path, game.Name,
                            new NativeGpuPreferenceStore(game.Path, false)));
                if (nvidiaGameProfilesAvailable)
                    foreach (GameChoice game in games!)
                        Collect(() =>
                        {
                            // A game without a profile yields a report row and no action, since
                            // Collect ignores null.
                            if (NvidiaPerGame.Probe(game.Path, NvidiaPerGame.PowerId, NvidiaPerGame.Native).Status == NvidiaGameStatus.NoProfile)
                            { nvidiaRows.Add(new NvidiaGameRow(game.Name, "NvGameNoProfile")); return null; }
                            return GamingSettings.NvidiaGame(mode, game.Path, game.Name,
                                NvidiaPerGame.PowerId, NvidiaPerGame.PowerPreferMax,
                                NvidiaPerGame.Native);
                        });
                Collect(() => GamingSettings.GameMode(mode, new NativeGameModeStore(false)));
            }
            // No startup actions are made while legacy backups exist, and an entry that already
            // has a backup file is skipped.
            if (!StartupManager.LegacyBackupsExist())
                foreach (StartupEntry entry in startup)
                    if (!File.Exists(StartupManager.BackupPath(StartupManager.Folder, entry.Name)))
                        actions.Add(AcceptedStartup.Create(entry));
            try { if (AcceptedAnimation.Preview(mode) is { } animation) actions.Add(animation); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or NotSupportedException)
            { issues.Add(ReadIssue.From("Animation", ex)); }
        }
        HashSet<string> ownedKeys = OptimizationExecutor.OwnedSettingKeys(
            OptimizationExecutor.History());
        // The owned keys are passed in, and the bundle adds its actions to the same list before
        // the owned-key filter runs.
        IReadOnlyList<PerfRow>? performanceRows = cleanupOnly ? null
            : PerformanceBundle.AddToGamingPlan(mode, new NativePerformanceSystem(), ownedKeys, actions);
        // Filtering runs after every source has added actions, and the removed count is reported
        // as OwnedSettings.
        int excluded = actions.RemoveAll(a => ownedKeys.Contains(a.Key));
        string planHash = Hash(device.Fingerprint, actions);
        // For Excluded, 12 previewed items and 9 Cleanup actions give 3, and more actions than
        // items clamps to 0. CandidateBytes sums Size from each Cleanup payload read back as
        // CleanItem.
        return new BuildResult(actions, preview.Count, Math.Max(0, preview.Count -
            actions.Count(a => a.Kind == "Cleanup")), actions.Where(a => a.Kind == "Cleanup")
            .Sum(a => JsonSerializer.Deserialize<CleanItem>(a.Payload)!.Size), root, gameMode, gameRunning,
            planHash, decisions, scanIssue, excluded, issues, performanceRows, nvidiaRows,
            shaderUserRunning && actions.Any(a => a.Kind == "ShaderCache"));
    }

    /// <summary>
    /// Only Key, Before, Desired and Kind are hashed, in list order. Reordering actions or changing
    /// a desired value changes the hash, but payload changes do not.
    /// </summary>
    internal static string Hash(string device, IEnumerable<PlanAction> actions) =>
        OptimizationPlan.Hash(device + "|" + JsonSerializer.Serialize(actions
            .Select(a => new { a.Key, a.Before, a.Desired, a.Kind })));
}
