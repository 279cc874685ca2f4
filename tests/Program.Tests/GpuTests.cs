/*
 * Exercises the GPU layer against in-memory driver sessions and files on disk, never a real
 * device. FakeDrs stages SetSetting and DeleteSetting and commits them only in Save, which lets
 * the tests tell a staged write from a saved one and count commits. The journal test writes JSON
 * straight into GpuOperationStore.Folder and deletes the folder afterwards. The class sits in the
 * WindowsState collection, so xUnit does not run it in parallel with other classes in that
 * collection.
 */
using System.Text.Json;
using PCOptimizer.Presentation;
using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// The per-game NVIDIA backend against a fake driver session, the GPU operation journal store,
/// the AMD conflict-snapshot rules and the read-only NVIDIA review.
/// </summary>
[Collection(WindowsState.Name)]
public sealed class GpuTests
{
    /// <summary>
    /// Any path will do, because FindProfile in the fake ignores the executable name.
    /// </summary>
    private const string Game = @"C:\Games\Demo\demo.exe";

    /// <summary>A driver profile store in memory: writes land only on Save.</summary>
    private sealed class FakeDrs(DrsProfile? profile, uint[] advertised) : IDrsSession
    {
        /// <summary>
        /// Committed values keyed by setting id. GetSetting reads only this dictionary, so a staged
        /// change stays invisible until Save.
        /// </summary>
        internal readonly Dictionary<uint, uint> Saved = new();
        private readonly Dictionary<uint, uint?> staged = new();
        /// <summary>
        /// Counts Save calls, so a test can check that one write commits exactly once.
        /// </summary>
        internal int Saves;
        public DrsProfile FindProfile(string executable) => profile!;
        public DrsValue GetSetting(uint id) => Saved.TryGetValue(id, out var v) ? new(true, v) : new(false, 0);
        public uint[] AvailableValues(uint id) => advertised;
        public void SetSetting(uint id, uint value) => staged[id] = value;
        public void DeleteSetting(uint id) => staged[id] = null;
        public void Save()
        {
            // A staged null removes the setting and a staged value overwrites it. Staging the same
            // id twice keeps only the last entry.
            foreach (var change in staged) if (change.Value is { } v) Saved[change.Key] = v; else Saved.Remove(change.Key);
            staged.Clear(); Saves++;
        }
        public void Dispose() { }
    }

    [Fact]
    public void PerGameSettingIsReadComparedWrittenAndRestored()
    {
        var drs = new FakeDrs(new DrsProfile("profile-1", 1, 1), [0, 1, 5]);
        Func<IDrsSession> open = () => drs;
        // The last argument is the blocking predicate: true yields Blocked. With false, the probe
        // finds nothing saved and reports absent.
        Assert.Equal(NvidiaGameStatus.Blocked, NvidiaPerGame.Probe(Game, NvidiaPerGame.PowerId, open, () => true).Status);
        var probe = NvidiaPerGame.Probe(Game, NvidiaPerGame.PowerId, open, () => false);
        Assert.Equal((NvidiaGameStatus.Ready, "absent"), (probe.Status, probe.State));

        var backend = new NvidiaPerGameBackend(Game, NvidiaPerGame.PowerId, open, () => false);
        var before = backend.ReadFresh();
        // Keeps the rest of the state that was read, but sets the value to 1 and marks it as
        // defined.
        var desired = before with { Value = "1", Defined = true };
        backend.ValidateDesired(before, desired);
        // Only "prefer maximum" may be applied, and only a value the driver lists.
        Assert.Throws<NotSupportedException>(() => backend.ValidateDesired(before, before with { Value = "5", Defined = true }));
        backend.CompareWrite(before, desired);
        // A single Save stores 1 under the power setting id, and a fresh read then equals the
        // desired state.
        Assert.Equal((1u, 1), (drs.Saved[NvidiaPerGame.PowerId], drs.Saves));
        Assert.Equal(desired, backend.ReadFresh());
        // A value changed outside is never overwritten.
        Assert.Throws<GpuConflictException>(() => backend.CompareWrite(before, desired));
        // Rolling back from desired to before deletes the setting, since before was absent, and
        // leaves the store empty.
        backend.CompareWrite(desired, before);
        Assert.Empty(drs.Saved);
        // A backend created with the blocking predicate returning true refuses the write outright.
        Assert.Throws<NotSupportedException>(() => new NvidiaPerGameBackend(Game, NvidiaPerGame.PowerId, open, () => true).CompareWrite(before, desired));

        // A profile other games share gets no action.
        var shared = NvidiaPerGame.Probe(Game, NvidiaPerGame.PowerId, () => new FakeDrs(new DrsProfile("shared", 1, 2), [1]), () => false);
        Assert.Equal((NvidiaGameStatus.NoProfile, "NVIDIA_PROFILE_SHARED"), (shared.Status, shared.Reason));
    }

