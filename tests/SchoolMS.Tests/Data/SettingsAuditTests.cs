/*
 * Checks that app settings, the backup timestamp and the school profile save and read back through
 * their repositories. It also checks that the audit log records setup, a failed sign-in, a class
 * creation and a manual entry, searchable by day range, keyword and count. Saving settings is
 * denied to a principal and saving the profile to a clerk. Querying the log is denied to a
 * teacher.
 */
using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Settings;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class SettingsAuditTests
{
    [Fact]
    public async Task Every_setting_the_last_backup_and_the_school_profile_save_and_read_back()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var repository = new AppSettingsRepository(db.Factory);
        var defaults = await repository.LoadAsync();
        // Defaults after setup: due day 10, prefix R-, Sunday as the only weekly off, and no
        // backup recorded.
        Assert.Equal((10, "R-", DayOfWeek.Sunday, null), (defaults.FeeDueDay, defaults.ReceiptPrefix, defaults.WeeklyOff.Single(), defaults.LastBackupAt));
        var settings = new AppSettings
        {
            FeeDueDay = 5, FineType = FineType.PerDayLate, FineAmount = Money.FromRupees(10), FineMaxPerPeriod = Money.FromRupees(200),
            FineGraceDays = 3, ReceiptPrefix = "GV/", ReceiptFormat = ReceiptFormat.Thermal80mm, ReceiptFooter = "Thank you",
            AdmissionNoPrefix = "GV", AutoLockMinutes = 0, WeeklyOff = new HashSet<DayOfWeek> { DayOfWeek.Sunday, DayOfWeek.Saturday },
            BackupFolder = "/mnt/usb",
        };
        // A principal is denied saving settings.
        await Denied(() => repository.SaveAsync(settings, As(Role.Principal)));
        var backedUp = new DateTime(2026, 12, 1, 18, 30, 0, DateTimeKind.Utc);

        // The backup mark is written apart from SaveAsync, and the loaded record still has it
        // after the save.
        await repository.MarkBackupAsync(backedUp);
        await repository.SaveAsync(settings, Admin);

        var loaded = await repository.LoadAsync();
        // WeeklyOff is taken from the loaded value because record equality compares a HashSet by
        // reference; its contents are checked next.
        Assert.Equal(settings with { WeeklyOff = loaded.WeeklyOff, LastBackupAt = backedUp }, loaded);
        Assert.True(loaded.WeeklyOff.SetEquals(settings.WeeklyOff));

        var schools = new SchoolRepository(db.Factory);
        var profile = (await schools.GetProfileAsync())!;
        profile.Board = "CBSE";
        // The logo bytes are stored and read back unchanged.
        profile.Logo = [1, 2, 3];
        await Denied(() => schools.SaveProfileAsync(profile, As(Role.Clerk)));
        await schools.SaveProfileAsync(profile, Admin);
        var saved = (await schools.GetProfileAsync())!;
        // Fields left unedited keep their values from setup.
        Assert.Equal(("Green Valley School", "Jaipur", "CBSE"), (saved.Name, saved.City, saved.Board));
        Assert.Equal([1, 2, 3], saved.Logo);
    }

    [Fact]
    public async Task The_audit_log_is_searched_by_day_and_keyword_newest_first()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        // A failed sign-in for an unknown user is logged with no username.
        await new UserRepository(db.Factory).AuthenticateAsync("ghost", "secret123");
        await new AcademicRepository(db.Factory).CreateClassAsync(Admin, "III");
        var audit = new AuditRepository(db.Factory);
        // A null user writes an entry with no username.
        await audit.WriteAsync(null, "Backup", "Database", null, "Automatic backup at exit");
        var today = DateOnly.FromDateTime(DateTime.Today);

        var all = await audit.QueryAsync(Admin, today, today, null);
        // Entries come newest first, with setup the oldest of the day.
        Assert.Equal([("Backup", null), ("Create", "admin"), ("LoginFailed", null), ("Setup", "admin")], all.Select(a => (a.Action, (string?)a.Username)));
        Assert.Equal(("Class", (long?)3, "Class 'III'"), (all[1].Entity, all[1].EntityId, all[1].Details));
        // Times are read back as local time, close to now.
        Assert.InRange(all[0].LocalTime, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
        // The keyword is trimmed and matched without regard to case.
        Assert.Equal(["Create"], (await audit.QueryAsync(Admin, today, today, " class ")).Select(a => a.Action));
        Assert.Equal(["LoginFailed"], (await audit.QueryAsync(Admin, today, today, "GHOST")).Select(a => a.Action));
        // limit: 1 keeps only the newest entry.
        Assert.Equal(["Backup"], (await audit.QueryAsync(Admin, today, today, null, limit: 1)).Select(a => a.Action));
        // A day range after today returns nothing.
        Assert.Empty(await audit.QueryAsync(Admin, today.AddDays(1), today.AddDays(2), null));
        await Denied(() => audit.QueryAsync(As(Role.Teacher), today, today, null));
    }
}
