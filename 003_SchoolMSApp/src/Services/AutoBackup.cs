using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure.Backup;
using Serilog;

namespace SchoolMS.App.Services;

/// <summary>
/// Saves an automatic backup at start-up when a day has passed since the last one, and again
/// on the way out when four hours have passed. Nothing is written before any user account exists.
/// </summary>
public sealed class AutoBackup
{
    /// <summary>Minimum gap since the last backup before the start-up copy runs.</summary>
    private static readonly TimeSpan StartupInterval = TimeSpan.FromHours(24);

    /// <summary>Short enough that quitting after a busy four hours still copies the day's work.</summary>
    private static readonly TimeSpan ExitInterval = TimeSpan.FromHours(4);

    private readonly BackupService _backups;
    private readonly AppSettingsRepository _settings;
    private readonly SchoolRepository _schools;
    private readonly UserRepository _users;

    public AutoBackup(BackupService backups, AppSettingsRepository settings, SchoolRepository schools, UserRepository users)
    {
        _backups = backups;
        _settings = settings;
        _schools = schools;
        _users = users;
    }

    public Task RunAtStartupAsync() => RunIfDueAsync(StartupInterval, "daily");

    /// <summary>
    /// Blocks the window closing until the copy finishes — quitting straight after work done all
    /// day is the most likely moment to want a current copy.
    /// </summary>
    public void RunAtExit() => Task.Run(() => RunIfDueAsync(ExitInterval, "exit")).GetAwaiter().GetResult();

    private async Task RunIfDueAsync(TimeSpan interval, string reason)
    {
        try
        {
            // A fresh install has no accounts and nothing worth copying.
            if (!await _users.AnyUsersAsync()) return;

            var settings = await _settings.LoadAsync();
            // No recorded backup means one is always due. The stored time is converted to UTC
            // before comparing with UtcNow.
            if (settings.LastBackupAt is { } last && DateTime.UtcNow - last.ToUniversalTime() < interval) return;

            // With no school profile the name passed is empty.
            var school = (await _schools.GetProfileAsync())?.Name ?? "";
            var path = await _backups.CreateAutomaticAsync(AppInfo.Version, school, reason);
            // Recorded only after the copy succeeds, so a failure leaves the backup due on the
            // next run.
            await _settings.MarkBackupAsync(DateTime.UtcNow);
            Log.Information("Automatic backup created: {Path}", path);
        }
        catch (Exception ex)
        {
            // Silent by design — a failed backup must not block the app.
            Log.Error(ex, "Automatic backup failed");
        }
    }
}
