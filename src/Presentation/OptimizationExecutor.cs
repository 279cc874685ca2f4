/*
 * Runs optimization plans and undoes them from journaled proofs. Apply refuses any action whose
 * key is already held by this machine and user's proofs, then hands the actions to
 * OptimizationPlan.Execute. ApplyPerformance sends performance rows through Apply one at a time.
 * ApplyMixed runs the other rows first, then the performance rows, under one plan ID, and undoes
 * the first batch if cancellation arrives between or after the batches. History reads the proofs
 * from the ProfileRuns backup folder, and RestoreSessionCore and RestoreFromJournal undo them and
 * write the outcome back to each journal file.
 */
using System.IO;
using System.Text.Json;

namespace PCOptimizer.Presentation;

internal static class OptimizationExecutor
{
    /// <summary>
    /// Keys count as owned when a proof from this machine and user SID has one of the listed kinds
    /// and a state where the setting may still hold a changed value. Each key's physical aliases
    /// are added too. Comparison is ordinal, so keys that differ only in case stay distinct.
    /// </summary>
    internal static HashSet<string> OwnedSettingKeys(IEnumerable<PlanProof> history) =>
        history.Where(
                proof => proof.Machine == Environment.MachineName && proof.Sid == Engine.Sid() &&
                    proof is
                    {
                        Kind: "WindowsAcPowerMode" or "NvidiaMaximumPower" or "PerformanceSetting" or "PowerPlan"
                        or "VerifiedStartup" or "WindowAnimation" or "AcceptedGameMode" or "GameGpuPreference"
                        or "NvidiaGameSetting"
                    } && proof.State is "Prepared" or "Applying" or "AppliedVerified" or "CriticalNeedsReview"
                    or "RollbackFailed")
            .SelectMany(proof => PerformanceBundle.PhysicalAliases(proof.Key).Prepend(proof.Key))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The whole list is rejected before anything runs if any row is not a PerformanceSetting.
    /// Otherwise PerformanceBundle.RunEach passes each row to Apply alone, and every row shares
    /// planId.
    /// </summary>
    internal static PlanRun ApplyPerformance(
        OptimizationMode mode,
        IReadOnlyList<PlanAction> actions,
        CancellationToken token,
        string? planId = null)
    {
        PackageSafety.RequireUnpackaged();
        if (actions.Any(a => a.Kind != "PerformanceSetting"))
        {
            throw new InvalidOperationException("Only performance rows");
        }

        return PerformanceBundle.RunEach(actions, a => Apply(mode, [a], token, planId), token);
    }

