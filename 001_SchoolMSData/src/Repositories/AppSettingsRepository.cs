/*
 * Stores application settings as text key/value rows in the app_settings table and turns them into
 * a typed AppSettings object and back. Reads go through LoadAsync, which reads every row at once
 * and parses each known key, falling back when a key is missing or does not parse. Writes go
 * through the static upsert SetAsync, which takes an optional transaction. SaveAsync uses it to
 * write all editable keys and an audit entry in one transaction. MarkBackupAsync writes only the
 * backup timestamp, which SaveAsync never touches.
 */
using System.Globalization;

using Dapper;
using Microsoft.Data.Sqlite;

using SchoolMS.Core;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Settings;

namespace SchoolMS.Data.Repositories;

/// <summary>Key/value configuration. Values are stored as text and parsed back here.</summary>
public sealed class AppSettingsRepository
{
    public const string RecoveryKeyHashKey = "security.recovery_key_hash";

    private readonly SqliteConnectionFactory connectionFactory;

    public AppSettingsRepository(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task<string?> GetAsync(string key)
    {
        await using SqliteConnection connection = await connectionFactory.OpenAsync();
        return await connection.ExecuteScalarAsync<string?>(
            "SELECT value FROM app_settings WHERE key = @key",
            new { key });
    }

    public async Task SetAsync(string key, string value)
    {
        await using SqliteConnection connection = await connectionFactory.OpenAsync();
        await SetAsync(connection, null, key, value);
    }

    /// <summary>
    /// Upserts one key. A new key inserts a row; an existing key has its value replaced and
    /// updated_at set to the current UTC time with fractional seconds. The connection and
    /// transaction come from the caller so several keys can be written atomically.
    /// </summary>
    internal static Task SetAsync(SqliteConnection connection, SqliteTransaction? transaction, string key, string value) =>
        connection.ExecuteAsync(
            """
            INSERT INTO app_settings (key, value) VALUES (@key, @value)
            ON CONFLICT (key) DO UPDATE SET
                value = excluded.value,
                updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            """,
            new { key, value },
            transaction);

    public async Task<AppSettings> LoadAsync()
    {
        await using SqliteConnection connection = await connectionFactory.OpenAsync();
        // The upsert relies on key being unique, so ToDictionary below cannot hit a duplicate key.
        IEnumerable<(string Key, string Value)> rows = await connection.QueryAsync<(string Key, string Value)>(
            "SELECT key, value FROM app_settings");
        Dictionary<string, string> values = rows.ToDictionary(r => r.Key, r => r.Value);

        // Supplies the fallback for keys that are missing or fail to parse. The fine amount, fine
        // cap and grace days fall back to 0 instead of these defaults.
        AppSettings defaults = new();

        return new AppSettings
        {
            FeeDueDay = Int(values, "fee.due_day", defaults.FeeDueDay),
            FineType = Enum(values, "fee.fine_type", defaults.FineType),
            FineAmount = new Money(Long(values, "fee.fine_amount", 0)),
            FineMaxPerPeriod = new Money(Long(values, "fee.fine_max", 0)),
            FineGraceDays = Int(values, "fee.fine_grace_days", 0),
            ReceiptPrefix = values.GetValueOrDefault("receipt.prefix", defaults.ReceiptPrefix),
            ReceiptFormat = Enum(values, "receipt.format", defaults.ReceiptFormat),
            ReceiptFooter = values.GetValueOrDefault("receipt.footer", defaults.ReceiptFooter),
            AdmissionNoPrefix = values.GetValueOrDefault("student.admission_prefix", defaults.AdmissionNoPrefix),
            AutoLockMinutes = Int(values, "security.auto_lock_minutes", defaults.AutoLockMinutes),
            WeeklyOff = values.TryGetValue("attendance.weekly_off", out string? off)
                ? off.Split(',', StringSplitOptions.RemoveEmptyEntries)
                     .Select(d => System.Enum.TryParse(d, out DayOfWeek day) ? day : (DayOfWeek?)null)
                     .Where(d => d is not null).Select(d => d!.Value).ToHashSet()
                : defaults.WeeklyOff,
            BackupFolder = values.GetValueOrDefault("backup.folder", ""),
            LastBackupAt = values.TryGetValue("backup.last_at", out string? bak)
                && DateTime.TryParse(bak, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime backed)
                    ? backed : null,
        };
    }

    public async Task SaveAsync(AppSettings settings, UserContext user)
    {
        // The permission check runs before any connection is opened, so an unauthorised call
        // writes nothing.
        user.Demand(Permission.EditSettings);

        var values = new Dictionary<string, string>
        {
            ["fee.due_day"] = Str(settings.FeeDueDay),
            ["fee.fine_type"] = settings.FineType.ToString(),
            ["fee.fine_amount"] = Str(settings.FineAmount.Paise),
            ["fee.fine_max"] = Str(settings.FineMaxPerPeriod.Paise),
            ["fee.fine_grace_days"] = Str(settings.FineGraceDays),
            ["receipt.prefix"] = settings.ReceiptPrefix,
            ["receipt.format"] = settings.ReceiptFormat.ToString(),
            ["receipt.footer"] = settings.ReceiptFooter,
            ["student.admission_prefix"] = settings.AdmissionNoPrefix,
            ["security.auto_lock_minutes"] = Str(settings.AutoLockMinutes),
            ["attendance.weekly_off"] = string.Join(',', settings.WeeklyOff.OrderBy(d => d)),
            ["backup.folder"] = settings.BackupFolder,
        };

        await using SqliteConnection connection = await connectionFactory.OpenAsync();
        // If any upsert or the audit write throws, the transaction is disposed without Commit and
        // none of the keys change.
        await using SqliteTransaction transaction = connection.BeginTransaction();

        foreach (var (key, value) in values)
        {
            await SetAsync(connection, transaction, key, value);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Update", "Settings", null,
            "Application settings changed");

        transaction.Commit();
    }

    /// <summary>
    /// Normalised to UTC and written in round-trip format so LoadAsync can restore the exact
    /// instant. This write is neither permission-checked nor audited.
    /// </summary>
    public Task MarkBackupAsync(DateTime at) =>
        SetAsync("backup.last_at", at.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));

    /// <summary>
    /// Uses the invariant culture so the digits parse back the same way in Int and Long whatever
    /// the machine culture.
    /// </summary>
    private static string Str(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static int Int(Dictionary<string, string> rows, string key, int fallback)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign. Text such as
        // "abc", or a number outside the int range, returns the fallback.
        return rows.TryGetValue(key, out string? value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : fallback;
    }

    private static long Long(Dictionary<string, string> rows, string key, long fallback)
    {
        return rows.TryGetValue(key, out string? value) && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
            ? parsed
            : fallback;
    }

    private static T Enum<T>(Dictionary<string, string> rows, string key, T fallback) where T : struct, System.Enum
    {
        // Case-sensitive name match. TryParse also accepts numeric text, so a stored "1" yields
        // the enum member with value 1.
        return rows.TryGetValue(key, out string? value) && System.Enum.TryParse(value, out T parsed) ? parsed : fallback;
    }
}