    [Fact]
    public void OperationJournalsCountAsPendingUntilFinal()
    {
        // The folder must not exist at the start, and asking for PendingCount must not create it.
        var folder = GpuOperationStore.Folder;
        Assert.False(Directory.Exists(folder));
        Assert.Equal(0, GpuOperationStore.PendingCount());
        Assert.False(Directory.Exists(folder));
        Directory.CreateDirectory(folder);
        try
        {
            var state = new GpuSettingState("1", true, "ctx");
            // Builds journals that differ only in their random id and their state string.
            GpuTransaction Journal(string s) => new(1, Guid.NewGuid().ToString("N"), "pc", "sid", "NVIDIA_PERGAME/game", s, state, state, "2026-01-01");
            var done = Journal("Restored");
            foreach (var journal in new[] { done, Journal("Applying") })
                File.WriteAllText(Path.Combine(folder, journal.Id + ".json"), JsonSerializer.Serialize(journal));
            // A file that cannot be parsed still counts as pending. History lists it by file name
            // as CriticalNeedsReview.
            File.WriteAllText(Path.Combine(folder, "broken.json"), "{");
            // Two are pending, Applying and the broken file, because Restored is final.
            Assert.Equal(2, GpuOperationStore.PendingCount());
            var history = GpuOperationStore.History();
            Assert.Contains(done.Id + " | NVIDIA_PERGAME/game | Restored | 2026-01-01", history);
            Assert.Contains("broken | CriticalNeedsReview", history);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void RecoveryOnlyConsentAllowsOnlyTheRollbackWrite()
    {
        // Both states share this context, so only the value differs between before and target.
        var context = "NVIDIA_GLOBAL_POWER_LOGICAL_V3|" + string.Concat(Enumerable.Repeat(new string('A', 64) + "|", 5)) + "1:1";
        GpuSettingState before = new("1", true, context), target = new("5", true, context);
        // RecoveryOnly consent still sets WriteAuthorized to true. The forward write, before to
        // target, is then refused with a message naming rollback.
        var consent = new PhysicalGpuTestConsent(Environment.MachineName, "sid", true, true, GlobalPowerConsent: true) { RecoveryOnly = true };
        var backend = new NvidiaGlobalPowerSettings(before, target, consent);
        Assert.True(backend.WriteAuthorized);
        // With risky features off, the forward write is refused before anything else runs.
        var forward = Assert.Throws<UnauthorizedAccessException>(() => backend.CompareWrite(before, target));
        Assert.Contains("rollback", forward.Message);
        // The rollback direction, target to before, also throws here, but its message does not
        // mention rollback.
        Assert.DoesNotContain("rollback", Record.Exception(() => backend.CompareWrite(target, before))!.Message);
    }

    [Fact]
    public void AmdPlansNeedACompleteConflictFreeSnapshot()
    {
        // A Chill snapshot in which every field was read. A field holding unread, or a missing
        // antiLagLevel field, makes it incomplete.
        const string chill = "AMD_ADLX_V1|pnp=PCI\\VEN_1002&DEV_73BF|setting=Chill|chillRange=40:144|boost=0|antiLagLevel=0|other=0";
        Assert.True(AmdDeviceSettings.CompleteConflictSnapshot(chill));
        Assert.False(AmdDeviceSettings.CompleteConflictSnapshot(chill.Replace("boost=0", "boost=unread")));
        Assert.False(AmdDeviceSettings.CompleteConflictSnapshot(chill.Replace("|antiLagLevel=0", "")));
        // Before and after share one context, so a plan changes only the value.
        PhysicalGpuPlan Plan(string setting, string context, string from, string to) =>
            new("AMD", "PCI\\VEN_1002&DEV_73BF", setting, "Radeon", "driver", new(from, true, context), new(to, true, context));
        // Turning Chill from 0 to 1 with range 40:144 and boost 0 is conservative. A lower bound
        // of 0, or boost 1 in the snapshot, makes the plan not conservative.
        Assert.True(PhysicalGpuValidation.ConservativePlan(Plan("Chill", chill, "0", "1")));
        Assert.False(PhysicalGpuValidation.ConservativePlan(Plan("Chill", chill.Replace("40:144", "0:144"), "0", "1")));
        Assert.False(PhysicalGpuValidation.ConservativePlan(Plan("Chill", chill.Replace("boost=0", "boost=1"), "0", "1")));
        var antiLag = chill.Replace("setting=Chill", "setting=AntiLag");
        // Anti-Lag may only go from 1 to 0, never from 0 to 1.
        Assert.True(PhysicalGpuValidation.ConservativePlan(Plan("AntiLag", antiLag, "1", "0")));
        Assert.False(PhysicalGpuValidation.ConservativePlan(Plan("AntiLag", antiLag, "0", "1")));
        // The constructor does not accept Boost as a setting name.
        Assert.Throws<NotSupportedException>(() => new AmdDeviceSettings("PCI\\VEN_1002", "Boost"));
        // Consent with only GpuWideConsent set leaves WriteAuthorized false for Chill.
        Assert.False(new AmdDeviceSettings("PCI\\VEN_1002", "Chill", new PhysicalGpuTestConsent("pc", "sid", true, true, GpuWideConsent: true)).WriteAuthorized);
    }

    [Fact]
    public void NvidiaReviewOffersThePowerCandidateOnlyLockedAndOnAc()
    {
        // Builds a read row whose setting info carries the given id and list of allowed values.
        GpuFeature Row(uint id, string value, uint[] values, GpuStage stage = GpuStage.Read) =>
            new("NVIDIA", "GeForce", "551.86", "NVAPI DRS", "x", stage, value, "", false, new NvidiaSettingInfo(id, 0, false, true, values, 0));
        // Every catalog setting reads 0, and the driver lists 0, 1 and 5 as allowed values.
        var rows = NvidiaSettingsCatalog.Settings.Select(s => Row(s.Id, "0", [0, 1, 5])).ToArray();
        // In Gaming mode on AC, the power row targets the maximum candidate but stays Locked and
        // cannot be applied. On battery it is ReadOnly, and in General mode it carries a different
        // reason.
        var power = NvidiaReview.Build(OptimizationMode.Gaming, "Ac", rows).Single(d => d.SettingId == NvidiaSettingsCatalog.Power);
        Assert.Equal(("NvMaximumCandidate", "Locked"), (power.TargetKey, power.StatusKey));
        Assert.False(power.CanApply);
        Assert.Equal("ReadOnly", NvidiaReview.Build(OptimizationMode.Gaming, "Battery", rows).Single(d => d.SettingId == NvidiaSettingsCatalog.Power).StatusKey);
        Assert.Equal("NvGeneralPower", NvidiaReview.Build(OptimizationMode.General, "Ac", rows).Single(d => d.SettingId == NvidiaSettingsCatalog.Power).ReasonKey);
        // A failed read of the power setting makes its status Unverified.
        var unread = rows.Select(r => r.Nvidia!.Id == NvidiaSettingsCatalog.Power ? r with { Stage = GpuStage.Failed } : r);
        Assert.Equal("Unverified", NvidiaReview.Build(OptimizationMode.Gaming, "Ac", unread).Single(d => d.SettingId == NvidiaSettingsCatalog.Power).StatusKey);
        // A row built without setting info, in the Unsupported stage, yields no decisions.
        Assert.Empty(NvidiaReview.Build(OptimizationMode.Gaming, "Ac", [new GpuFeature("NVIDIA", "None", "—", "NVAPI DRS", "Device", GpuStage.Unsupported, null, "")]));
    }
}
