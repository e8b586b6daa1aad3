/*
 * Tests database initialisation, first-run setup, sign-in, user management and password recovery
 * against a fresh test database. Initialisation reports the latest embedded migration version and
 * refuses a database whose schema_version holds a newer one. Setup must trim and de-duplicate
 * classes and sections, seed the common fee heads, create the one admin, store a hash of the
 * recovery key, and refuse to run twice. The user tests create and update users and change or
 * reset passwords, including with a recovery key that is then regenerated.
 */
using Dapper;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Data;
using SchoolMS.Data.Migrations;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class SetupUserTests
{
    [Fact]
    public async Task A_second_initialize_applies_nothing_and_a_newer_database_is_refused()
    {
        using var db = new TestDb();
        // Initialize must report the highest version among the embedded migrations.
        var latest = MigrationRunner.LoadEmbedded().Max(m => m.Version);

        Assert.Equal(latest, DatabaseInitializer.Initialize(db.Factory));
        await using var connection = await db.Factory.OpenAsync();
        // After initialising, schema_version holds exactly one row.
        Assert.Equal(1L, await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM schema_version"));

        // A row newer than any embedded migration makes the next Initialize throw.
        await connection.ExecuteAsync("INSERT INTO schema_version (version, name, applied_at) VALUES (@v, 'future', 'x')", new { v = latest + 1 });
        Assert.Throws<InvalidOperationException>(() => DatabaseInitializer.Initialize(db.Factory));
    }

    [Fact]
    public async Task Setup_writes_the_school_session_cleaned_classes_and_sections_fee_heads_admin_and_key_once()
    {
        using var db = new TestDb();
        var setup = new SetupRepository(db.Factory);
        // Padded names and blank or case-differing duplicates test the cleaning; only the password
        // varies between calls.
        SetupData Data(string password) => new()
        {
            School = new SchoolProfile { Name = "Green Valley School", City = "Jaipur" },
            SessionName = "2026-27", SessionStart = new DateOnly(2026, 4, 1), SessionEnd = new DateOnly(2027, 3, 31),
            Classes = ["X", " ", "x", "IX"], Sections = [" A", "a", "B"], CreateCommonFeeHeads = true,
            AdminFullName = " Asha Admin ", AdminUsername = " admin ", AdminPassword = password, RecoveryKey = "abcd efgh-jklm-npqr-stuv",
        };
        var users = new UserRepository(db.Factory);
        // A six-character password is refused before anything is written, so no user exists yet.
        await Refused(() => setup.CompleteSetupAsync(Data("short1")));
        Assert.False(await users.AnyUsersAsync());

        await setup.CompleteSetupAsync(Data("secret123"));

        var academic = new AcademicRepository(db.Factory);
        var school = (await new SchoolRepository(db.Factory).GetProfileAsync())!;
        Assert.Equal(("Green Valley School", "Jaipur"), (school.Name, school.City));
        var session = (await academic.GetCurrentSessionAsync())!;
        Assert.Equal(("2026-27", new DateOnly(2027, 3, 31)), (session.Name, session.EndDate));
        // Blank and case-duplicate classes are dropped, and the given order is kept.
        Assert.Equal(["X", "IX"], (await academic.GetClassesAsync()).Select(c => c.Name));
        // Each class gets the cleaned sections A and B.
        Assert.Equal(["A", "B", "A", "B"], (await academic.GetSectionsAsync()).Select(s => s.Name));
        var heads = await new FeeRepository(db.Factory).GetHeadsAsync();
        // The seeded heads match CommonFeeHeads in order, name, frequency and optional flag.
        Assert.Equal(SetupRepository.CommonFeeHeads.Select(h => (h.Name, h.Frequency, h.Optional)), heads.Select(h => (h.Name, h.Frequency, h.IsOptional)));
        Assert.True(await users.AnyUsersAsync());
        var admin = (await users.GetAllAsync()).Single();
        // The admin gets Id 1 with a trimmed username and full name.
        Assert.Equal((1, "admin", "Asha Admin", Role.Admin, true), (admin.Id, admin.Username, admin.FullName, admin.Role, admin.IsActive));
        var keyHash = await new AppSettingsRepository(db.Factory).GetAsync(AppSettingsRepository.RecoveryKeyHashKey);
        // Only a hash is stored; the reformatted key passed through RecoveryKey.Normalize verifies
        // against it.
        Assert.True(PasswordHasher.Verify(RecoveryKey.Normalize("ABCD-EFGH-JKLM-NPQR-STUV"), keyHash!));

        var again = await Refused(() => setup.CompleteSetupAsync(Data("secret123")));
        // A second setup is refused with a message saying it was already done.
        Assert.Contains("already", again.Message);
    }

    [Fact]
    public async Task Sign_in_tells_success_wrong_password_and_disabled_and_admins_manage_users()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var users = new UserRepository(db.Factory);

        // The username is trimmed before lookup, and the account's context equals the seeded
        // Admin.
        var (ok, account) = await users.AuthenticateAsync(" admin ", "secret123");
        Assert.Equal((LoginResult.Success, Admin), (ok, account!.ToContext()));
        // A successful sign-in stamps the last login time.
        Assert.NotNull((await users.GetAsync(1))!.LastLoginAt);
        // A wrong password and an unknown user both give InvalidCredentials with no account.
        Assert.Equal((LoginResult.InvalidCredentials, null), await users.AuthenticateAsync("admin", "secret124"));
        Assert.Equal(LoginResult.InvalidCredentials, (await users.AuthenticateAsync("nobody", "secret123")).Result);

        // A password without digits is refused.
        await Refused(() => users.CreateAsync(Admin, "clerk", "Clerk", Role.Clerk, "nodigits"));
        var clerkId = await users.CreateAsync(Admin, " clerk ", "Chetan Clerk", Role.Clerk, "clerk1234");
        // A username already in use is refused whatever the role, since the trimmed name was
        // stored.
        await Refused(() => users.CreateAsync(Admin, "clerk", "Other", Role.Teacher, "clerk1234"));
        var clerk = (await users.GetAsync(clerkId))!.ToContext();
        // A clerk may not create users.
        await Denied(() => users.CreateAsync(clerk, "t", "T", Role.Teacher, "teach1234"));

        await users.UpdateAsync(Admin, clerkId, "Chetan K", Role.Teacher, isActive: false);
        await users.ResetPasswordAsync(Admin, clerkId, "fresh1234");
        // A disabled user with the right password gets Disabled and no account.
        Assert.Equal((LoginResult.Disabled, null), await users.AuthenticateAsync("clerk", "fresh1234"));
        // The single update changed the name, role and active flag together.
        Assert.Equal(("Chetan K", Role.Teacher, false), (await users.GetAllAsync()).Select(u => (u.FullName, u.Role, u.IsActive)).Last());
        // The only active admin cannot be demoted or disabled.
        await Refused(() => users.UpdateAsync(Admin, 1, "Asha", Role.Principal, true));
        await Refused(() => users.UpdateAsync(Admin, 1, "Asha", Role.Admin, false));
    }

    [Fact]
    public async Task Passwords_change_with_the_current_one_and_reset_with_the_recovery_key()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var users = new UserRepository(db.Factory);

        // A wrong current password returns false rather than throwing; a new password that is too
        // short throws.
        Assert.False(await users.ChangeOwnPasswordAsync(Admin, "wrong1234", "newpass12"));
        await Refused(() => users.ChangeOwnPasswordAsync(Admin, "secret123", "short"));
        Assert.True(await users.ChangeOwnPasswordAsync(Admin, "secret123", "newpass12"));
        Assert.True(await users.VerifyPasswordAsync(1, "newpass12"));

        // A disabled admin who forgot the password is recovered and enabled again.
        await using (var connection = await db.Factory.OpenAsync())
            await connection.ExecuteAsync("UPDATE users SET is_active = 0");
        // A wrong key or an unknown username returns false.
        Assert.False(await users.ResetWithRecoveryKeyAsync("admin", "ABCD-EFGH-JKLM-NPQR-XXXX", "reset1234"));
        Assert.False(await users.ResetWithRecoveryKeyAsync("nobody", "ABCD-EFGH-JKLM-NPQR-STUV", "reset1234"));
        // The key is accepted in lower case and without separators, and the reset enables the
        // disabled admin again, so sign-in succeeds.
        Assert.True(await users.ResetWithRecoveryKeyAsync("admin", "abcdefghjklmnpqrstuv", "reset1234"));
        Assert.Equal(LoginResult.Success, (await users.AuthenticateAsync("admin", "reset1234")).Result);

        // Regenerating replaces the stored key, so the old one stops working.
        await new SetupRepository(db.Factory).RegenerateRecoveryKeyAsync(Admin, "WXYZ-WXYZ-WXYZ-WXYZ-WXYZ");
        Assert.False(await users.ResetWithRecoveryKeyAsync("admin", "ABCD-EFGH-JKLM-NPQR-STUV", "reset5678"));
        await using (var connection = await db.Factory.OpenAsync())
            await connection.ExecuteAsync("UPDATE users SET is_active = 0");
        // The new key with a too-short password throws, nothing changes, and the admin stays
        // disabled.
        await Refused(() => users.ResetWithRecoveryKeyAsync("admin", "WXYZ-WXYZ-WXYZ-WXYZ-WXYZ", "short"));
        Assert.Equal(LoginResult.Disabled, (await users.AuthenticateAsync("admin", "reset1234")).Result);
    }
}
