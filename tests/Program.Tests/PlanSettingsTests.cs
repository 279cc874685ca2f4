/*
 * Tests the performance bundle, the AC power mode row and the documented settings review against
 * in-memory stores, each holding its state in fields or a dictionary. Rows runs the bundle and
 * returns its rows by Id, filling the supplied actions list as it goes. Proof wraps an action in a
 * PlanProof with a chosen state, so each Restore can be driven without a real plan run. Tests that
 * change a fake after building rows show what Apply and Restore do when Windows changes under
 * them.
 */
using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// The Gaming plan's performance rows, the AC power mode row and the documented Windows settings
/// review, against in-memory stand-ins for the Windows side.
/// </summary>
[Collection(WindowsState.Name)]
public sealed class PlanSettingsTests
{
    private sealed class FakePerformance : IPerformanceSystem
    {
        internal readonly Dictionary<string, string> Registry = new();
        /// <summary>
        /// The Game Mode store starts with the state (true, 0).
        /// </summary>
        internal readonly MockGameStore GameMode = new() { State = (true, 0) };
        internal int Animation = 1;
        /// <summary>
        /// The mouse thresholds and speed start at 6, 10 and 1, which Restore must bring back.
        /// </summary>
        internal (int, int, int) Mouse = (6, 10, 1);
        /// <summary>
        /// Null makes ReadAcPower throw a Win32Exception with code 2, and the PCI Express row is
        /// then Unsupported.
        /// </summary>
        internal uint? PciExpress = 2;
        public string BlockReason { get; set; } = "";
        /// <summary>
        /// Any nonempty BlockReason throws NotSupportedException with the reason as its message. An
        /// empty reason lets the call pass.
        /// </summary>
        public void RequireWritable() { if (BlockReason.Length > 0) throw new NotSupportedException(BlockReason); }
        /// <summary>
        /// Values are keyed as subKey\name and always come back with the kind DWord. A missing key
        /// reads as null.
        /// </summary>
        public (string, string)? GetValue(string subKey, string name) => Registry.TryGetValue(subKey + "\\" + name, out var v) ? ("DWord", v) : null;
        public void SetValue(string subKey, string name, string kind, string data) => Registry[subKey + "\\" + name] = data;
        public void DeleteValue(string subKey, string name) => Registry.Remove(subKey + "\\" + name);
        public IGameStore Game => GameMode;
        public int ReadAnimation() => Animation;
        public void SetAnimation(int value, bool persist) => Animation = value;
        public (int, int, int) ReadMouse() => Mouse;
        public void SetMouse(int threshold1, int threshold2, int speed, bool persist) => Mouse = (threshold1, threshold2, speed);
        /// <summary>
        /// ActiveScheme always returns AcceptedPowerPlan.Target.
        /// </summary>
        public Guid ActiveScheme() => AcceptedPowerPlan.Target;
        public uint ReadAcPower(Guid scheme, Guid subgroup, Guid setting) => PciExpress ?? throw new System.ComponentModel.Win32Exception(2);
        public void WriteAcPower(Guid scheme, Guid subgroup, Guid setting, uint value) => PciExpress = value;
    }

    /// <summary>
    /// Turns the bundle's rows into a dictionary by Id, so a duplicate Id would throw. The actions
    /// list is filled as a side effect.
    /// </summary>
    private static Dictionary<string, PerfRow> Rows(IPerformanceSystem system, ISet<string> owned, List<PlanAction> actions, OptimizationMode mode = OptimizationMode.Gaming) =>
        PerformanceBundle.AddToGamingPlan(mode, system, owned, actions).ToDictionary(r => r.Id);

    /// <summary>
    /// Passes Before, then Desired twice, together with the given state string.
    /// </summary>
    private static PlanProof Proof(PlanAction action, string state) =>
        new(Guid.NewGuid().ToString("N"), "pc", "sid", "Gaming", action.Key, action.Kind, action.Payload, action.TitleTr, action.TitleEn, state, action.Before, action.Desired, action.Desired, "", "", "");

