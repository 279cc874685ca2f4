/*
 * Drives Game Mode, startup entries and the power plan through the real registry stores, or
 * through mocks and get/set delegates. Each test checks the status text that Apply, Disable or
 * Restore returns, and the backup file left behind. A successful restore deletes its backup. A
 * write that fails puts the old value back and renames the backup with a rolledback- suffix.
 * PendingRecovery inspects backups left Prepared and renames them with a reviewed- suffix only
 * when asked. The class shares the WindowsState collection, whose disposal removes the Run key and
 * the Game Mode value.
 */
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// Game Mode, startup entries and the power plan, each through the store the program uses, and
/// the review of backups a run left in the Prepared state.
/// </summary>
[Collection(WindowsState.Name)]
public sealed class WindowsSettingsTests(WindowsState state)
{
    /// <summary>
    /// Returns a path in a new random subfolder on each call, so tests never see each other's
    /// backups; the folder is not created here.
    /// </summary>
    private string FileIn(string name) => Path.Combine(state.Folder, Guid.NewGuid().ToString("N"), name);

    [Fact]
    public void GameModeAppliesAndRestoresThroughTheRegistry()
    {
        var store = new RegistryGameStore();
        var backup = FileIn("gamemode-backup.json");
        // Starts from an absent value, the case Apply must skip.
        store.Remove();
        // Only an existing value of exactly 0 goes ahead: an absent one is left absent.
        Assert.StartsWith("Atlandı", GameModeManager.Apply(store, backup, "pc", "sid"));
        // (false, null) is what reading an absent value returns.
        Assert.Equal((false, (int?)null), Engine.ReadGameMode());
        store.Write(0);
        // After 0 is written, Apply sets 1 and reports Uygulandı; a second Apply finds 1 and
        // reports Zaten.
        Assert.StartsWith("Uygulandı", GameModeManager.Apply(store, backup, "pc", "sid"));
        Assert.Equal((true, (int?)1), Engine.ReadGameMode());
        Assert.StartsWith("Zaten", GameModeManager.Apply(store, backup, "pc", "sid"));
        // Restore brings back 0 and deletes the backup file.
        Assert.StartsWith("Geri alındı", GameModeManager.Restore(store, backup, "pc", "sid"));
        Assert.Equal((true, (int?)0), Engine.ReadGameMode());
        Assert.False(File.Exists(backup));
    }

    [Fact]
    public void StartupEntryIsDisabledAndRestoredThroughTheRunKey()
    {
        var store = new RegistryStartupStore();
        // With the Run key deleted, Names throws IOException with the store's own message.
        Registry.CurrentUser.DeleteSubKeyTree(WindowsState.RunKey, false);
        var missing = Assert.Throws<IOException>(() => store.Names());
        Assert.Equal("Başlangıç anahtarı açılamadı.", missing.Message);
        // Recreates the Run key empty, so writes can succeed again.
        Registry.CurrentUser.CreateSubKey(WindowsState.RunKey)!.Dispose();
        // An ExpandString command is kept as stored, not expanded, so it restores unchanged.
        var entry = new StartupEntry("Steam", @"%ProgramFiles%\Steam\steam.exe -silent", RegistryValueKind.ExpandString);
        store.Write(entry);
        Assert.Equal(entry, store.Read("Steam"));
        var folder = Path.GetDirectoryName(FileIn("x"))!;
        // The entry is on the allow list, so Disable removes it from the Run key.
        Assert.StartsWith("Uygulandı", StartupManager.Disable(store, folder, entry, "pc", "sid"));
        Assert.DoesNotContain("Steam", store.Names());
        // Restore returns one line per entry; the Steam line reports Geri alındı and the original
        // kind comes back.
        Assert.Contains(StartupManager.Restore(store, folder, "pc", "sid"), line => line.StartsWith("Geri alındı"));
        Assert.Equal(entry, store.Read("Steam"));
        // A name outside the allow list is refused and left in place.
        var other = new StartupEntry("Discord", "discord.exe", RegistryValueKind.String);
        store.Write(other);
        Assert.Equal("Atlandı: izin listesi dışı.", StartupManager.Disable(store, folder, other, "pc", "sid"));
        Assert.Equal(other, store.Read("Discord"));
    }

