/*
 * Checks how LocalDatabase opens and migrates temporary data folders. A fresh store is migrated to
 * the current version and keeps its data across reopening. Migrating a database that already has
 * data first writes a backup, and a failing step leaves the version where it was. The second test
 * builds its own migration lists through Step, so it controls both the versions and their SQL.
 */
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Storage.Migrations;

namespace Garnorix.MailAi.Tests.Storage;

public sealed class LocalStoreTests
{
    [Fact]
    public async Task OpenAsync_MigratesEmptyFolder_AndKeepsDataOnReopen()
    {
        using var temp = new TempStore();
        var store = await temp.OpenAsync();
        var status = await store.Database.GetStatusAsync();
        Assert.True(status.IsUpToDate);
        Assert.Equal(1, status.CurrentVersion);
        var (account, _) = await TempStore.AddFolderAsync(store);
        await store.Settings.SetAsync("onboarding_completed", true);

        var reopened = await temp.OpenAsync();
        Assert.Equal(account.Id, Assert.Single(await reopened.Accounts.ListAsync()).Id);
        Assert.True(await reopened.Settings.GetAsync<bool>("onboarding_completed"));
        // Migrating an empty folder and then reopening an up-to-date one leave the backup folder
        // empty.
        Assert.Empty(Directory.GetFiles(temp.Paths.BackupDirectory));
    }

    [Fact]
    public async Task MigrateAsync_BacksUpBeforeMigrating_AndRollsBackAFailedMigration()
    {
        using var temp = new TempStore();
        temp.Paths.EnsureCreated();
        var options = LocalDatabaseOptions.From(temp.Paths);
        var first = Step(1, "CREATE TABLE notes (text TEXT NOT NULL); INSERT INTO notes VALUES ('kept');");
        var second = Step(2, "ALTER TABLE notes ADD COLUMN extra TEXT;");
        var broken = Step(3, "CREATE TABLE half (x TEXT); INSERT INTO missing_table VALUES (1);");

        await new LocalDatabase(options, new MigrationRunner([first])).MigrateAsync();
        // Going from version 1 to 2 on a database that already holds data writes a backup first,
        // reported in BackupPath.
        var result = await new LocalDatabase(options, new MigrationRunner([first, second])).MigrateAsync();

        Assert.Equal((1, 2), (result.PreviousVersion, result.CurrentVersion));
        Assert.True(File.Exists(result.BackupPath));
        var backup = new LocalDatabase(new LocalDatabaseOptions(result.BackupPath!, temp.Paths.BackupDirectory), new MigrationRunner([first]));
        // The backup is still at version 1, so a runner that knows only the first step finds it up
        // to date.
        Assert.True((await backup.GetStatusAsync()).IsUpToDate);
        backup.ReleaseConnections(); // the backup opened in WAL mode leaves -wal/-shm beside it until closed

        var database = new LocalDatabase(options, new MigrationRunner([first, second, broken]));
        // Step 3's INSERT into a missing table fails with MIGRATION_FAILED. The version stays at
        // 2, and the backup taken before the attempt makes two backup files in all.
        var error = await Assert.ThrowsAsync<DomainException>(() => database.MigrateAsync());
        Assert.Equal("MIGRATION_FAILED", error.Code);
        Assert.Equal(2, (await database.GetStatusAsync()).CurrentVersion);
        Assert.Equal(2, Directory.GetFiles(temp.Paths.BackupDirectory).Length);

        database.DeleteMigrationBackups();
        Assert.Empty(Directory.GetFiles(temp.Paths.BackupDirectory));
    }

    /// <summary>
    /// The checksum is computed from the same SQL, so each step matches its own checksum.
    /// </summary>
    private static Migration Step(int version, string sql) => new(version, "step" + version, sql, MigrationRunner.ComputeChecksum(sql));
}