    [Fact]
    public void GamingPlanOffersOnlyRowsThatCanChange()
    {
        // Animation already reads 0 and the PCI Express value cannot be read, so one row is
        // AlreadySuitable and the other Unsupported.
        var system = new FakePerformance { Animation = 0, PciExpress = null };
        // An action of the Game Mode kind that is already part of the plan.
        var actions = new List<PlanAction> { new("Windows/GameMode", "", "", "", "", false, GamingSettings.GameModeKind, "", "0", "1", () => "0", () => { }, () => true) };
        var rows = Rows(system, new HashSet<string>(), actions);
        // Game Mode is already another row of this plan, so the bundle leaves it out.
        Assert.DoesNotContain("GameMode", rows.Keys);
        Assert.Equal(("AlreadySuitable", "Unsupported"), (rows["WindowAnimation"].Status, rows["PciExpressPower"].Status));
        Assert.All(new[] { "Mouse", "BackgroundRecording", "WindowsTips", "SearchHighlights" }, id => Assert.NotNull(rows[id].Action));
        // Exactly four bundle actions are added: Mouse, BackgroundRecording, WindowsTips and
        // SearchHighlights.
        Assert.Equal(4, actions.Count(a => a.Kind == PerformanceBundle.Kind));
        // The WindowsTips value is not in the registry yet, so its Before reads absent.
        Assert.Equal("absent", rows["WindowsTips"].Action!.Before);
        // General mode yields no bundle rows at all.
        Assert.Empty(Rows(system, new HashSet<string>(), new List<PlanAction>(), OptimizationMode.General));

        // With a block reason, every row is Blocked with no action, and nothing is added to the
        // list.
        system.BlockReason = "MSIX_PACKAGED";
        var blocked = new List<PlanAction>();
        Assert.All(Rows(system, new HashSet<string>(), blocked).Values, row => Assert.Equal(("Blocked", (PlanAction?)null), (row.Status, row.Action)));
        Assert.Empty(blocked);
    }

    [Fact]
    public void SettingOwnedUnderAnotherNameIsNotOfferedAgain()
    {
        // Aliases map between the Windows/ and Performance/ names in both directions. Mouse has no
        // alias.
        Assert.Contains("Performance/WindowAnimation", PerformanceBundle.PhysicalAliases("Windows/WindowAnimation"));
        Assert.Contains("Windows/GameMode", PerformanceBundle.PhysicalAliases("Performance/GameMode"));
        Assert.Empty(PerformanceBundle.PhysicalAliases("Performance/Mouse"));
        // Ownership keys carry each owned key's aliases, as OptimizationExecutor.OwnedSettingKeys builds them.
        var owned = new HashSet<string>(new[] { "Windows/WindowAnimation" }.SelectMany(k => PerformanceBundle.PhysicalAliases(k).Prepend(k)));
        var actions = new List<PlanAction>();
        // The owned set holds the Windows/ key and its aliases, so WindowAnimation comes back
        // Owned with no action.
        var rows = Rows(new FakePerformance(), owned, actions);
        Assert.Equal(("Owned", (PlanAction?)null), (rows["WindowAnimation"].Status, rows["WindowAnimation"].Action));
        Assert.DoesNotContain(actions, a => a.Key == "Performance/WindowAnimation");
    }

