/*
 * Turns failed or unverified rollbacks into exceptions and localized user messages, and archives
 * rolled-back backups. RollbackGuard.Attempt runs a rollback and reads the value back. On a
 * failure or a mismatch it records a change-log entry through RollbackNotice.Record and throws
 * RollbackFailedException, whose message Compose builds. Exception text is masked with
 * DataPaths.Mask and capped by Cut. Record and RecordResolved never throw logging failures; they
 * return them as text so the message can say the log was not written.
 */
using PCOptimizer.Presentation;

namespace PCOptimizer;

// A rollback can itself fail. The value that was partially changed must then not be named
// success — the user sees the setting, the expected and current values, and whether the
// failure was written to the log.

internal sealed class RollbackFailedException : System.IO.IOException
{
    internal string Setting { get; }
    internal string Expected { get; }
    internal string Current { get; }
    internal Exception ApplyError { get; }
    internal Exception RollbackError { get; }
    internal string? LogError { get; }

    /// <summary>
    /// The hint key only shapes the message and is not stored; applyError becomes the
    /// InnerException and can be null when called from Attempt.
    /// </summary>
    internal RollbackFailedException(string setting, string hintKey, string expected,
        string current, Exception applyError, Exception rollbackError, string? logError)
        : base(RollbackNotice.Compose(setting, hintKey, expected, current, applyError,
            rollbackError, logError), applyError)
    {
        Setting = setting;
        Expected = expected;
        Current = current;
        ApplyError = applyError;
        RollbackError = rollbackError;
        LogError = logError;
    }
}

/// <summary>
/// The first failure becomes InnerException, the second is kept in Second, and the message
/// summarizes both.
/// </summary>
internal sealed class DoubleFailureException : System.IO.IOException
{
    internal Exception Second { get; }

    internal DoubleFailureException(string message, Exception first, Exception second)
        : base(message + " First: " + RollbackNotice.Describe(first) +
               " Second: " + RollbackNotice.Describe(second), first)
    {
        Second = second;
    }
}

internal static class RollbackNotice
{
    /// <summary>
    /// Gives the type name plus the masked message, capped at 240 characters: a 300-character
    /// message keeps its first 240 characters, then an ellipsis.
    /// </summary>
    internal static string Describe(Exception e) => e.GetType().Name + ": " +
        Cut(DataPaths.Mask(e.Message), 240);

    private static string Cut(string value, int max)
        => value.Length > max ? value[..max] + "…" : value;

    /// <summary>
    /// Picks the catalog entry's Tr or En text according to Words.Tr.
    /// </summary>
    private static string Text(string key)
    {
        var entry = UiCatalog.Entries[key];
        return Words.Tr ? entry.Tr : entry.En;
    }

    /// <summary>
    /// Several setting kinds share a hint, and any unlisted kind, such as "DnsCache", falls to
    /// RollbackHintGeneric.
    /// </summary>
    internal static string HintKey(string kind) => kind switch
    {
        "Startup" or "VerifiedStartup" => "RollbackHintStartup",
        "GameMode" or "AcceptedGameMode" => "RollbackHintGameMode",
        "PowerPlanLegacy" or "PowerPlan" => "RollbackHintPowerPlan",
        "WindowsAcPowerMode" => "RollbackHintPowerMode",
        "WindowAnimation" => "RollbackHintAnimation",
        "PerformanceSetting" => "RollbackHintPerformance",
        "Cleanup" => "RollbackHintCleanup",
        "NvidiaMaximumPower" or "GameGpuPreference" or "NvidiaGameSetting"
            => "RollbackHintGpu",
        _ => "RollbackHintGeneric",
    };

