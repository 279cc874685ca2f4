/*
 * Turns Windows Game Mode on through an IGameStore and can later put back the earlier value,
 * keeping a JSON backup file between the two calls. Apply acts only on a known off value: it saves
 * a Prepared backup, writes 1, checks the write, then marks the backup Applied, and on failure it
 * rolls back and archives the backup. Restore acts only on an Applied backup for the same machine
 * and sid whose value still reads 1. An in-memory store can simulate a write that takes effect and
 * then fails.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PCOptimizer;

internal static class GameModeManager
{
    /// <summary>
    /// Writes JSON to a uniquely named sibling temp file with write-through and a flush to disk,
    /// then moves it over path, so readers see either the old file or a complete new one; with
    /// overwrite false the move throws when path already exists.
    /// </summary>
    internal static void Save<T>(string path, T backup, bool overwrite)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, backup);
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite);
        }
        finally
        {
            // Only true when serialization or the move failed; after a successful move the temp
            // name no longer exists.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    internal static string Apply(IGameStore store, string path, string machine, string sid)
    {
        UserAgreement.RequireAccepted();
        var original = store.Read();
        if (original.Item1 && original.Item2 == 1)
            return "Zaten uygun: Game Mode etkin.";
        // Proceeds only when the value exists and is 0; a missing value or any other number is
        // skipped.
        if (!original.Item1 || original.Item2 != 0)
            return "Atlandı: Game Mode'un etkin durumu kesin belirlenemedi.";
        if (File.Exists(path))
            return "Atlandı: bekleyen bir Final Game Mode yedeği var.";

        var backup = new GameBackup(machine, sid, original.Item1, original.Item2, 1, DateTimeOffset.UtcNow.ToString("O"), "Prepared");
        Save(path, backup, false);
        // Tuple comparison checks both presence and value, catching a change made between the
        // first read and saving the backup.
        if (store.Read() != original)
            return "Atlandı: Game Mode eşzamanlı değişti; hazırlık yedeği korundu.";

        try
        {
            store.Write(1);
            var written = store.Read();
            if (!written.Item1 || written.Item2 != 1)
                throw new IOException("Game Mode yazımı doğrulanamadı.");
            // Restore requires the Applied state, so a Prepared file left by an interrupted run
            // makes Restore skip and keep the file.
            Save(path, backup with { State = "Applied" }, true);
            return "Uygulandı: Game Mode; önceki değer yedeklendi.";
        }
        catch (Exception ex)
        {
            RollbackGuard.Attempt(
                "GameMode",
                "RollbackHintGameMode",
                JsonSerializer.Serialize(original.Item2),
                () => JsonSerializer.Serialize(store.Read().Item2),
                () =>
                {
                    var current = store.Read();
                    // Undoes only while the value still reads 1, so a later change made by someone
                    // else is left alone.
                    if (current.Item1 && current.Item2 == 1)
                    {
                        if (original.Item1)
                            store.Write(original.Item2.Value);
                        else
                            store.Remove();
                    }
                },
                ex);
            RollbackGuard.Attach(ex, RollbackGuard.ArchiveBackup(path, null));
            throw;
        }
    }

    internal static string Restore(IGameStore store, string path, string machine, string sid)
    {
        if (!File.Exists(path))
            return "Atlandı: Final Game Mode yedeği bulunamadı.";

        var backup = JsonSerializer.Deserialize<GameBackup>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Game Mode yedeği okunamadı.");
        if (backup.Machine != machine || backup.Sid != sid || backup.Applied != 1)
            throw new InvalidDataException("Game Mode yedeği kullanıcı veya bilgisayarla eşleşmiyor.");
        if (backup.State != "Applied")
            return "Atlandı: hazırlık veya eski biçim Game Mode yedeğinin işlem durumu belirsiz; yedek korundu.";

        var current = store.Read();
        if (!current.Item1 || current.Item2 != backup.Applied)
            return "Atlandı: Game Mode sonradan değişmiş; kullanıcı tercihi korundu.";

        if (backup.Existed)
            store.Write(backup.Previous!.Value);
        else
            store.Remove();

        var restored = store.Read();
        if (restored.Item1 != backup.Existed || restored.Item2 != backup.Previous)
            throw new IOException("Game Mode geri alma doğrulanamadı; yedek korundu.");

        // Renaming instead of deleting keeps a record and clears path, which Apply would otherwise
        // treat as a pending backup.
        File.Move(path, path + ".restored-" + Guid.NewGuid().ToString("N"));
        return "Geri alındı: Game Mode önceki değerine döndürüldü.";
    }
}

internal sealed class MockGameStore : IGameStore
{
    internal (bool, int?) State;
    internal bool FailAfterWrite;

    public (bool, int?) Read() => State;

    public void Write(int value)
    {
        // State changes before the throw, simulating a write that landed but reported failure; the
        // flag resets so the rollback write succeeds.
        State = (true, value);
        if (FailAfterWrite)
        {
            FailAfterWrite = false;
            throw new IOException("simulated game mode write error");
        }
    }

    public void Remove() => State = (false, null);
}