    [Fact]
    public void PerformanceRowAppliesAndRestoresOnlyItsOwnValue()
    {
        var system = new FakePerformance();
        var actions = new List<PlanAction>();
        Rows(system, new HashSet<string>(), actions);
        var mouse = actions.Single(a => a.Key == "Performance/Mouse");
        // Apply sets the thresholds and speed to 0, 0, 0. A verified proof then puts back 6, 10
        // and 1.
        mouse.Apply();
        Assert.Equal((0, 0, 0), system.Mouse);
        Assert.Equal(mouse.Desired, mouse.Read());
        Assert.True(PerformanceBundle.Restore(Proof(mouse, "AppliedVerified"), system));
        Assert.Equal((6, 10, 1), system.Mouse);

        var tips = actions.Single(a => a.Key == "Performance/WindowsTips");
        tips.Apply();
        // A value the user changed later is kept, and a Prepared proof is only checked.
        system.Registry[@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager\SubscribedContent-338389Enabled"] = "1";
        Assert.False(PerformanceBundle.Restore(Proof(tips, "AppliedVerified"), system));
        Assert.Equal("1", tips.Read());
        // Once the registry is cleared, the value matches Before again and a Prepared proof
        // returns true. After another Apply it returns false.
        system.Registry.Clear();
        Assert.True(PerformanceBundle.Restore(Proof(tips, "Prepared"), system));
        tips.Apply();
        Assert.False(PerformanceBundle.Restore(Proof(tips, "Prepared"), system));
        // With true as its second argument, Describe returns the Turkish label for the desired
        // value.
        Assert.Equal("Kapalı", PerformanceBundle.Describe(tips.Desired, true, tips.Key));
        // A proof whose Desired differs from the action's own value is refused with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PerformanceBundle.Restore(Proof(tips, "AppliedVerified") with { Desired = "1" }, system));

        // Apply refuses a value that changed after the plan was shown.
        var recording = actions.Single(a => a.Key == "Performance/BackgroundRecording");
        // The value changes between building the plan and Apply, so Apply's precondition check
        // throws.
        system.Registry[@"Software\Microsoft\Windows\CurrentVersion\GameDVR\HistoricalCaptureEnabled"] = "1";
        Assert.Throws<PlanPreconditionException>(() => recording.Apply());
    }

    [Fact]
    public void EachPerformanceRowRunsAloneUntilOneIsCritical()
    {
        // Three rows, each run yielding one proof. Only b's run reports critical, and only a's run
        // adds a note.
        var rows = new[] { "a", "b", "c" }.Select(k => new PlanAction(k, k, k, k, k, true, PerformanceBundle.Kind, "", "0", "1", () => "0", () => { }, () => true)).ToArray();
        PlanRun Run(PlanAction a) => new("Gaming", [Proof(a, "AppliedVerified")], false, a.Key == "b", a.Key == "a" ? ["note a"] : null);
        // RunEach stops after b's critical run, so c never runs. Proofs and notes come only from a
        // and b.
        var run = PerformanceBundle.RunEach(rows, Run, CancellationToken.None);
        Assert.Equal(new[] { "a", "b" }, run.Proofs.Select(p => p.Key));
        Assert.Equal((true, false), (run.Critical, run.Cancelled));
        Assert.Equal(new[] { "note a" }, run.Notes);
        using var cancelled = new CancellationTokenSource();
        // With the token already cancelled, no row runs and the result is Cancelled with no
        // proofs.
        cancelled.Cancel();
        var none = PerformanceBundle.RunEach(rows, Run, cancelled.Token);
        Assert.Equal((true, 0), (none.Cancelled, none.Proofs.Length));
    }

    private sealed class FakePowerMode : IPowerModeStore
    {
        /// <summary>
        /// AC mode is Balanced and DC mode BestEfficiency, both on the accepted target plan.
        /// </summary>
        internal PowerModeState State = new(WindowsPowerMode.Balanced, WindowsPowerMode.BestEfficiency, AcceptedPowerPlan.Target);
        public bool PhysicalAcceptance { get; set; } = true;
        public bool Supported { get; set; } = true;
        public bool OnAc { get; set; } = true;
        public PowerModeState Read() => State;
        public void WriteAc(Guid value) => State = State with { Ac = value };
    }

    [Fact]
    public void AcPowerModeIsOfferedOnlyInGamingOnAcWithAcceptance()
    {
        var store = new FakePowerMode();
        // Each status follows from one changed condition: General mode, battery power, no physical
        // acceptance or no support.
        Assert.Equal("NOT_REQUESTED", WindowsPowerMode.Analyze(OptimizationMode.General, store).Status);
        Assert.Equal("ON_BATTERY", WindowsPowerMode.Analyze(OptimizationMode.Gaming, new FakePowerMode { OnAc = false }).Status);
        Assert.Equal("READ_ONLY", WindowsPowerMode.Analyze(OptimizationMode.Gaming, new FakePowerMode { PhysicalAcceptance = false }).Status);
        Assert.Equal("UNSUPPORTED", WindowsPowerMode.Analyze(OptimizationMode.Gaming, new FakePowerMode { Supported = false }).Status);
        var decision = WindowsPowerMode.Analyze(OptimizationMode.Gaming, store);
        // With every condition met, the decision targets BestPerformance for AC.
        Assert.Equal(("APPLICABLE", (Guid?)WindowsPowerMode.BestPerformance), (decision.Status, decision.Target));
        var action = WindowsPowerMode.ActionFor(decision, store);
        // Before encodes the state that was read, so decoding it gives back Balanced for AC.
        Assert.Equal((WindowsPowerMode.Kind, WindowsPowerMode.Balanced), (action.Kind, WindowsPowerMode.Decode(action.Before)!.Ac));
        action.Apply();
        // Apply changes only the AC mode, leaving DC at BestEfficiency. A fresh analysis then
        // reports ALREADY_SUITABLE.
        Assert.Equal((WindowsPowerMode.BestPerformance, WindowsPowerMode.BestEfficiency), (store.State.Ac, store.State.Dc));
        Assert.Equal("ALREADY_SUITABLE", WindowsPowerMode.Analyze(OptimizationMode.Gaming, store).Status);
        // Undo waits for AC power, then writes back only the AC mode.
        store.OnAc = false;
        // On battery, Restore returns false. Once AC returns, it succeeds and sets AC back to
        // Balanced.
        Assert.False(WindowsPowerMode.Restore(Proof(action, "AppliedVerified"), store));
        store.OnAc = true;
        Assert.True(WindowsPowerMode.Restore(Proof(action, "AppliedVerified"), store));
        Assert.Equal(WindowsPowerMode.Balanced, store.State.Ac);
    }

    private sealed class FakeSettings(Dictionary<string, string> values) : IWindowsSettingsStore
    {
        public bool PhysicalAcceptance => false;
        public bool Supported(string key) => values.ContainsKey(key);
        /// <summary>
        /// The value "throw" makes Read throw IOException. Supported is true only for keys present
        /// in the dictionary.
        /// </summary>
        public string Read(string key) => values[key] == "throw" ? throw new IOException("unreadable") : values[key];
        public void Write(string key, string value) => values[key] = value;
    }

    [Fact]
    public void DocumentedSettingsReviewSaysWhatIsSuitableAndWhatNeedsAnAdministrator()
    {
        var store = new FakeSettings(new()
        {
            ["PowerPlan"] = AcceptedPowerPlan.Previous.ToString(), ["PowerPolicy"] = WindowsPowerMode.BestPerformance.ToString(),
            ["WindowAnimation"] = "throw", ["GameMode"] = "1",
        });
        // A host reporting build 22631. The with-expression below turns on Administrator and
        // ValidGame and raises GpuCount to 2.
        var host = new WindowsHost(22631, false, true, false, 1, false, true);
        var rows = DocumentedWindowsSettings.Analyze(OptimizationMode.Gaming, host, store).ToDictionary(r => r.Key, r => r.Status);
        // PowerPlan holds the previous accepted plan and is ADMIN_REQUIRED here. PowerPolicy
        // already holds BestPerformance.
        Assert.Equal("ADMIN_REQUIRED", rows["PowerPlan"]);
        Assert.Equal("ALREADY_SUITABLE", rows["PowerPolicy"]);
        // GameGpuPreference and CaptureAndWindowedGraphics have no store entry. WindowAnimation
        // cannot be read, so it is UNVERIFIED.
        Assert.Equal("UNSUPPORTED", rows["GameGpuPreference"]);
        Assert.Equal("UNSUPPORTED", rows["CaptureAndWindowedGraphics"]);
        Assert.Equal("UNVERIFIED", rows["WindowAnimation"]);
        Assert.Equal("ALREADY_SUITABLE", rows["GameMode"]);
        // In General mode, even as administrator with two GPUs and a valid game, PowerPlan is only
        // READ_ONLY, and GameGpuPreference and GameMode are UNSUPPORTED.
        var general = DocumentedWindowsSettings.Analyze(OptimizationMode.General, host with { Administrator = true, GpuCount = 2, ValidGame = true }, store).ToDictionary(r => r.Key);
        Assert.Equal(("READ_ONLY", "UNSUPPORTED", "UNSUPPORTED"), (general["PowerPlan"].Status, general["GameGpuPreference"].Status, general["GameMode"].Status));
        // Explain returns an empty string for an ALREADY_SUITABLE row and some text for the
        // READ_ONLY PowerPlan row.
        Assert.Equal("", DocumentedWindowsSettings.Explain(general["PowerPolicy"] with { Status = "ALREADY_SUITABLE" }));
        Assert.NotEqual("", DocumentedWindowsSettings.Explain(general["PowerPlan"]));

        // A braced GUID other than the target plan counts as a reference plan. A plain name, the
        // target plan's GUID and null do not.
        Assert.True(DocumentedWindowsSettings.IsReferencePowerPlan("{A1B2C3D4-1111-4222-8333-444455556666}"));
        Assert.False(DocumentedWindowsSettings.IsReferencePowerPlan("Nihai Performans"));
        Assert.False(DocumentedWindowsSettings.IsReferencePowerPlan(AcceptedPowerPlan.Target.ToString()));
        Assert.False(DocumentedWindowsSettings.IsReferencePowerPlan(null));
    }
}
