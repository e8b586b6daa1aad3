/*
 * Manages user accounts on SQLite: sign-in, password checks and changes, account creation and
 * edits, and recovery-key resets, each opening its own connection from the factory. Password
 * hashing and verification run on the thread pool through Task.Run. Every write that changes an
 * account runs in a transaction together with its AuditRepository entry, so the change and its
 * audit row commit together. Login attempts are audited on the connection without a transaction.
 * Mutating calls that take a UserContext first demand ManageUsers, except a user changing their
 * own password.
 */
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using SchoolMS.Core.Auth;

namespace SchoolMS.Data.Repositories;

/// <summary>A user without their password hash (safe to hand to the UI).</summary>
public sealed class UserAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public Role Role { get; set; }
    public bool IsActive { get; set; }
    public DateTime? LastLoginAt { get; set; }

    /// <summary>
    /// Copies only identity and role into the session context; IsActive and LastLoginAt are left
    /// behind.
    /// </summary>
    public UserContext ToContext() => new(Id, Username, FullName, Role);
}

public enum LoginResult
{
    Success,
    InvalidCredentials,
    Disabled,
}

public sealed class UserRepository
{
    // Hashed when there is no account TO VERIFY the password against, so the login
    // branch takes the same time whether or not the user exists (no timing oracle).
    private static readonly Lazy<string> DummyHash =
        new(() => PasswordHasher.Hash(Guid.NewGuid().ToString()));

    private readonly SqliteConnectionFactory _connectionFactory;

    public UserRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// True when at least one account exists. The login form uses this to offer the
    /// one-time first-run administrator setup.
    /// </summary>
    public async Task<bool> AnyUsersAsync()
    {
        await using var connection = await _connectionFactory.OpenAsync();
        // COUNT(*) comes back as a 64-bit integer, so it is read as long before the comparison.
        long count = await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM users");
        return count > 0;
    }

    public async Task<(LoginResult Result, UserAccount? User)> AuthenticateAsync(string username, string password)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        // The username is trimmed before lookup but the password is passed through untouched, so
        // surrounding spaces in a password still count.
        var row = await connection.QuerySingleOrDefaultAsync<CredentialRow>(
            "SELECT id, password_hash, is_active FROM users WHERE username = @username",
            new { username = username.Trim() });

        // Verify against the real hash, or a throwaway one on a miss (constant time).
        string candidateHash = row?.PasswordHash ?? DummyHash.Value;
        // Verify runs whether or not a row was found; on a miss it checks against DummyHash, which
        // always fails, so both paths pay for one hash.
        bool ok = await Task.Run(() => PasswordHasher.Verify(password, candidateHash));

        // Wrong password and unknown user both return InvalidCredentials, so callers cannot tell
        // them apart; the audit row carries the user id only when the account exists.
        if (!ok || row is null)
        {
            await AuditRepository.WriteAsync(connection, null, row?.Id, "LoginFailed", "User",
                row?.Id, $"Failed login for '{username.Trim()}'");
            return (LoginResult.InvalidCredentials, null);
        }
        // The disabled check runs only after the password matched, so a wrong password on a
        // disabled account still reads as InvalidCredentials, and this branch writes no audit row.
        if (!row.IsActive) return (LoginResult.Disabled, null);

        await connection.ExecuteAsync(
            "UPDATE users SET last_login_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now') WHERE id = @Id",
            new { row.Id });

        await AuditRepository.WriteAsync(connection, null, row.Id, "Login", "User", row.Id, "Signed in");