    /// <summary>
    /// When given, the three delegates replace Apply, ApplyPerformance and Restore. The ordering,
    /// cancellation and rollback logic below is the same either way.
    /// </summary>
    internal static PlanRun ApplyMixed(
        OptimizationMode mode,
        IReadOnlyList<PlanAction> actions,
        CancellationToken token,
        Func<IReadOnlyList<PlanAction>, string, PlanRun>? runRest = null,
        Func<IReadOnlyList<PlanAction>, string, PlanRun>? runPerf = null,
        Func<PlanProof, bool>? restore = null)
    {
        var performance = actions.Where(a => a.Kind == "PerformanceSetting").ToArray();
        var rest = actions.Where(a => a.Kind != "PerformanceSetting").ToArray();
        // A new 32-hex-digit ID ("N" format) is shared by both batches, so RestoreSession can
        // later undo them as one session.
        var id = Guid.NewGuid().ToString("N");
        runRest ??= (r, i) => Apply(mode, r, token, i);
        runPerf ??= (r, i) => ApplyPerformance(mode, r, token, i);
        restore ??= Restore;
        // When only one kind of row is present, that batch runs alone and its result is returned
        // unchanged.
        if (performance.Length == 0)
        {
            return runRest(rest, id);
        }

        if (rest.Length == 0)
        {
            return runPerf(performance, id);
        }

        var first = runRest(rest, id);
        // If the first batch was cancelled or critical, the run ends there. The performance rows
        // never start and nothing is rolled back.
        if (first.Cancelled || first.Critical)
        {
            return first;
        }

        var notes = (first.Notes ?? Array.Empty<string>()).ToList();
        // Here cancellation arrived between the batches, so the performance rows never run and
        // StopAfterFirst undoes the first batch. The empty PlanRun only supplies empty notes and
        // info.
        if (token.IsCancellationRequested)
        {
            return StopAfterFirst(first.Proofs.ToArray(), false, new PlanRun(mode.ToString(), [], true, false));
        }

        var second = runPerf(performance, id);
        var proofs = first.Proofs.Concat(second.Proofs).ToArray();
        // A critical second batch is returned as critical with all proofs, and the first batch is
        // not rolled back. The combined notes become null when there are none.
        if (second.Critical)
        {
            return new PlanRun(
                mode.ToString(), proofs, second.Cancelled, true,
                notes.Concat(second.Notes ?? Array.Empty<string>()).ToArray() is { Length: > 0 } all
                    ? all
                    : null,
                Info(first, second));
        }

        // Here cancellation arrived after the performance rows ran. StopAfterFirst undoes only the
        // first-batch proofs and keeps the performance proofs as returned.
        if (token.IsCancellationRequested)
        {
            return StopAfterFirst(proofs, false, second);
        }

        notes.AddRange(second.Notes ?? Array.Empty<string>());
        return new PlanRun(
            mode.ToString(), proofs, second.Cancelled, false, notes.Count == 0 ? null : notes.ToArray(),
            Info(first, second));

        // copy begins with the first batch's proofs, so the loop walks only those, from the
        // highest index down. It restores each AppliedVerified proof except ShaderCache. A success
        // becomes RestoredVerified with Restored set to Before. A false result or an exception
        // becomes CriticalNeedsReview, sets critical and stops the loop. Example: with three
        // first-batch proofs where index 1 fails, index 2 is restored, index 1 is marked critical
        // and index 0 is left as it was.
        PlanRun StopAfterFirst(PlanProof[] copy, bool critical, PlanRun second)
        {
            for (var i = first.Proofs.Length - 1; i >= 0; i--)
            {
                if (copy[i].State != "AppliedVerified" || copy[i].Kind == "ShaderCache")
                {
                    continue;
                }

                bool restored;
                try
                {
                    // restore always has a value here, because it was given its default before
                    // either call to StopAfterFirst.
                    restored = restore!(copy[i]);
                }
                catch (Exception exception)
                {
                    restored = false;
                    notes.Add(RollbackNotice.Describe(exception));
                }

                if (restored)
                {
                    copy[i] = copy[i] with { State = "RestoredVerified", Restored = copy[i].Before };
                }
                else
                {
                    copy[i] = copy[i] with { State = "CriticalNeedsReview" };
                    critical = true;
                    break;
                }
            }

            // The result is always marked cancelled. The second run's notes follow any rollback
            // notices.
            notes.AddRange(second.Notes ?? Array.Empty<string>());
            return new PlanRun(
                mode.ToString(), copy, true, critical, notes.Count == 0 ? null : notes.ToArray(), Info(first, second));
        }
    }

    /// <summary>
    /// Joins the info lines of the runs in order, and returns null instead of an empty array.
    /// </summary>
    private static string[]? Info(params PlanRun[] runs)
    {
        var info = runs.SelectMany(r => r.Info ?? Array.Empty<string>()).ToArray();
        return info.Length == 0 ? null : info;
    }

    /// <summary>Validates one session and restores it from newest to oldest.</summary>
    internal static bool RestoreSession(string planId) => RestoreSessionCore(planId, History(), Restore);