    internal static string Compose(string setting, string hintKey, string expected,
        string current, Exception apply, Exception rollback, string? logError)
    {
        // The body template gets five values in order: the masked setting, expected and current
        // capped at 160 characters, the apply error or "-", and the rollback error.
        var body = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Text("RollbackFailedBody"), DataPaths.Mask(setting), Cut(DataPaths.Mask(expected), 160),
            Cut(DataPaths.Mask(current), 160), apply is null ? "-" : Describe(apply), Describe(rollback));
        var log = logError is null
            ? Text("RollbackLogged")
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Text("RollbackLogFailed"), Cut(logError, 160));
        // The order is title, body, setting-specific hint, then whether the failure reached the
        // log.
        return Text("RollbackFailedTitle") + " " + body + " " + Text(hintKey) + " " + log;
    }

    /// <summary>
    /// Fixed English, pipe-separated form for logs and retry chains, independent of the UI
    /// language.
    /// </summary>
    internal static string Detail(string expected, string current, Exception apply,
        Exception rollback, string? logError)
        => "ROLLBACK_FAILED | expected=" + Cut(DataPaths.Mask(expected), 160) +
           " | current=" + Cut(DataPaths.Mask(current), 160) +
           " | apply=" + (apply is null ? "-" : Describe(apply)) +
           " | rollback=" + Describe(rollback) +
           " | log=" + (logError is null ? "written" : "FAILED " + Cut(logError, 160));

    internal static string AppendRetry(string? previous, Exception retry)
    {
        var detail = (previous is null ? "" : previous + " | retry: ") +
            (retry is RollbackFailedException again
                ? Detail(again.Expected, again.Current, again.ApplyError, again.RollbackError, again.LogError)
                : Describe(retry));
        // Keeps the newest 1999 characters behind an ellipsis, so a 2500-character chain becomes
        // exactly 2000 characters and the oldest retries drop off first.
        return detail.Length > 2000 ? "…" + detail[^1999..] : detail;
    }

    /// <summary>
    /// Returns null once the resolution is in the change log; a logging failure is returned as text
    /// instead of thrown.
    /// </summary>
    internal static string? RecordResolved(string setting, string expected, string current)
    {
        try
        {
            ChangeLog.Append(ChangeLog.New("Rollback", "RollbackResolved", setting, expected,
                current, "ROLLBACK_RESOLVED", false,
                "A second rollback attempt restored the expected value."));
            return null;
        }
        catch (Exception logError)
        {
            return Describe(logError);
        }
    }

    /// <summary>
    /// Uses the same contract as RecordResolved: null means the failure entry was written,
    /// otherwise the result describes why logging failed.
    /// </summary>
    internal static string? Record(string setting, string expected, string current,
        Exception? apply, Exception rollback)
    {
        try
        {
            ChangeLog.Append(ChangeLog.New("Rollback", "RollbackFailed", setting, expected,
                current, "ROLLBACK_FAILED", false,
                "apply=" + (apply is null ? "-" : Describe(apply)) +
                " | rollback=" + Describe(rollback)));
            return null;
        }
        catch (Exception logError)
        {
            return Describe(logError);
        }
    }
}

internal static class RollbackGuard
{
    private const string NoteKey = "ArchiveNote";

    internal static void Attach(Exception error, string? note)
    {
        // A null note leaves Data untouched, so an earlier note is not erased.
        if (note is not null) error.Data[NoteKey] = note;
    }

    internal static string? NoteOf(Exception error)
    {
        var e = error;
        // Checks the exception and at most seven nested inner exceptions, and returns the first
        // note found.
        for (var depth = 0; e is not null && depth < 8; depth++, e = e.InnerException)
            if (e.Data[NoteKey] is string note) return note;
        return null;
    }

    // Archiving renames the backup and never overwrites or deletes it; when even the
    // rename fails and that cannot be logged, the caller gets a note for the user.
    internal static string? ArchiveBackup(string file, Action<string>? log = null)
    {
        try
        {
            // A missing file is not an error. The GUID suffix is 32 hex digits, so repeated
            // archives of the same path get distinct names.
            if (File.Exists(file))
                File.Move(file, file + ".rolledback-" + Guid.NewGuid().ToString("N"));
            return null;
        }
        catch (Exception archive) when (archive is IOException or UnauthorizedAccessException)
        {
            // A failed rename must not look like a clean startup: the backup stays and
            // the failure is logged.
            try { (log ?? (static line => Engine.Log(line)))(
                "Yedek arşivlenemedi (Prepared yedek yerinde kaldı; sonraki işlem bekleyen yedek nedeniyle durabilir): " +
                System.IO.Path.GetFileName(file) + " - " + archive.Message); }
            catch (Exception logError)
            {
                // Reached only when logging itself fails: stderr gets a last-resort line, and the
                // note returned is the method's only non-null result.
                System.Console.Error.WriteLine("Backup archive failed and could not be logged: " +
                    archive.Message);
                return Words.T("Günlük yazılamadı: yedek arşivlenemedi (", "Log could not be written: backup could not be archived (")
                    + System.IO.Path.GetFileName(file) + "; " + RollbackNotice.Describe(archive) + "; "
                    + RollbackNotice.Describe(logError) + Words.T("). Yedek yerinde kaldı; sonraki işlem bekleyen yedek nedeniyle durabilir.", "). The backup stayed in place; the next action may stop because of the pending backup.");
            }
            // A logged rename failure also returns null; exception types other than these two are
            // not caught and propagate.
            return null;
        }
    }

    internal static void Attempt(string setting, string hintKey, string expected,
        Func<string> readCurrent, Action rollback, Exception? applyError)
    {
        Exception? second = null;
        // The rollback error is captured, not thrown, so the current value is still read back.
        try { rollback(); } catch (Exception e) { second = e; }
        string current;
        try { current = readCurrent(); }
        catch (Exception e)
        {
            current = "UNREADABLE (" + e.GetType().Name + ")";
            // ??= keeps a rollback error as the primary failure; a read error counts only when the
            // rollback itself succeeded.
            second ??= new IOException("Current value could not be read back: " + e.Message, e);
        }
        // A rollback that threw nothing still fails if the readback differs by ordinal string
        // comparison, e.g. expected "1" but current "0".
        if (second is null && current != expected)
            second = new IOException("Rollback readback mismatch");
        // Returning here does not rethrow applyError; handling the original apply failure stays
        // with the caller.
        if (second is null) return;
        // The entry is written before throwing so the exception message can state whether it
        // reached the change log.
        var logError = RollbackNotice.Record(setting, expected, current, applyError, second);
        throw new RollbackFailedException(setting, hintKey, expected, current, applyError,
            second, logError);
    }
}
