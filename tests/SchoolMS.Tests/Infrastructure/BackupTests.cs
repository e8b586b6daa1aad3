/*
 * Checks BackupService end to end on a temporary root. It creates backups with and without a
 * password, verifies one against the newest known schema version, restores it over the live
 * database, and keeps only a set number of automatic backups. A last test checks that LoggingSetup
 * writes its log file into the logs folder. The class count, read straight from the database with
 * Dapper, is how the restore test tells that data was really replaced.
 */
using Dapper;
using SchoolMS.Data.Migrations;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure;
using SchoolMS.Infrastructure.Backup;

namespace SchoolMS.Tests.Infrastructure;

public class BackupTests
{
    /// <summary>
    /// Counts rows in the classes table on a fresh connection, so it sees whatever the repositories
    /// and the restore have written.
    /// </summary>
    private static async Task<long> ClassCount(TestDb db)
    {
        await using var connection = await db.Factory.OpenAsync();
        return await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM classes");
    }

    [Theory]
    [InlineData(null)]
    [InlineData("backup-pass1")]
    public async Task A_backup_verifies_and_restores_the_snapshot(string? password)
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var service = new BackupService(new AppPaths(db.Root), db.Factory);
        var file = Path.Combine(db.Root, "manual", BackupService.SuggestFileName("Green Valley"));

        var made = await service.CreateAsync(file, "1.0.0", "Green Valley", password);
        // Only a password-protected backup is encrypted.
        Assert.Equal(password is not null, BackupService.IsEncrypted(file));
        // A third class is added after the backup so that the restore has something to undo.
        await new AcademicRepository(db.Factory).CreateClassAsync(TestDb.Admin, "III");
        Assert.Equal(3, await ClassCount(db));

        // The newest embedded migration version is the highest schema the verifier is told to
        // accept.
        var latest = MigrationRunner.LoadEmbedded().Max(m => m.Version);
        // Verify returns the snapshot to restore together with its manifest; a backup made this
        // way reports Kind Manual.
        var (snapshot, manifest) = await service.VerifyAsync(file, password, latest);
        Assert.Equal((made.SchemaVersion, "Green Valley", "Manual"), (manifest.SchemaVersion, manifest.SchoolName, manifest.Kind));
        await service.RestoreAsync(snapshot, "1.0.0", "Green Valley");

        Assert.Equal(2, await ClassCount(db));
        // The restore kept a safety copy of what it replaced.
        Assert.Contains(service.ListAutomatic(), b => b.FileName.Contains("before-restore"));
    }

    [Fact]
    public async Task A_protected_backup_refuses_a_missing_or_wrong_password_and_a_newer_schema()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var service = new BackupService(new AppPaths(db.Root), db.Factory);
        var file = Path.Combine(db.Root, "b.smsbak");
        var made = await service.CreateAsync(file, "1.0.0", "Green Valley", "right-pass1");

        // With 99 as the highest allowed schema, only the password can fail here.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => service.VerifyAsync(file, "wrong-pass1", 99));
        Assert.Contains("password is not correct", wrong.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.VerifyAsync(file, null, 99));
        // Setting the maximum one below the backup's own schema version makes the backup look too
        // new.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.VerifyAsync(file, "right-pass1", made.SchemaVersion - 1));

        // Overwriting the file with plain text makes it unreadable as a backup.
        File.WriteAllText(file, "not a backup");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.VerifyAsync(file, null, 99));
    }

    [Fact]
    public async Task Automatic_backups_are_listed_newest_first_and_pruned_to_the_newest_thirty()
    {
        using var db = new TestDb();
        var paths = new AppPaths(db.Root);
        paths.EnsureCreated();
        // Fills the folder with the full quota of old automatic backups, one day apart, so that
        // the next automatic backup must prune the oldest.
        for (var i = 0; i < BackupService.AutomaticBackupsToKeep; i++)
        {
            var old = Path.Combine(paths.BackupsDir, $"auto-2020{i:0000}-startup{BackupService.Extension}");
            File.WriteAllText(old, "x");
            File.SetLastWriteTimeUtc(old, new DateTime(2020, 1, 1).AddDays(i));
        }
        // A non-automatic file dated before all of them shows that pruning leaves other backups
        // alone.
        File.WriteAllText(Path.Combine(paths.BackupsDir, "manual" + BackupService.Extension), "x");
        File.SetLastWriteTimeUtc(Path.Combine(paths.BackupsDir, "manual" + BackupService.Extension), new DateTime(2019, 1, 1));
        var service = new BackupService(paths, db.Factory);

        var newest = await service.CreateAutomaticAsync("1.0.0", "Green Valley", "exit");

        var list = service.ListAutomatic();
        Assert.Equal(newest, list[0].Path);
        Assert.Equal(BackupService.AutomaticBackupsToKeep, list.Count(b => b.IsAutomatic));
        // The oldest automatic file, dated day 0, is the one pruned.
        Assert.DoesNotContain(list, b => b.FileName == "auto-20200000-startup.smsbak");
        Assert.Contains(list, b => !b.IsAutomatic);
        // 1536 bytes is 1536 / 1024 = 1.5 KB.
        Assert.Equal("1.5 KB", new BackupFileInfo("", "", default, 1536, false).SizeText);
    }

    [Fact]
    public void The_log_is_written_to_the_logs_folder()
    {
        var root = Directory.CreateTempSubdirectory("schoolms-log-").FullName;
        var paths = new AppPaths(root);
        paths.EnsureCreated();
        var logger = LoggingSetup.Create(paths);
        // The logger is disposed after writing so that its file is flushed before it is read and
        // the folder deleted.
        logger.Information("Hello {Who}", "office");
        (logger as IDisposable)?.Dispose();

        // Exactly one log file matching schoolms-*.log is expected.
        var file = Assert.Single(Directory.GetFiles(paths.LogsDir, "schoolms-*.log"));
        Assert.Contains("[INF] Hello office", File.ReadAllText(file));
        Directory.Delete(root, true);
    }
}