    /// <summary>
    /// The ID must be 32 hex digits. A session with no proofs, or with any proof still Prepared,
    /// Applying or awaiting review, is refused before anything is undone. Proofs are undone in
    /// descending ordinal order of their Created strings. The first false result returns false and
    /// leaves the remaining proofs as they are.
    /// </summary>
    internal static bool RestoreSessionCore(
        string planId,
        IEnumerable<PlanProof> history,
        Func<PlanProof, bool> restore)
    {
        if (!Guid.TryParseExact(planId, "N", out _))
        {
            throw new InvalidDataException("Invalid plan ID");
        }

        var proofs = history.Where(p => p.PlanId == planId).OrderByDescending(
            p => p.Created,
            StringComparer.Ordinal).ToArray();
        if (proofs.Length == 0 || proofs.Any(
                p => p.State is "Prepared" or "Applying" or "CriticalNeedsReview" or "RollbackFailed"))
        {
            throw new IOException("Session unavailable or requires critical recovery review");
        }

        foreach (var proof in proofs.Where(p => p.State == "AppliedVerified" && p.Kind != "ShaderCache"))
        {
            if (!restore(proof))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sums the outstanding entries of five journals. Apply passes a check built on this total to
    /// OptimizationPlan.Execute.
    /// </summary>
    internal static int Pending()
    {
        return ProfileJournal.Pending() + GpuOperationStore.PendingCount()
               + PhysicalGpuValidation.PendingRuns().Length + OptimizationPlan.Pending()
               + ReversibleCleanup.Pending();
    }

    /// <summary>
    /// Throws SETTING_ALREADY_OWNED before any change if any action's key is already owned. History
    /// is read again for each action checked.
    /// </summary>
    internal static PlanRun Apply(
        OptimizationMode mode,
        IReadOnlyList<PlanAction> actions,
        CancellationToken token,
        string? planId = null)
    {
        PackageSafety.RequireUnpackaged();
        if (actions.Any(action => OwnedSettingKeys(History()).Contains(action.Key)))
        {
            // Re-application must never turn an intermediate owned value into that row's "original" value.
            throw new IOException("SETTING_ALREADY_OWNED");
        }

        // The final callback rereads the pending journals and the ownership from fresh history
        // each time it is invoked. It does not reuse the check made above.
        return OptimizationPlan.Execute(
            mode,
            actions,
            OptimizationPlan.Folder,
            Environment.MachineName,
            Engine.Sid(),
            token,
            true,
            () => Pending() > 0 || actions.Any(action => OwnedSettingKeys(History()).Contains(action.Key)),
            planId);
    }

    /// <summary>
    /// Returns an empty array when the folder does not exist. Otherwise it validates the folder and
    /// loads every .json file there as a PlanProof, newest Created first. An exception from loading
    /// any one file escapes the whole call.
    /// </summary>
    internal static PlanProof[] History()
    {
        var folder = Path.Combine(DataPaths.Root, "Backups", "ProfileRuns");
        if (!Directory.Exists(folder))
        {
            return Array.Empty<PlanProof>();
        }

        SafeCleanup.ValidateRoot(folder);
        return Directory.EnumerateFiles(folder, "*.json").Select(p => PhysicalGpuValidation.Load<PlanProof>(p))
            .OrderByDescending(p => p.Created)
            .ToArray();
    }

    internal static bool Restore(PlanProof proof) =>
        RestoreFromJournal(proof, OptimizationPlan.Folder);

    /// <summary>
    /// Undoes one proof and records the result in its journal at folder/&lt;Id&gt;.json. An
    /// "N"-format GUID contains only hex digits, so the path cannot leave folder. The plan.lock
    /// stream is opened with FileShare.None and held until return, so other openers of that file
    /// fail while the restore runs.
    /// </summary>
    internal static bool RestoreFromJournal(
        PlanProof proof,
        string folder,
        IStartupStore? startupStore = null,
        string? startupFolder = null)
    {
        PackageSafety.RequireUnpackaged();
        if (!Guid.TryParseExact(proof.Id, "N", out _))
        {
            throw new InvalidDataException("Invalid operation ID");
        }

        var path = Path.Combine(folder, proof.Id + ".json");
        SafeCleanup.ValidateRoot(folder);
        using var mutex = new FileStream(
            Path.Combine(folder, "plan.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A reparse point such as a symbolic link in place of the journal file is rejected. A
        // missing file makes GetAttributes throw.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Journal link rejected");
        }

        // The stored proof must equal the caller's copy by value. If the journal changed after
        // History was read, the restore is refused.
        if (PhysicalGpuValidation.Load<PlanProof>(path) != proof)
        {
            throw new IOException("Journal changed; refresh history");
        }

        // Only proofs made on this machine by this user SID are restored.
        if (proof.Machine != Environment.MachineName || proof.Sid != Engine.Sid())
        {
            throw new UnauthorizedAccessException("Foreign operation");
        }

        try
        {
            bool after;
            // Each branch undoes one kind of change and sets after to the verification result. The
            // Startup, GameMode and Cleanup branches do this by comparing the current state
            // against Before.
            if (proof.Kind == "Startup")
            {
                var entry = JsonSerializer.Deserialize<StartupEntry>(proof.Payload)
                            ?? throw new InvalidDataException();
                // Entry names that fail StartupManager.AllowedName are rejected before any store
                // is touched.
                if (!StartupManager.AllowedName(entry.Name))
                {
                    throw new InvalidDataException();
                }

                StartupManager.RestoreVerifiedOrThrow(
                    startupStore ?? new RegistryStartupStore(), startupFolder ?? StartupManager.Folder,
                    proof.Machine, proof.Sid, entry);
                after = JsonSerializer.Serialize((startupStore ?? new RegistryStartupStore()).Read(entry.Name))
                        == proof.Before;
            }
            else if (proof.Kind == "GameMode")
            {
                Engine.Restore();
                after = JsonSerializer.Serialize(Engine.ReadGameMode().Value) == proof.Before;
            }
            else if (proof.Kind == "Cleanup")
            {
                var item = JsonSerializer.Deserialize<CleanItem>(proof.Payload) ?? throw new InvalidDataException();
                var cleanup = new ReversibleCleanup(
                    ReversibleCleanup.Folder, proof.Machine, proof.Sid, null, null, null, null);
                // With a recovery ID, that one record is restored, but only after its source
                // matches the item path ignoring case. Without one, every record for the path
                // whose state is not Restored, OriginalPreserved or BackedUp is restored. A failed
                // verification returns false early and leaves the journal unwritten.
                if (proof.RecoveryId is { } recoveryId)
                {
                    if (!string.Equals(cleanup.Read(recoveryId).Source, item.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Recovery reference does not match source");
                    }

                    if (!cleanup.Restore(recoveryId).RestoreVerified)
                    {
                        return false;
                    }
                }
                else
                {
                    foreach (var record in cleanup.Records().Where(
                                 r => r.Source == item.Path &&
                                      r.State is not ("Restored" or "OriginalPreserved" or "BackedUp")))
                    {
                        if (!cleanup.Restore(record.Id).RestoreVerified)
                        {
                            return false;
                        }
                    }
                }

                after = OptimizationPlan.FileState(item.Path) == proof.Before;
            }
            else if (proof.Kind == "VerifiedStartup")
            {
                after = AcceptedStartup.Restore(proof, null);
                // For a Prepared proof of this kind, and of the next four kinds, a failed restore
                // returns false without writing the journal, so the proof stays Prepared.
                if (!after && proof.State == "Prepared")
                {
                    return false;
                }
            }
            else if (proof.Kind == "WindowAnimation")
            {
                after = AcceptedAnimation.Restore(proof);
                if (!after && proof.State == "Prepared")
                {
                    return false;
                }
            }
            else if (proof.Kind == "PowerPlan")
            {
                after = AcceptedPowerPlan.Restore(proof);
                if (!after && proof.State == "Prepared")
                {
                    return false;
                }
            }
            else if (proof.Kind == "WindowsAcPowerMode")
            {
                after = WindowsPowerMode.Restore(proof, new NativePowerModeStore(false));
                if (!after && proof.State == "Prepared")
                {
                    return false;
                }
            }
            else if (GamingSettings.IsKind(proof.Kind))
            {
                after = GamingSettings.Restore(proof, null);
                if (!after && proof.State == "Prepared")
                {
                    return false;
                }
            }
            else if (proof.Kind == "WindowsApi")
            {
                // WindowsApi has no early return, so a false result is journaled below.
                after = DocumentedWindowsSettings.Restore(proof, new NativeWindowsSettings());
            }
            else
            {
                // Unknown kinds throw and go through the catch below.
                throw new NotSupportedException();
            }

            // On success the journal records RestoredVerified with Restored equal to Before. On
            // failure it keeps RollbackFailed if the proof already had it, otherwise sets
            // CriticalNeedsReview, and sets Restored to null.
            PhysicalGpuValidation.Save(
                path, proof with
                {
                    State = after ? "RestoredVerified"
                        : proof.State == "RollbackFailed" ? "RollbackFailed" : "CriticalNeedsReview",
                    Restored = after ? proof.Before : null
                });
            return after;
        }
        catch (Exception original)
        {
            // Prepared proofs of the accepted kinds rethrow without writing the journal, as on
            // their false-return path above.
            if ((proof.Kind is "WindowsAcPowerMode" or "PowerPlan" or "VerifiedStartup" or "WindowAnimation" ||
                 GamingSettings.IsKind(proof.Kind))
                && proof.State == "Prepared")
            {
                throw;
            }

            try
            {
                // The new error is appended to the earlier Error only when the proof was already
                // RollbackFailed. A RollbackFailedException also yields the RollbackFailed state.
                PhysicalGpuValidation.Save(
                    path, proof with
                    {
                        State = proof.State == "RollbackFailed" || original is RollbackFailedException
                            ? "RollbackFailed" : "CriticalNeedsReview",
                        Error = RollbackNotice.AppendRetry(
                            proof.State == "RollbackFailed" ? proof.Error : null, original)
                    });
            }
            catch (Exception second)
            {
                // If writing the journal also fails, both exceptions are thrown together, so
                // neither is lost.
                throw new DoubleFailureException(
                    "Restore failed and the journal could not be updated.", original, second);
            }

            // After the journal write succeeds, the original exception is rethrown with its stack
            // trace intact.
            throw;
        }
    }
}