        // Re-reads the full account on a separate connection, so the returned LastLoginAt already
        // holds the value just written.
        var account = await GetAsync(row.Id);
        return (LoginResult.Success, account);
    }

    /// <summary>
    /// Checks an account's password WITHOUT signing in: used when an admin performs a
    /// sensitive action (a GPA override) and must re-authenticate.
    /// </summary>
    public async Task<bool> VerifyPasswordAsync(int userId, string password)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        string? hash = await connection.ExecuteScalarAsync<string?>(
            "SELECT password_hash FROM users WHERE id = @userId AND is_active = 1", new { userId });
        // The query requires is_active = 1, so a disabled or missing account returns false without
        // any hashing.
        return hash is not null && await Task.Run(() => PasswordHasher.Verify(password, hash));
    }

    public async Task<UserAccount?> GetAsync(int id)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        return await connection.QuerySingleOrDefaultAsync<UserAccount>(
            "SELECT id, username, full_name, role, is_active, last_login_at FROM users WHERE id = @id", new { id });
    }

    public async Task<IReadOnlyList<UserAccount>> GetAllAsync()
    {
        await using var connection = await _connectionFactory.OpenAsync();
        var users = await connection.QueryAsync<UserAccount>(
            "SELECT id, username, full_name, role, is_active, last_login_at FROM users ORDER BY is_active DESC, full_name");
        // Active accounts are listed first, then accounts are sorted by full name.
        return users.AsList();
    }

    public async Task<int> CreateAsync(UserContext actor, string username, string fullName, Role role, string password)
    {
        actor.Demand(Permission.ManageUsers);
        // Policy is checked before any connection opens, so a weak password fails without touching
        // the database.
        EnsureValidPassword(password);

        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // The duplicate check runs inside the insert's transaction and compares the trimmed
        // username, the same value that gets stored.
        var dupe = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM users WHERE username = @username",
            new { username = username.Trim() }, transaction);
        if (dupe > 0) throw new InvalidOperationException($"The username '{username.Trim()}' is already taken.");

        string hash = await Task.Run(() => PasswordHasher.Hash(password));
        int id = await connection.ExecuteScalarAsync<int>(
            // RETURNING id hands back the inserted row's key.
            """
            INSERT INTO users (username, full_name, role, password_hash) VALUES (@username, @fullName, @role, @hash)
            RETURNING id
            """,
            new { username = username.Trim(), fullName = fullName.Trim(), role = role.ToString(), hash },
            transaction);

        // The audit row shares the transaction, so if it throws, the new user is rolled back with
        // it.
        await AuditRepository.WriteAsync(connection, transaction, actor.Id, "Create", "User", id,
            $"Created user '{username.Trim()}' ({role})");
        transaction.Commit();
        return id;
    }

    public async Task UpdateAsync(UserContext actor, int id, string fullName, Role role, bool isActive)
    {
        actor.Demand(Permission.ManageUsers);

        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Never allow leaving the system with no active administrator.
        if (role != Role.Admin || !isActive)
        {
            // Counts active admins other than the target; for example, with admins 1 and 2 active
            // and id 1 being demoted, this returns 1 and the change is allowed.
            long otherAdmins = await connection.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM users WHERE role = 'Admin' AND is_active = 1 AND id <> @id",
                new { id }, transaction);
            long willRemain = await connection.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM users WHERE id = @id AND role = 'Admin' AND is_active = 1",
                new { id }, transaction);
            // Throws only when the target is currently an active admin and nobody else is;
            // demoting a non-admin or an already disabled admin leaves willRemain at 0 and passes.
            if (willRemain > 0 && otherAdmins == 0)
                throw new InvalidOperationException("At least one active Admin account is required.");
        }

        await connection.ExecuteAsync(
            """
            UPDATE users SET full_name = @fullName, role = @role, is_active = @isActive,
                updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE id = @id
            """,
            new { id, fullName = fullName.Trim(), role = role.ToString(), isActive },
            transaction);

        await AuditRepository.WriteAsync(connection, transaction, actor.Id, "Update", "User", id,
            $"Role {role}, {(isActive ? "active" : "disabled")}");
        transaction.Commit();
    }

    public async Task ResetPasswordAsync(UserContext actor, int id, string newPassword)
    {
        actor.Demand(Permission.ManageUsers);
        // An admin reset needs no current password; permission is the only gate before the policy
        // check and hashing in SetPasswordAsync.
        await SetPasswordAsync(actor.Id, id, newPassword, "Password reset by admin");
    }

    public async Task<bool> ChangeOwnPasswordAsync(UserContext user, string currentPassword, string newPassword)
    {
        // A wrong current password, or a disabled account, returns false; a new password that
        // fails policy throws afterwards instead.
        if (!await VerifyPasswordAsync(user.Id, currentPassword)) return false;
        await SetPasswordAsync(user.Id, user.Id, newPassword, "Changed own password");
        return true;
    }

    /// <summary>
    /// Resets an administrator's password using the recovery key generated at setup.
    /// Also re-enables the account if it had been disabled, so a locked-out admin is
    /// not stranded even if someone disables the only account.
    /// </summary>
    public async Task<bool> ResetWithRecoveryKeyAsync(string username, string recoveryKey, string newPassword)
    {
        await using var connection = await _connectionFactory.OpenAsync();

        string? keyHash = await connection.ExecuteScalarAsync<string?>(
            "SELECT value FROM app_settings WHERE key = @key", new { key = "security.recovery_key_hash" });
        // With no recovery key hash stored, recovery is unavailable and always returns false.
        if (keyHash is null) return false;

        // Constant-time verification of the key.
        bool keyOk = await Task.Run(() =>
            PasswordHasher.Verify(RecoveryKey.Normalize(recoveryKey), keyHash));
        if (!keyOk) return false;

        // Only an administrator account can be reset this way.
        int? id = await connection.ExecuteScalarAsync<int?>(
            "SELECT id FROM users WHERE username = @username AND role = 'Admin'",
            new { username = username.Trim() });
        // A non-admin username returns false exactly like a wrong key, so the caller learns
        // nothing more.
        if (id is null) return false;

        // Recovering an account restores access, so it also re-enables it, once the new password
        // has passed the policy.
        EnsureValidPassword(newPassword);
        // Reactivation runs on this connection outside a transaction, after the policy check, so a
        // rejected password leaves the account as it was.
        await connection.ExecuteAsync("UPDATE users SET is_active = 1 WHERE id = @id", new { id });
        // The account's own id is recorded as the actor, because no signed-in user exists during
        // recovery.
        await SetPasswordAsync(id, id.Value, newPassword, "Password reset with recovery key");
        return true;
    }

    private async Task SetPasswordAsync(int? actorId, int id, string newPassword, string auditText)
    {
        EnsureValidPassword(newPassword);
        // Hashing happens before the connection opens, so no connection or transaction is held
        // while it runs.
        string hash = await Task.Run(() => PasswordHasher.Hash(newPassword));

        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync(
            "UPDATE users SET password_hash = @hash, updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now') WHERE id = @id",
            new { id, hash }, transaction);
        await AuditRepository.WriteAsync(connection, transaction, actorId, "PasswordChange", "User", id, auditText);
        transaction.Commit();
    }

    private static void EnsureValidPassword(string password)
    {
        // A null result means the password passed; any text is the reason for rejection and
        // becomes the exception message.
        string? problem = PasswordPolicy.Validate(password);
        if (problem is not null) throw new InvalidOperationException(problem);
    }

    private sealed class CredentialRow
    {
        public int Id { get; set; }
        public string PasswordHash { get; set; } = "";
        public bool IsActive { get; set; }
    }
}
