/*
 * Reads and writes one NVIDIA driver setting, the global power value, through a native DRS session
 * wrapped by the nested Drs class, and allows only a swap between 1 and 5. Every Drs.Read hashes
 * the profile identity, each enumerated global setting and a private export of the database, and
 * stores an encrypted copy of that export keyed by its hash. Probe stages the swap in a session it
 * never saves and builds a context string recording those hashes; Pair, ValidateSnapshot and
 * CompareWrite then accept a write or rollback only while a fresh read still matches that context.
 * Each write path stages its change, rereads through a second session and only then calls
 * Drs.Save, so an outside commit aborts it. RecoverSavedTest uses saved run files and the
 * encrypted backup to put the original value back, and the User* methods offer a simpler
 * string-encoded read and write.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PCOptimizer;
/// <summary>
/// Instances built without an approved pair can only read; CompareWrite needs both approved states
/// and a consent object, as checked in WriteAuthorized.
/// </summary>
internal sealed class NvidiaGlobalPowerSettings : IGpuSettingBackend {
    /// <summary>
    /// Target and BackendId are compared against the saved request plan and the recovery journal,
    /// so changing either string makes existing saved runs fail their scope checks.
    /// </summary>
    internal const string Target = "NVAPI_CURRENT_GLOBAL_POWER", BackendId = "NVIDIA_GLOBAL_POWER/1057EB71",
        Setting = "GlobalPower";

    /// <summary>
    /// When both are set, every read goes through ValidateSnapshot against this pair, and
    /// CompareWrite accepts only before→target (apply) or target→before (rollback).
    /// </summary>
    private readonly GpuSettingState? approvedBefore; private readonly GpuSettingState? approvedTarget;
    private readonly PhysicalGpuTestConsent? consent;

    public NvidiaGlobalPowerSettings(GpuSettingState? approvedBefore = null,
        GpuSettingState? approvedTarget = null, PhysicalGpuTestConsent? permit = null) {
        this.approvedBefore = approvedBefore; this.approvedTarget = approvedTarget; consent = permit;
    }

    internal static bool NewGlobalTestsEnabled => true;
    public string Identity => BackendId;
    /// <summary>
    /// Beyond the feature gate, this requires explicit and global-power consent, a dedicated or
    /// authorized host, both approved states defined, and a before context in the logical V3 form.
    /// A V2-context approval can therefore be read and validated but never written.
    /// </summary>
    public bool WriteAuthorized {
        get {
            // RecoveryOnly consent allows writes even with RiskyFeatures disabled; CompareWrite then
            // takes only the rollback direction. Every other condition still applies.
            if (!(RiskyFeatures.Enabled || consent?.RecoveryOnly == true) || !NewGlobalTestsEnabled ||
                consent is not { ExplicitConsent: true, GlobalPowerConsent: true } ||
                !consent.DedicatedPhysicalTestHost && !consent.AuthorizedCurrentHostTest ||
                approvedBefore is not { Defined: true } || approvedTarget is not { Defined: true } ||
                !LogicalContext(approvedBefore.Context)) return false;
            // The last gate is Pair itself: equal valid contexts and a 1/5 value swap.
            return Pair(approvedBefore, approvedTarget);
        }
    }

    /// <summary>
    /// Matches the context Probe builds: five 64-character uppercase hex hashes, then a
    /// "settings:enumerated" pair of 1–999 each with no leading zero, for example "…|42:42".
    /// Uppercase matters because Hash emits Convert.ToHexString output. The one-second timeout
    /// bounds matching time.
    /// </summary>
    internal static bool LogicalContext(string value) => Regex.IsMatch(value,
        @"^NVIDIA_GLOBAL_POWER_LOGICAL_V3\|(?:[A-F0-9]{64}\|){5}[1-9][0-9]{0,2}:[1-9][0-9]{0,2}$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Accepts the three-hash V2 form or V3. The V1 context that Drs.Read stamps on raw states
    /// matches neither, so an unbound state never passes Pair.
    /// </summary>
    internal static bool ContextValid(string value) => Regex.IsMatch(value,
        @"^NVIDIA_GLOBAL_POWER_V2\|[A-F0-9]{64}\|[A-F0-9]{64}\|[A-F0-9]{64}$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)) || LogicalContext(value);
    /// <summary>
    /// Both states must carry the same valid context and swap 1 and 5 in either direction; any
    /// other value, including "none", is rejected.
    /// </summary>
    internal static bool Pair(GpuSettingState before, GpuSettingState target) => before.Supported && target.Supported &&
        before.Context == target.Context && ContextValid(before.Context) && target.Defined &&
        ((before.Value == "1" && target.Value == "5") || (before.Value == "5" && target.Value == "1"));
    /// <summary>
    /// Opens a fresh Drs session for each call, and that read also writes an encrypted export
    /// backup.
    /// </summary>
    public GpuSettingState ReadFresh() => Bound(Snapshot());
    /// <summary>
    /// Without an approved pair, the raw state carrying Read's V1 context is returned. With one,
    /// the state is rebound to the approved context or an exception is thrown.
    /// </summary>
    private GpuSettingState Bound(GlobalPowerSnapshot snapshot) => approvedBefore is null || approvedTarget is null
        ? snapshot.State : ValidateSnapshot(snapshot, approvedBefore, approvedTarget);
    /// <summary>
    /// Copies the approved context onto the current state so that record equality with before or
    /// target compares value, definition and context together.
    /// </summary>
    internal static GpuSettingState ValidateSnapshot(GlobalPowerSnapshot snapshot, GpuSettingState before, GpuSettingState target) {
        if (!Pair(before, target) || !snapshot.EncryptedBackupVerified)
            throw new InvalidDataException("Invalid global power approval or backup");
        // For V3, parts holds [1] profile identity, [2] hash of the settings other than power, [3]
        // original database hash, [4] all-settings hash at the original value, [5] all-settings
        // hash at the staged value and [6] the counts. For V2, [1] is the profile identity and [2]
        // and [3] are the database hashes for before and target.
        var parts = before.Context.Split('|');
        var current = snapshot.State with { Context = before.Context };
        // The logical form does not compare the database hash. It checks profile, other-settings
        // hash and counts, then picks the all-settings hash by which state matches: parts[4] at
        // the original value, parts[5] at the target value. A value matching neither throws.
        if (LogicalContext(before.Context)) {
            if (!before.Defined || !target.Defined ||
                snapshot.ProfileIdentity != parts[1] || snapshot.OtherSettingsSha256 != parts[2] ||
                snapshot.SettingCount + ":" + snapshot.EnumeratedSettings != parts[6] ||
                (current != before && current != target) || snapshot.AllSettingsSha256 !=
                (current == before ? parts[4] : parts[5])) throw new GpuConflictException(
                    "Logical NVIDIA value/origin/profile/public setting scope changed");
            return current;
        }
        // Example: current equals target, so expected is parts[3] and the live database hash must
        // equal it. A state matching neither leaves expected null and throws below.
        string? expected = current == before ? parts[2] : current == target ? parts[3] : null;
        // Identical before and target hashes are rejected because the database hash could then not
        // tell the two states apart.
        if (parts[2] == parts[3] || snapshot.ProfileIdentity != parts[1] || expected is null ||
            snapshot.DatabaseSha256 != expected) throw new GpuConflictException(
                "DRS database, profile identity, value or definition changed; external state preserved");
        return current;
    }
    internal GlobalPowerSnapshot Snapshot() { using var drs = new Drs(); return drs.Read(); }
    internal static object InventoryDiagnostic() { using var drs = new Drs(); return drs.Diagnose(); }
    /// <summary>
    /// Exports from two independent sessions and reports whether the bytes are identical. The
    /// comparison runs in fixed time, and both buffers are wiped even if building the result
    /// throws.
    /// </summary>
    internal static object ExportDiagnostic() {
        using var first = new Drs(); byte[] one = first.Export();
        using var second = new Drs(); byte[] two = second.Export();
        try {
            return new {
                length = one.Length, first = Convert.ToHexString(SHA256.HashData(one)),
                second = Convert.ToHexString(SHA256.HashData(two)),
                identical = CryptographicOperations.FixedTimeEquals(one, two), xmlCanonical = 0
            };
        } finally { CryptographicOperations.ZeroMemory(one); CryptographicOperations.ZeroMemory(two); }
    }
    /// <summary>
    /// Confirms the saved request belongs to this run, machine and user and holds a valid 1/5
    /// global pair. It then stages the original value in a session that is never saved and reports
    /// hashes before and after the staged change.
    /// </summary>
    internal static object RecoveryPreview(string runId) {
        PhysicalRequest request = PhysicalGpuValidation.Load<PhysicalRequest>(
            Path.Combine(PhysicalGpuValidation.RunFolder(runId), "request.json"));
        if (request.RunId != runId || !request.GlobalPowerConsent ||
            request.Machine != Environment.MachineName || request.Sid != Engine.Sid() ||
            request.Plan.Target != Target || !Pair(request.Plan.Before, request.Plan.Desired))
            throw new UnauthorizedAccessException("Saved global recovery scope mismatch");
        using var drs = new Drs(); var snapshot = drs.Read();
        // Pair has already limited Before.Value to "1" or "5", so this Parse cannot fail; the
        // change is discarded when drs is disposed.
        drs.Set(uint.Parse(request.Plan.Before.Value, CultureInfo.InvariantCulture));
        var current = drs.Read();
        return new {
            originalValue = snapshot.State.Value, originalDefined = snapshot.State.Defined,
            originalDrsSha256 = snapshot.DatabaseSha256,
            originalOtherSettingsSha256 = request.Plan.Before.Context.Split('|')[2],
            previewDrsSha256 = current.DatabaseSha256,
            previewValue = current.State.Value, previewDefined = current.State.Defined,
            previewAllSettingsSha256 = current.AllSettingsSha256,
            acceptedOtherSettingsSha256 = snapshot.OtherSettingsSha256, recoveryPayloadChanges = 0
        };
    }
    /// <summary>
    /// Restores the pre-test value from a saved run in this order: host lock, request scope,
    /// per-run operations lock, single journal, editor check, encrypted backup, proof, one guarded
    /// write, then an independent verification read before any run files are rewritten.
    /// </summary>
    internal static object RecoverSavedTest(string runId, bool hostLockHeld = false) {
        PackageSafety.RequireUnpackaged(); CleanupExecutionContext.RequireSupported();
        // When the caller already holds host.lock, hostLock is null; using on null is allowed.
        // Otherwise FileShare.None excludes other runs for the whole recovery.
        using var hostLock = hostLockHeld ? null : new FileStream(Path.Combine(PhysicalGpuValidation.Root, "host.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string folder = PhysicalGpuValidation.RunFolder(runId);
        PhysicalRequest request = PhysicalGpuValidation.Load<PhysicalRequest>(Path.Combine(folder, "request.json"));
        if (request.RunId != runId || request.Machine != Environment.MachineName ||
            request.Sid != Engine.Sid() || !request.GlobalPowerConsent ||
            request.Plan.Target != Target || request.Plan.Setting != Setting ||
            !Pair(request.Plan.Before, request.Plan.Desired))
            throw new UnauthorizedAccessException("Original saved global test scope required");
        var transactions = Path.Combine(folder, "Transactions");
        // FileShare.None on operations.lock keeps other processes out of this run's transactions
        // until the method returns.
        using var locked = new FileStream(Path.Combine(transactions, "operations.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // Anything other than exactly one journal stops recovery, because that single journal
        // defines the owned before/desired pair.
        string[] journals = Directory.GetFiles(transactions, "*.json"); if (journals.Length != 1)
            throw new InvalidDataException("Only one owned global recovery transaction allowed");
        var transaction = PhysicalGpuValidation.Load<GpuTransaction>(journals[0]);
        if (transaction.Backend != BackendId || transaction.Before != request.Plan.Before ||
            transaction.Desired != request.Plan.Desired || transaction.Machine != request.Machine ||
            transaction.Sid != request.Sid) throw new InvalidDataException("Owned recovery journal mismatch");
        if (NvidiaGlobalPowerSettings.EditorRunning())
            throw new GpuConflictException("Settings editor running; recovery not attempted");
        var parts = request.Plan.Before.Context.Split('|');
        bool logicalContext = LogicalContext(request.Plan.Before.Context);
        // backupHash is the original database hash: context field 3 in V3, field 2 in V2.
        string backupHash = parts[logicalContext ? 3 : 2];
        // Decrypting and hash-checking the backup proves that the stored original is present and
        // intact. The plaintext is not used further, so it is wiped at once.
        CryptographicOperations.ZeroMemory(Drs.ReadEncrypted(backupHash));
        // For V3 the proof is rebuilt from the approved context. For V2 it must come from the
        // saved proof file. Either way it is cross-checked against the journal below.
        GlobalPowerRecoveryProof proof = logicalContext
            ? new GlobalPowerRecoveryProof(
                runId, request.Machine, request.Sid, transaction.Before.Value, transaction.Before.Defined,
                backupHash, parts[1], parts[4], parts[2], false)
            : PhysicalGpuValidation.Load<GlobalPowerRecoveryProof>(
                Path.Combine(folder, "global-power-original-proof.json"));
        if (proof.RunId != runId || proof.Machine != request.Machine || proof.Sid != request.Sid ||
            proof.OriginalValue != transaction.Before.Value || proof.OriginalDefined != transaction.Before.Defined ||
            proof.DatabaseSha256 != backupHash || proof.ProfileIdentity != transaction.Before.Context.Split('|')[1])
            throw new InvalidDataException("Saved original proof differs from owned transaction");
        using var drs = new Drs();
        var snapshot = drs.Read();
        // originalCandidate means the live value and definition already equal the pre-test state;
        // then no write happens and only verification runs.
        bool originalCandidate = snapshot.State.Value == transaction.Before.Value &&
            snapshot.State.Defined == transaction.Before.Defined;
        // A value that is neither the original nor the tested target was set by someone else and
        // is left untouched.
        if (!originalCandidate && (snapshot.State.Value != transaction.Desired.Value ||
            snapshot.State.Defined != transaction.Desired.Defined)) throw new GpuConflictException("External power value preserved");
        if (snapshot.ProfileIdentity != proof.ProfileIdentity || snapshot.OtherSettingsSha256 != proof.OtherPublicSettingsSha256)
            throw new GpuConflictException("External public global settings/profile changed; recovery blocked");
        bool restoreCommitted = false;
        // Undo uses Set or Delete depending on whether the original was explicit. The result must
        // reproduce the proof's value, definition and all-settings hash before anything is saved.
        if (!originalCandidate) {
            if (transaction.Before.Defined) drs.Set(uint.Parse(transaction.Before.Value, CultureInfo.InvariantCulture));
            else drs.Delete();
            var counterfactual = drs.Read();
            if (counterfactual.State.Value != proof.OriginalValue ||
                counterfactual.State.Defined != proof.OriginalDefined ||
                counterfactual.AllSettingsSha256 != proof.AllPublicSettingsSha256)
                throw new GpuConflictException("Counterfactual single-setting undo differs from encrypted original public settings");
            // A second session must still see the database hash read at the start. A mismatch
            // means another writer committed in the meantime, so the staged undo is dropped.
            using (var stableTarget = new Drs()) if (stableTarget.Read().DatabaseSha256 != snapshot.DatabaseSha256)
                throw new GpuConflictException("DRS changed before restore commit");
            drs.Save(); restoreCommitted = true;
        }
        // Verification uses a session separate from the writer, so the check does not depend on
        // the writing session's own view.
        var restored = new Drs();
        try {
            var final = restored.Read();
            if (final.State.Value != proof.OriginalValue || final.State.Defined != proof.OriginalDefined ||
                final.AllSettingsSha256 != proof.AllPublicSettingsSha256 || final.ProfileIdentity != proof.ProfileIdentity)
                throw new GpuCriticalException("Owned original power/public setting restore not verified");
            // The journal is copied under a unique name before being overwritten as Restored,
            // which keeps the pre-recovery record.
            PhysicalGpuValidation.Save(Path.Combine(folder, $"before-recovery-{Guid.NewGuid():N}.json"), transaction);
            PhysicalGpuValidation.Save(journals[0],
                transaction with { State = "Restored", Detail = "Recovery only: original single power value/definition and enumerable global settings verified; whole opaque DRS export acceptance remains UNVERIFIED",
                WriteOwnershipUncertain = false });
            var result = new PhysicalResult(runId, "PHYSICAL_GPU", "RecoveredOriginalVerified", false, false, true, true, transaction.Id,
                "Recovery only, not physical acceptance PASS. Original power value/definition and enumerable global settings match encrypted original; opaque export byte identity remains unverified.",
                null, transaction.Before);
            string resultPath = Path.Combine(folder, "result.json");
            // An earlier result.json is kept under a unique name before the recovery result
            // replaces it.
            if (File.Exists(resultPath)) File.Copy(resultPath, Path.Combine(folder, $"result-before-recovery-{Guid.NewGuid():N}.json"));
            PhysicalGpuValidation.Save(resultPath, result); PhysicalGpuValidation.WriteReport(request, result);
            // encryptedBackupReadback is true only when the live export hash equals the original
            // backup hash. Success does not require this; the value and setting hashes gate it.
            return new { status = "RECOVERED_ORIGINAL_SINGLE_SETTING_NOT_FULL_ACCEPTANCE", runId,
                restoredValue = final.State.Value, restoredDefined = final.State.Defined,
                publicSettingsVerified = true, encryptedBackupReadback = final.DatabaseSha256 == backupHash,
                opaqueDrsExportByteIdentity = "UNVERIFIED", restoreCommitted,
                beforeTestImportVerified = proof.ImportedBeforeTestEvidence, booleanReported = false,
                tcc = false, revert = false };
        } finally { restored?.Dispose(); }
    }
    /// <summary>
    /// Checks a proposed change without writing: the pair rule, a fresh bound read equal to
    /// current, and both 1 and 5 advertised by the driver.
    /// </summary>
    public void ValidateDesired(GpuSettingState current, GpuSettingState desired) {
        if (!Pair(current, desired)) throw new NotSupportedException(
            "Only supported 1/5 global power test pair; no other setting or value");
        using var drs = new Drs(); var snapshot = drs.Read();
        if (Bound(snapshot) != current) throw new GpuConflictException("Global NVIDIA preview changed");
        if (!snapshot.Values.Contains(1u) || !snapshot.Values.Contains(5u))
            throw new NotSupportedException("Power pair not advertised by driver");
    }
    /// <summary>
    /// Every gate runs before Drs.Save: authorization, consent demand, direction, context, host
    /// eligibility for apply, editor closed, fresh bound read, value check, staged preview, an
    /// independent session showing the database unchanged, and a last editor check.
    /// </summary>
    public void CompareWrite(GpuSettingState expected, GpuSettingState desired) {
        if (!WriteAuthorized) throw new UnauthorizedAccessException("Explicit current-global power validation scope required");
        // A recovery-only consent passes the feature gate for the reverse write alone.
        if (consent!.RecoveryOnly && !RiskyFeatures.Enabled && !(expected == approvedTarget && desired == approvedBefore))
            throw new UnauthorizedAccessException("Recovery-only consent allows only the rollback write");
        consent.Demand();
        // Record equality decides direction, so expected and desired must equal the approved
        // states exactly, context included.
        bool applying = expected == approvedBefore && desired == approvedTarget;
        bool restoring = expected == approvedTarget && desired == approvedBefore;
        if (!applying && !restoring) throw new UnauthorizedAccessException("Write differs from approved single setting/rollback pair");
         if (!ContextValid(expected.Context) || expected.Context != desired.Context)
             throw new GpuConflictException("Global power scope mismatch");
        // Host eligibility is demanded only when applying, so a rollback can still run on a host
        // that no longer qualifies.
        if (applying && !PhysicalGpuValidation.EligibleHost(out string reason))
            throw new InvalidOperationException(reason);
        if (EditorRunning()) throw new GpuConflictException("NVIDIA settings editor running; external state preserved");
        using var drs = new Drs(); var before = drs.Read();
        if (Bound(before) != expected) throw new GpuConflictException("NVIDIA global value, definition, profile or other settings changed");
        // NumberStyles.None rejects signs and whitespace, so only plain digits parse. The value
        // must be 1 or 5 and appear in the advertised list from this same read.
        if (!uint.TryParse(desired.Value, NumberStyles.None, CultureInfo.InvariantCulture, out uint value) ||
            !(value is 1 or 5) || !before.Values.Contains(value)) throw new NotSupportedException("Restore/apply value unsupported");
        // Only the session changes here; nothing is committed until Save below.
        if (desired.Defined) drs.Set(value); else drs.Delete();
        var preview = drs.Read();
        // The staged read must bind to exactly the desired state, so an edit that also moved other
        // settings or the profile is rejected.
        if (Bound(preview) != desired) throw new GpuConflictException("Session-local candidate database differs from approved target");
        // A separate session rereads the database. If its hash differs from the first read,
        // another process committed in between and this write is abandoned.
        using (var stable = new Drs()) {
            var again = stable.Read();
            if (Bound(again) != expected || again.DatabaseSha256 != before.DatabaseSha256)
                throw new GpuConflictException("External DRS database changed before commit");
        }
        // Checked again just before committing, because the editor may have started during the
        // staged checks.
        if (EditorRunning()) throw new GpuConflictException("Settings editor opened before commit");
        drs.Save();
    }
    /// <summary>
    /// Returns "value|explicit" or "value|inherited", and "none|inherited" when the setting is
    /// absent. Throws when no adapter matches the vendor filter.
    /// </summary>
    internal static string UserState() {
        if (GpuAdapters.Devices("VEN_10DE").Length == 0) throw new NotSupportedException("NVIDIA_ABSENT");
        using var drs = new Drs(); return UserEncode(drs.Read(allowMissing: true));
    }
    /// <summary>
    /// An explicit value is deleted without Save, so this reports what the inherited state would
    /// read as in this session. A value already inherited is read as it is.
    /// </summary>
    internal static string UserInheritedState() {
        // Both reads allow a missing setting, so an absent value reports as "none|inherited".
        using var drs = new Drs(); if (drs.Read(allowMissing: true).State.Defined) drs.Delete(); return UserEncode(drs.Read(allowMissing: true));
    }
    private static string UserEncode(GlobalPowerSnapshot snapshot) =>
        snapshot.State.Value + "|" + (snapshot.State.Defined ? "explicit" : "inherited");
    /// <summary>
    /// Only "1|explicit" counts as applying and needs the risky-feature switch and accepted
    /// agreement. Every other target, including a return to inherited, skips those two checks.
    /// </summary>
    internal static bool IsApply(string desired) => desired == "1|explicit";
    /// <summary>
    /// Compare-and-set on UserState encodings: the live encoding must equal expected, the staged
    /// and post-save reads must equal desired, and the profile identity and other-settings hash
    /// must not change.
    /// </summary>
    internal static void UserWrite(string expected, string desired) {
        if (IsApply(desired)) { RiskyFeatures.Require("global-power-write"); UserAgreement.RequireAccepted(); }
        PackageSafety.RequireUnpackaged(); CleanupExecutionContext.RequireSupported();
        // Both strings must pass GamingSettings.NvidiaState and must differ, so a no-op write is
        // refused.
        if (!GamingSettings.NvidiaState(expected) || !GamingSettings.NvidiaState(desired) || expected == desired)
            throw new NotSupportedException("NVIDIA_POWER_VALUE");
        if (EditorRunning()) throw new PlanPreconditionException("NVIDIA_EDITOR_RUNNING");
        using var drs = new Drs();
        var before = drs.Read(allowMissing: true);
        if (UserEncode(before) != expected) throw new PlanPreconditionException("NVIDIA_POWER_CHANGED");
        // An "inherited" suffix deletes the explicit value. Any other suffix sets the number in
        // parts[0].
        var parts = desired.Split('|');
        if (parts[1] == "inherited") drs.Delete();
        else {
            uint value = uint.Parse(parts[0], CultureInfo.InvariantCulture);
            if (!before.Values.Contains(value)) throw new NotSupportedException("NVIDIA_POWER_NOT_ADVERTISED");
            drs.Set(value);
        }
        var preview = drs.Read(allowMissing: true);
        if (UserEncode(preview) != desired || preview.ProfileIdentity != before.ProfileIdentity ||
            preview.OtherSettingsSha256 != before.OtherSettingsSha256)
            throw new GpuConflictException("NVIDIA_POWER_PREVIEW");
        // This is the same independent-session check as in CompareWrite: a changed database hash
        // means another writer committed first.
        using (var stable = new Drs()) {
            if (stable.Read(allowMissing: true).DatabaseSha256 != before.DatabaseSha256)
                throw new GpuConflictException("NVIDIA_PROFILE_CHANGED");
        }
        if (EditorRunning()) throw new GpuConflictException("NVIDIA_EDITOR_OPENED");
        drs.Save();
        // A new session rereads after Save. A mismatch throws IOException even though the change
        // is already committed.
        using var verification = new Drs();
        var after = verification.Read(allowMissing: true);
        if (UserEncode(after) != desired || after.ProfileIdentity != before.ProfileIdentity ||
            after.OtherSettingsSha256 != before.OtherSettingsSha256)
            throw new IOException("NVIDIA_POWER_READBACK");
    }
    /// <summary>
    /// Returns true if any process name matches a listed editor name, ignoring case. A process that
    /// exits while being inspected counts as not running, and each Process object is disposed.
    /// </summary>
    internal static bool EditorRunning() => Process.GetProcesses().Any(process => {
        try { return new[] { "nvcplui", "NVIDIAApp", "NVIDIA App" }.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase); }
        catch (InvalidOperationException) { return false; }
        finally { process.Dispose(); }
    });
    /// <summary>
    /// Returns the one testable item with bilingual notes, or only notes when host, editor or
    /// hardware rule out a test. The staged value lives in a session that is disposed without Save.
    /// </summary>
    internal static PhysicalProbe Probe() {
        if (!NewGlobalTestsEnabled)
            return new([], ["GLOBAL_POWER_ACCEPTANCE_FAILED: post-commit DRS export identity did not match the session preview; new tests disabled. Original single-setting recovery remains available. / Genel güç kabulü başarısız: kaydetme sonrası DRS görüntüsü önizlemeyle eşleşmedi. Yeni testler kapalı; önceki işlemin geri alması korunur."]);
        if (!PhysicalGpuValidation.EligibleHost(out string reason)) return new([], [reason]);
        if (EditorRunning()) return new([], ["NVIDIA settings editor is running / NVIDIA ayar uygulaması açık; test yapılmadı"], true);
        var hardware = GpuAdapters.Devices("VEN_10DE"); if (hardware.Length == 0)
            return new([], ["NVIDIA hardware absent / NVIDIA GPU yok"], true);
        using var drs = new Drs(); var original = drs.Read();
        // Only an explicit 1 or 5 with both values advertised can be probed. Anything else throws
        // rather than returning a note.
        if (!original.State.Defined || original.State.Value is not ("1" or "5")
            || !original.Values.Contains(1u) || !original.Values.Contains(5u))
            throw new NotSupportedException("Only the explicit advertised maximum/optimal pair is accepted; inherited writes remain unsupported");
        // The staged value is the opposite of the original: 1 stages 5, and 5 stages 1.
        uint preview = original.State.Value == "1" ? 5u : 1u;
        drs.Set(preview);
        var staged = drs.Read();
        // The staged read must change the value and the database hash while leaving profile and
        // other settings alone, which shows the edit touched only this setting.
        if (staged.ProfileIdentity != original.ProfileIdentity || staged.OtherSettingsSha256 != original.OtherSettingsSha256 ||
            staged.State.Value != preview.ToString(CultureInfo.InvariantCulture) || !staged.State.Defined ||
            staged.DatabaseSha256 == original.DatabaseSha256)
            throw new NotSupportedException("Session-local single-setting preview not proven");
        // A second session must still see the original database hash, showing that the staged
        // change stayed in the first session.
        using (var stable = new Drs()) {
            if (stable.Read().DatabaseSha256 != original.DatabaseSha256)
                throw new GpuConflictException("DRS database changed during uncommitted preview");
        }
        // The field order is what ValidateSnapshot and RecoverSavedTest index: profile, other
        // settings, original database, all settings at original, all settings staged, then
        // "numSettings:enumerated".
        string counterfactual = "NVIDIA_GLOBAL_POWER_LOGICAL_V3|" +
            original.ProfileIdentity + "|" + original.OtherSettingsSha256 + "|" + original.DatabaseSha256 + "|" +
            original.AllSettingsSha256 + "|" + staged.AllSettingsSha256 + "|" + original.SettingCount + ":" + original.EnumeratedSettings;
        // Both states share one context, which satisfies Pair's equal-context rule.
        var before = original.State with { Context = counterfactual };
        var after = staged.State with { Context = counterfactual };
        return new([new("NVIDIA", Target, Setting, string.Join(" + ", hardware.Select(item => item.Caption)),
            hardware[0].Driver, before, after)],
            ["Current global power scope only; temporarily changes 1/5 then restores original. No game or FPS test. / Yalnız etkin genel güç tercihi; geçici 1/5 değişimi ve orijinale dönüş. Oyun/FPS testi yok."], true);
    }

    /// <summary>
    /// Owns one native session and the global profile handle; use it with using. Set and Delete
    /// affect only this session until Save, and Dispose releases the session, the opening call and
    /// the library.
    /// </summary>
    private sealed class Drs : IDisposable {
        private readonly SignedDriverLibrary library = new("nvapi64.dll", "NVIDIA");
        private readonly Query query;
        private IntPtr session, profile;
        /// <summary>
        /// Set only after the opening call succeeds, so Dispose issues the closing call only in
        /// that case.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Steps run in order: resolve the query export, the opening call, create the session, a
        /// call on that session, then get the profile. On any failure Dispose releases what was
        /// acquired and the exception is rethrown.
        /// </summary>
        internal Drs() {
            try {
                query = library.Export<Query>("nvapi_QueryInterface");
                Check(Bind<NoArgs>(0x0150E828)());
                initialized = true;
                Check(Bind<Create>(0x0694D52E)(out session));
                Check(Bind<Session>(0x375DBD6B)(session));
                Check(Bind<Profile>(0x617BFF9F)(session, out profile));
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Resolves the function pointer through the query export on each call. A zero pointer
        /// throws NotSupportedException naming the id in hex.
        /// </summary>
        private T Bind<T>(uint id) where T : Delegate {
            var pointer = query(id); if (pointer == IntPtr.Zero) throw new NotSupportedException("NVAPI interface " + id.ToString("X8")); return Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }
        private static void Check(int code) { if (code != 0) throw new IOException("NVAPI=" + code); }
        /// <summary>
        /// Allocates zeroed unmanaged memory and writes the byte count, with 0x00010000 set, into
        /// the first 32 bits. Callers must free it with Marshal.FreeHGlobal.
        /// </summary>
        private static IntPtr Buffer(int bytes) { var pointer = Marshal.AllocHGlobal(bytes); Marshal.Copy(new byte[bytes], 0, pointer, bytes); Marshal.WriteInt32(pointer, bytes | 0x00010000); return pointer; }
        private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
        private static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));
        /// <summary>
        /// Steps: profile info and identity; the power value, or its absence when allowMissing and
        /// the status is not-found; the full global setting inventory hashed by id; the advertised
        /// values; and a database export that is hashed and stored encrypted before the snapshot is
        /// returned.
        /// </summary>
        internal GlobalPowerSnapshot Read(bool allowMissing = false) {
            IntPtr profileInfo = Buffer(4116); IntPtr value = Buffer(12320); IntPtr availableValues = Buffer(414112); IntPtr enumerationBuffer = IntPtr.Zero;
            try {
                Check(Bind<Info>(0x61CD6FD6)(session, profile, profileInfo));
                uint version = (uint)Marshal.ReadInt32(profileInfo, 4100); int baseFlags = Marshal.ReadInt32(profileInfo, 4108),
                    numSettings = Marshal.ReadInt32(profileInfo, 4112);
                // The 1–512 bound also caps the enumeration buffer below at 512 × 12320 =
                // 6,307,840 bytes.
                if ((version & 1) == 0 || baseFlags != 0 || numSettings is < 1 or > 512)
                    throw new NotSupportedException("Global profile identity/inventory not supported");
                string name = Marshal.PtrToStringUni(IntPtr.Add(profileInfo, 4), 2048)!.TrimEnd('\0');
                var driverBranch = new StringBuilder(64); Check(Bind<Driver>(0x2926AAAD)(out uint driverVersion, driverBranch));
                // The identity combines the name hash, version, the int at offset 4104, and the
                // driver version and branch, so a driver update changes it and fails later
                // identity checks.
                string profileIdentity = Hash(Hash(name) + "|" + version + "|" + Marshal.ReadInt32(profileInfo, 4104) + "|" +
                    driverVersion + "|" + driverBranch);
                // A not-found status means absent only with allowMissing; otherwise Check throws.
                // When absent, the value buffer is neither validated nor read.
                int result = Bind<Get>(0x73BF8338)(session, profile, NvidiaSettingsCatalog.Power, value); bool absent = allowMissing && result == NvidiaGameSettings.StatusSettingNotFound; if (!absent) Check(result);
                int settingFlags = Marshal.ReadInt32(value, 4108), location = Marshal.ReadInt32(value, 4112);
                if (!absent && (Marshal.ReadInt32(value, 4104) != 0 || settingFlags is < 0 or > 3 || (uint)location > 1))
                    throw new NotSupportedException("Global power type/origin unavailable");
                // Example: 40 settings allocate 40 × 12320 = 492,800 bytes. Each entry gets a
                // first word and two fields set to 4096 before the native call fills it.
                int allLength = numSettings * 12320; enumerationBuffer = Marshal.AllocHGlobal(allLength);
                Marshal.Copy(new byte[allLength], 0, enumerationBuffer, allLength);
                for (int i = 0; i < numSettings; i++) {
                    Marshal.WriteInt32(enumerationBuffer, i * 12320, 0x00013020);
                    Marshal.WriteInt32(enumerationBuffer, i * 12320 + 4120, 4096);
                    Marshal.WriteInt32(enumerationBuffer, i * 12320 + 8220, 4096);
                }
                // total goes in as capacity and comes back as the count written. A larger value is
                // refused because entries past the buffer cannot be read.
                uint total = (uint)numSettings; Check(Bind<Enumerate>(0xAE3039DA)(session, profile, 0, ref total, enumerationBuffer));
                if (total > (uint)numSettings) throw new NotSupportedException("Current-global inventory exceeded allocation");
                // Keys sort numerically, so the hashes below do not depend on the order the driver
                // returns settings. A repeated id throws.
                var inventory = new SortedDictionary<uint, string>();
                for (int i = 0; i < (int)total; i++) {
                    IntPtr structure = IntPtr.Add(enumerationBuffer, i * 12320);
                    uint id = (uint)Marshal.ReadInt32(structure, 4100); var bytes = new byte[12320];
                    Marshal.Copy(structure, bytes, 0, bytes.Length);
                    if (!inventory.TryAdd(id, Hash(bytes))) throw new InvalidDataException("Duplicate global setting");
                }
                // Each entry's raw bytes are hashed whole, so a power change moves allSettings but
                // not otherSettings. Example: settings 00000010 and 00000020 plus power give
                // otherSettings over "00000010:h1|00000020:h2", while allSettings also includes
                // power's id:hash at its sorted place.
                string otherSettings = Hash(string.Join('|', inventory.Where(pair => pair.Key != NvidiaSettingsCatalog.Power)
                    .Select(pair => pair.Key.ToString("X8", CultureInfo.InvariantCulture) + ":" + pair.Value)));
                string allSettings = Hash(string.Join('|', inventory.Select(pair => pair.Key.ToString("X8", CultureInfo.InvariantCulture) + ":" + pair.Value)));
                // Passed in as 100 and updated by the call before ParseValues uses it.
                uint values = 100;
                Check(Bind<Available>(0x2EC39F90)(NvidiaSettingsCatalog.Power, ref values, availableValues));
                uint[] advertised = NvidiaSettingsCatalog.ParseValues(availableValues, values);
                string context = "NVIDIA_GLOBAL_POWER_V1|" + profileIdentity + "|" + otherSettings;
                // The plaintext export is wiped even if storing fails. A store failure fails the
                // whole read, so no snapshot is returned without its encrypted backup.
                byte[] encodedDatabase = Export();
                string databaseHash;
                try { databaseHash = Hash(encodedDatabase); StoreEncrypted(encodedDatabase, databaseHash); }
                finally { CryptographicOperations.ZeroMemory(encodedDatabase); }
                GpuSettingState state;
                // The value comes from offset 8220, where Set writes, and
                // NvidiaSettingsCatalog.Explicit decides from flags and location whether it counts
                // as explicit.
                if (!absent) {
                    uint current = (uint)Marshal.ReadInt32(value, 8220);
                    state = new(current.ToString(CultureInfo.InvariantCulture), NvidiaSettingsCatalog.Explicit(settingFlags, location), context, true);
                }
                else state = new("none", false, context, true);
                return new(state, allSettings, otherSettings, numSettings, profileIdentity, advertised,
                    driverVersion + " / " + driverBranch, databaseHash, (int)total, true);
            } finally {
                // enumerationBuffer stays zero until allocated, so the zero check skips it after
                // an early failure.
                IntPtr[] disposable = [profileInfo, value, availableValues, enumerationBuffer];
                foreach (var item in disposable) if (item != IntPtr.Zero) Marshal.FreeHGlobal(item);
            }
        }
        /// <summary>
        /// For each start offset, including count−1 and count, enumeration runs with a buffer sized
        /// for the full count. The diagnostic records status, returned total and the ids read.
        /// </summary>
        internal object Diagnose() {
            IntPtr buffer = Buffer(4116);
            try {
                Check(Bind<Info>(0x61CD6FD6)(session, profile, buffer));
                int count = Marshal.ReadInt32(buffer, 4112);
                if (count is < 1 or > 512) throw new NotSupportedException("Inventory diagnostic bound");
                var rows = new List<object>();
                foreach (uint start in new[] { 0u, 1u, 64u, 65u, (uint)(count - 1), (uint)count }) {
                    int max = count; IntPtr ptr = Marshal.AllocHGlobal(max * 12320);
                    try {
                        Marshal.Copy(new byte[max * 12320], 0, ptr, max * 12320);
                        for (int i = 0; i < max; i++) {
                            Marshal.WriteInt32(ptr, i * 12320, 0x00013020);
                            Marshal.WriteInt32(ptr, i * 12320 + 4120, 4096);
                            Marshal.WriteInt32(ptr, i * 12320 + 8220, 4096);
                        }
                        uint total = (uint)max;
                        int status = Bind<Enumerate>(0xAE3039DA)(session, profile, start, ref total, ptr);
                        if (total > (uint)max) throw new InvalidDataException("Diagnostic native count bound");
                        // A non-zero status records an empty id list, but total is still reported
                        // as the call left it.
                        rows.Add(new { start, status, total, ids = status == 0 ? Enumerable.Range(0, (int)total)
                            .Select(i => ((uint)Marshal.ReadInt32(ptr, i * 12320 + 4100)).ToString("X8")).ToArray() : [] });
                    } finally { Marshal.FreeHGlobal(ptr); }
                }
                return new { maximum = count, rows, booleanReported = 0 };
            } finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// The native call writes into a freshly created private temp file, which is read back with
        /// no sharing. The file is deleted whether the export, the size check (1 byte to 32 MiB) or
        /// the security check fails.
        /// </summary>
        internal byte[] Export() {
            string native = Path.Combine(DataPaths.Folder("Backups"), "global-power-export-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (PrivateArtifactFile.CreateNew(native)) { }
            try {
                Check(Bind<ExportFile>(0x2BE25DF8)(session, native));
                using var verified = new FileStream(native, FileMode.Open, FileAccess.Read, FileShare.None);
                if (verified.Length is < 1 or > 33_554_432 || SafeCleanup.SecurityIssue(verified.SafeFileHandle,
                    "GlobalPowerExport") is not null) throw new IOException("Private DRS export security/size rejected");
                var bytes = new byte[verified.Length];
                verified.ReadExactly(bytes); return bytes;
            } finally { if (File.Exists(native)) File.Delete(native); }
        }
        /// <summary>
        /// Returns the decrypted original, which the caller must wipe. The 64-hex-digit check runs
        /// first, so the value can serve as a file name with no other path characters.
        /// </summary>
        internal static byte[] ReadEncrypted(string hash) {
            if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Invalid DRS hash");
            using var backup = SafeCleanup.CreateFile(Path.Combine(DataPaths.Folder("Backups"), "NvidiaGlobalPowerSnapshots", hash + ".bin"),
                0x80020080u, 1u, nint.Zero, 3u, 0x00200000u, nint.Zero);
            // The checks run on the open handle, so they apply to the file actually read: exactly
            // one hard link, none of the masked attribute bits, and no SecurityIssue report.
            if (backup.IsInvalid || !SafeCleanup.GetFileInformationByHandle(backup, out var info) || info.Links != 1 ||
                (info.Attributes & (0x1 | 0x2 | 0x4 | 0x10 | 0x0400)) != 0 ||
                SafeCleanup.SecurityIssue(backup, "GlobalRecoveryBackup") is not null)
                throw new IOException("Unsafe DRS original backup");
            using var stream = new FileStream(backup, FileAccess.Read);
            // 17 MiB is one MiB above the 16 MiB plaintext limit that StoreEncrypted enforces.
            if (stream.Length > 17_825_792) throw new IOException("DRS backup bound");
            var encrypted = new byte[stream.Length]; stream.ReadExactly(encrypted);
            try {
                var decrypted = LocalDataProtection.Unprotect(encrypted);
                // A mismatching plaintext is wiped before throwing, and the encrypted bytes are
                // wiped in every case.
                if (Hash(decrypted) != hash) { CryptographicOperations.ZeroMemory(decrypted); throw new IOException("DRS original backup hash mismatch"); }
                return decrypted;
            } finally { CryptographicOperations.ZeroMemory(encrypted); }
        }
        /// <summary>
        /// The file name is the plaintext hash, so identical exports share one file and an existing
        /// file is not rewritten. Either way it is reopened, checked and decrypted to confirm it
        /// still hashes to its name.
        /// </summary>
        private static void StoreEncrypted(byte[] database, string hash) {
            if (database.Length > 16_777_216) throw new IOException("DRS encrypted snapshot size limit");
            string folder = Path.Combine(DataPaths.Folder("Backups"), "NvidiaGlobalPowerSnapshots");
            Directory.CreateDirectory(folder); SafeCleanup.ValidateRoot(folder);
            string path = Path.Combine(folder, hash + ".bin");
            if (!File.Exists(path)) {
                long used = new DirectoryInfo(folder).EnumerateFiles("*.bin").Sum(file => file.Length);
                // The folder is capped at 512 MiB with 1 MiB headroom, and the drive must keep
                // that much free. Example: a 10 MiB export is refused once existing files exceed
                // 512 − 10 − 1 = 501 MiB.
                if (used > 512L * 1024 * 1024 - database.Length - 1024 * 1024 ||
                    new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace < 512L * 1024 * 1024 + database.Length + 1024 * 1024)
                    throw new IOException("DRS snapshot quota/free-space reserve");
                var encrypted = LocalDataProtection.Protect(database);
                try {
                    using var created = PrivateArtifactFile.CreateNew(path);
                    created.Write(encrypted); created.Flush(true);
                } finally { CryptographicOperations.ZeroMemory(encrypted); }
            }
            // Uses the same open flags and link and attribute rules as ReadEncrypted.
            using var handle = SafeCleanup.CreateFile(path, 0x80020080u, 1u, nint.Zero,
                3u, 0x00200000u, nint.Zero);
            if (handle.IsInvalid || !SafeCleanup.GetFileInformationByHandle(handle, out var info) || info.Links != 1 ||
                (info.Attributes & (0x1 | 0x2 | 0x4 | 0x10 | 0x0400)) != 0)
                throw new IOException("DRS snapshot link/attribute rejected");
            using var stream = new FileStream(handle, FileAccess.Read);
            if (stream.Length > 17_825_792 || SafeCleanup.SecurityIssue(stream.SafeFileHandle, "GlobalPowerSnapshot") is not null)
                throw new IOException("DRS snapshot security rejected");
            var encryptedBytes = new byte[stream.Length];
            stream.ReadExactly(encryptedBytes);
            var decrypted = LocalDataProtection.Unprotect(encryptedBytes);
            // Both buffers are wiped whether or not the hash matches.
            try { if (Hash(decrypted) != hash) throw new IOException("DPAPI DRS snapshot readback mismatch"); }
            finally { CryptographicOperations.ZeroMemory(encryptedBytes); CryptographicOperations.ZeroMemory(decrypted); }
        }
        /// <summary>
        /// Writes the same hex id as in BackendId, zero at 4104 (which Read requires there), and
        /// the value at 8220 (where Read looks), then passes the buffer to the session.
        /// </summary>
        internal void Set(uint value) {
            IntPtr setting = Buffer(12320);
            try {
                Marshal.WriteInt32(setting, 4100, 0x1057EB71);
                Marshal.WriteInt32(setting, 4104, 0);
                Marshal.WriteInt32(setting, 8220, (int)value);
                Check(Bind<SetValue>(0x577DD202)(session, profile, setting));
            } finally { Marshal.FreeHGlobal(setting); }
        }
        /// <summary>
        /// Removes the explicit value in this session only; per UserInheritedState it then reads as
        /// the inherited state, and it is committed only by Save.
        /// </summary>
        internal void Delete() => Check(Bind<DeleteValue>(0xE4A26362)(session, profile, NvidiaSettingsCatalog.Power));
        /// <summary>
        /// The only commit call in this class; Set and Delete before it affect only the session.
        /// </summary>
        internal void Save() => Check(Bind<Session>(0xFCBC7E14)(session));
        /// <summary>
        /// Nested finally blocks make each release step run even if an earlier one throws. Clearing
        /// session and initialized makes a repeat call skip those native calls.
        /// </summary>
        public void Dispose() {
            try { if (session != IntPtr.Zero) { Bind<Session>(0xDAD9CFF8)(session); session = IntPtr.Zero; } }
            finally { try { if (initialized) { Bind<NoArgs>(0xD22BDD7E)(); initialized = false; } } finally { library.Dispose(); } }
        }
        internal static string Canonical(IEnumerable<KeyValuePair<uint, string>> source) => string.Join("|", source
            .Select(pair => pair.Key.ToString("X8", CultureInfo.InvariantCulture) + ":" + pair.Value));
        /// <summary>
        /// Each native entry point is called through one of these cdecl delegate shapes, resolved
        /// by id in Bind.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Query(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NoArgs();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Create(out IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Session(IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Profile(IntPtr session, out IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Info(IntPtr session, IntPtr profile, IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Available(uint id, ref uint count, IntPtr values);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Get(IntPtr session, IntPtr profile, uint id, IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetValue(IntPtr session, IntPtr profile, IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeleteValue(IntPtr session, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate int Driver(out uint version, StringBuilder branch);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate int ExportFile(IntPtr session, string file);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Enumerate(IntPtr session, IntPtr profile, uint start, ref uint count, IntPtr values);
    }
}
