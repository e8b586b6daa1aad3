/*
 * Runs the one-time first-run setup and later replacement of the recovery key. CompleteSetupAsync
 * validates and hashes the admin password and the recovery key before opening a connection. Inside
 * one transaction it then refuses to run if any user exists, and writes the school profile, the
 * current session, classes with their sections, the optional fee heads, the admin user, the
 * recovery-key hash and an audit entry. An exception before Commit leaves the transaction
 * uncommitted, so no part of a failed setup is kept.
 */
using Dapper;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Fees;

namespace SchoolMS.Data.Repositories;

/// <summary>Everything the setup wizard collects; committed in a single transaction.</summary>
public sealed class SetupData
{
    public required SchoolProfile School { get; init; }

    /// <summary>
    /// The three session values are bound by name straight from this object into the
    /// academic_sessions insert, which marks the session as current.
    /// </summary>
    public required string SessionName { get; init; }
    public required DateOnly SessionStart { get; init; }
    public required DateOnly SessionEnd { get; init; }

    /// <summary>Class names in display order — e.g. Nursery … X.</summary>
    public required IReadOnlyList<string> Classes { get; init; }

    /// <summary>Section names created for every class — e.g. A and B.</summary>
    public required IReadOnlyList<string> Sections { get; init; }

    /// <summary>Whether to create the common fee heads.</summary>
    public bool CreateCommonFeeHeads { get; init; }

    public required string AdminFullName { get; init; }
    public required string AdminUsername { get; init; }
    public required string AdminPassword { get; init; }

    /// <summary>Only its hash is stored.</summary>
    public required string RecoveryKey { get; init; }
}

public sealed class SetupRepository(SqliteConnectionFactory connectionFactory)
{
    public async Task CompleteSetupAsync(SetupData data)
    {
        var problem = PasswordPolicy.Validate(data.AdminPassword);
        if (problem is not null)
            throw new InvalidOperationException(problem);

        // Both hashes are computed on the thread pool through Task.Run, so the awaiting caller is
        // not blocked. The recovery key is normalized before hashing, so the stored hash is of the
        // normalized form.
        var passwordHash = await Task.Run(() => PasswordHasher.Hash(data.AdminPassword));
        var recoveryHash = await Task.Run(() => PasswordHasher.Hash(RecoveryKey.Normalize(data.RecoveryKey)));

        await using var connection = (Microsoft.Data.Sqlite.SqliteConnection)await connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // The user count is read inside the same transaction as the inserts, so setup is rejected
        // once any user exists, even if the wizard runs again.
        var userCount = await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM users", transaction: transaction);
        if (userCount > 0)
            throw new InvalidOperationException("Setup has already been completed.");

        await connection.ExecuteAsync(SchoolRepository.UpsertSql, data.School, transaction);

        await connection.ExecuteAsync(
            "INSERT INTO academic_sessions (name, start_date, end_date, is_current) VALUES (@SessionName, @SessionStart, @SessionEnd, 1)",
            data, transaction);

        // Class names are trimmed, blanks are dropped and case-insensitive duplicates are removed,
        // keeping the first. display_order counts only the kept classes. Example: ["Nursery", "
        // I", "i", ""] gives Nursery=1 and I=2.
        var order = 1;
        foreach (var className in data.Classes.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var classId = await connection.ExecuteScalarAsync<int>(
                "INSERT INTO classes (name, display_order) VALUES (@className, @order) RETURNING id",
                new { className, order = order++ }, transaction);

            // Every class gets the same cleaned section list, so two classes with sections A and B
            // produce four section rows.
            foreach (var section in data.Sections.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                await connection.ExecuteAsync(
                    "INSERT INTO sections (class_id, name) VALUES (@classId, @section)",
                    new { classId, section }, transaction);
            }
        }

        if (data.CreateCommonFeeHeads)
        {
            order = 1;
            // Fee heads get display order 1 to 5 in array order, and the frequency is stored as
            // the enum member name.
            foreach (var (name, frequency, optional) in CommonFeeHeads)
            {
                await connection.ExecuteAsync(
                    "INSERT INTO fee_heads (name, frequency, is_optional, display_order) VALUES (@name, @frequency, @optional, @order)",
                    new { name, frequency = frequency.ToString(), optional, order = order++ }, transaction);
            }
        }

        // The first user is always created with role 'Admin', and its id becomes the actor of the
        // setup audit entry.
        var adminId = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO users (username, full_name, role, password_hash) VALUES (@username, @fullName, 'Admin', @passwordHash)
            RETURNING id
            """,
            new { username = data.AdminUsername.Trim(), fullName = data.AdminFullName.Trim(), passwordHash }, transaction);

        await AppSettingsRepository.SetAsync(connection, transaction, "security.recovery_key_hash", recoveryHash);

        await AuditRepository.WriteAsync(connection, transaction, adminId, "Setup", "School", 1,
            $"Initial setup for '{data.School.Name}'");
        transaction.Commit();
    }

    /// <summary>Replaces the recovery key; the previous key stops working immediately.</summary>
    public async Task RegenerateRecoveryKeyAsync(UserContext user, string newKey)
    {
        // The ManageUsers permission is demanded before hashing or opening a connection. The new
        // hash is written under the same setting key used at setup, together with an audit entry,
        // in one transaction.
        user.Demand(Permission.ManageUsers);
        var hash = await Task.Run(() => PasswordHasher.Hash(RecoveryKey.Normalize(newKey)));

        await using var connection = (Microsoft.Data.Sqlite.SqliteConnection)await connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        await AppSettingsRepository.SetAsync(connection, transaction, "security.recovery_key_hash", hash);
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Regenerate", "RecoveryKey", null, "Recovery key replaced");
        transaction.Commit();
    }

    /// <summary>
    /// Fee heads created when CreateCommonFeeHeads is set. Each entry holds a name, a billing
    /// frequency and whether the head is optional per student.
    /// </summary>
    public static readonly (string Name, FeeFrequency Frequency, bool Optional)[] CommonFeeHeads =
    [
        ("Admission Fee", FeeFrequency.OneTime, true),
        ("Tuition Fee", FeeFrequency.Monthly, false),
        ("Annual Charges", FeeFrequency.Annual, false),
        ("Exam Fee", FeeFrequency.Term, false),
        ("Transport Fee", FeeFrequency.Monthly, true),
    ];
}