    [Fact]
    public void FailedWritesAreRolledBackAndTheirPreparedBackupArchived()
    {
        // The mock applies the write and then fails, so the rollback must put 0 back.
        var game = new MockGameStore { State = (true, 0), FailAfterWrite = true };
        var gameBackup = FileIn("game.json");
        Assert.Throws<IOException>(() => GameModeManager.Apply(game, gameBackup, "pc", "sid"));
        Assert.Equal((true, (int?)0), game.State);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(gameBackup)!, "game.json.rolledback-*"));

        // The mock deletes the entry and then fails, so the rollback must write it back.
        var startup = new MockStartupStore { FailAfterDelete = true };
        var entry = new StartupEntry("EADM", "ea.exe", RegistryValueKind.String);
        startup.Write(entry);
        var folder = Path.GetDirectoryName(FileIn("x"))!;
        Assert.Throws<IOException>(() => StartupManager.Disable(startup, folder, entry, "pc", "sid"));
        Assert.Equal(entry, startup.Read("EADM"));
        Assert.Single(Directory.GetFiles(folder, "*.rolledback-*"));
        // With the failure off, the same entry disables normally; the archived backup does not
        // block a retry.
        startup.FailAfterDelete = false;
        Assert.StartsWith("Uygulandı", StartupManager.Disable(startup, folder, entry, "pc", "sid"));

        var custom = Guid.NewGuid();
        var active = custom;
        bool fail = true;
        var power = FileIn("powerplan-backup.json");
        // The setter records the new plan and throws once; the rollback's own set call then finds
        // fail false and succeeds, so active ends at custom.
        Assert.Throws<IOException>(() => PowerPlan.Apply(() => active, plan => { active = plan; if (fail) { fail = false; throw new IOException("simulated"); } }, power, "pc", "sid"));
        Assert.Equal(custom, active);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(power)!, "powerplan-backup.json.rolledback-*"));
    }

    [Fact]
    public void PowerPlanSwitchesToBalancedAndBack()
    {
        var custom = Guid.NewGuid();
        var active = custom;
        var path = FileIn("powerplan-backup.json");
        // A random custom plan is switched to AcceptedPowerPlan.Target.
        Assert.StartsWith("Uygulandı", PowerPlan.Apply(() => active, g => active = g, path, "pc", "sid"));
        Assert.Equal(AcceptedPowerPlan.Target, active);
        Assert.StartsWith("Zaten", PowerPlan.Apply(() => active, g => active = g, path, "pc", "sid"));
        // A plan the user chose after the switch is kept, and so is the backup.
        active = Guid.NewGuid();
        Assert.StartsWith("Atlandı", PowerPlan.Restore(() => active, g => active = g, path, "pc", "sid"));
        Assert.True(File.Exists(path));
        active = AcceptedPowerPlan.Target;
        // A backup made for another machine is skipped. With the right machine and the target
        // still active, custom comes back and the backup is deleted.
        Assert.StartsWith("Atlandı", PowerPlan.Restore(() => active, g => active = g, path, "other-pc", "sid"));
        Assert.StartsWith("Geri alındı", PowerPlan.Restore(() => active, g => active = g, path, "pc", "sid"));
        Assert.Equal(custom, active);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void PreparedBackupsAreArchivedOnlyWhenAskedAndUnchanged()
    {
        var folder = Path.GetDirectoryName(FileIn("x"))!;
        Directory.CreateDirectory(folder);
        var game = Path.Combine(folder, "gamemode-backup.json");
        // Seeds one Prepared backup per setting beside the live values that each review compares.
        File.WriteAllText(game, JsonSerializer.Serialize(new GameBackup("pc", "sid", true, 0, 1, "", "Prepared")));
        new RegistryGameStore().Write(0);
        Registry.CurrentUser.CreateSubKey(WindowsState.RunKey)!.Dispose();
        var entry = new StartupEntry("RiotClient", "riot.exe", RegistryValueKind.String);
        new RegistryStartupStore().Write(entry);
        // BackupPath gives the file name that the startup review reads in this folder.
        var startup = StartupManager.BackupPath(folder, entry.Name);
        File.WriteAllText(startup, JsonSerializer.Serialize(new StartupBackup("pc", "sid", entry, "Prepared", "")));
        var previous = Guid.NewGuid();
        var power = Path.Combine(folder, "powerplan-backup.json");
        File.WriteAllText(power, JsonSerializer.Serialize(new PowerPlan.PowerBackup("pc", "sid", previous, AcceptedPowerPlan.Target, "Prepared", "")));
        string[] Review(bool archive) =>
        [
            PendingRecovery.ReviewGame(new RegistryGameStore(), game, "pc", "sid", archive),
            PendingRecovery.ReviewStartup(new RegistryStartupStore(), startup, folder, "pc", "sid", archive),
            PendingRecovery.ReviewPower(() => previous, power, "pc", "sid", archive),
        ];
        // Inspecting only reports; each value still equals its backup's previous value.
        Assert.All(Review(false), line => Assert.EndsWith("istenirse yedek arşivlenebilir.", line));
        Assert.True(File.Exists(game) && File.Exists(startup) && File.Exists(power));
        // Archiving renames all three to reviewed- files and leaves no .json in the folder.
        Assert.All(Review(true), line => Assert.EndsWith("yedek korunarak arşivlendi.", line));
        Assert.Equal(3, Directory.GetFiles(folder, "*.reviewed-*").Length);
        Assert.Empty(Directory.GetFiles(folder, "*.json"));
    }
}
