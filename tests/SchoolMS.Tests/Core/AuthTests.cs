using SchoolMS.Core.Attendance;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Certificates;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Payroll;
using SchoolMS.Core.Students;

namespace SchoolMS.Tests.Core;

public class AuthTests
{
    [Fact]
    public void Password_hashes_are_salted_and_verify_only_the_same_password()
    {
        var hash = PasswordHasher.Hash("secret123", iterations: 1_000);
        // Each hash carries its own salt, so hashing the same password twice gives different
        // strings.
        Assert.NotEqual(hash, PasswordHasher.Hash("secret123", iterations: 1_000));
        Assert.True(PasswordHasher.Verify("secret123", hash));
        Assert.False(PasswordHasher.Verify("secret124", hash));
        // A negative iteration count in a stored hash makes Verify return false instead of
        // throwing.
        Assert.False(PasswordHasher.Verify("secret123", "pbkdf2-sha512$-1$AA==$AA=="));
        // A salt that isn't valid Base64 also gives false, not an exception.
        Assert.False(PasswordHasher.Verify("secret123", "pbkdf2-sha512$1000$%%%$AA=="));
    }

    [Fact]
    public void Password_policy_wants_eight_characters_with_letters_and_digits()
    {
        Assert.Null(PasswordPolicy.Validate("abcdefg1"));
        Assert.NotNull(PasswordPolicy.Validate("abc1"));
        Assert.NotNull(PasswordPolicy.Validate("abcdefgh"));
        Assert.NotNull(PasswordPolicy.Validate(null));
    }

    [Fact]
    public void Recovery_keys_are_five_groups_and_normalize_ignores_dashes_and_case()
    {
        var key = RecoveryKey.Generate();
        // Five groups of four, with I, O, 0 and 1 left out of the alphabet.
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}(-[A-HJ-NP-Z2-9]{4}){4}$", key);
        // Normalize drops dashes and spaces and upper-cases, so a key typed in lower case with
        // spaced dashes still matches.
        Assert.Equal(key.Replace("-", ""), RecoveryKey.Normalize(key.ToLowerInvariant().Replace("-", " - ")));
    }

    [Fact]
    public void Roles_grant_through_the_one_table_and_aliases_share_a_right()
    {
        // Any Permission value that Admin does not hold fails this test.
        Assert.All(Enum.GetValues<Permission>(), p => Assert.True(RolePermissions.Has(Role.Admin, p)));
        Assert.True(RolePermissions.Has(Role.Clerk, Permission.FeesCollect));
        Assert.False(RolePermissions.Has(Role.Clerk, Permission.GiveDiscount));
        Assert.True(RolePermissions.Has(Role.Teacher, Permission.EditReportCard));
        // Users, settings and backup stay with Admin alone among these roles.
        foreach (var role in new[] { Role.Principal, Role.Accountant, Role.Clerk, Role.Teacher })
        {
            Assert.False(RolePermissions.Has(role, Permission.ManageUsers));
            Assert.False(RolePermissions.Has(role, Permission.SettingsEdit));
            Assert.False(RolePermissions.Has(role, Permission.BackupRestore));
        }
        var teacher = new UserContext(1, "t", "T", Role.Teacher);
        // Demand throws rather than returning false.
        Assert.Throws<UnauthorizedAccessException>(() => teacher.Demand(Permission.CancelReceipt));
        // An undefined role describes as an empty string.
        Assert.Equal("", RolePermissions.Describe((Role)99));
    }

    [Fact]
    public void Stored_enum_names_are_the_ones_the_sql_reads_back()
    {
        // Repositories store ToString() and compare with these literals in their SQL.
        Assert.Equal("TcIssued", StudentStatus.TransferCertificateIssued.ToString());
        // Several members are asserted under names other than the string they store. The stored
        // string on the left is what must not change.
        Assert.Equal("Transfer", CertificateType.TransferCertificate.ToString());
        Assert.Equal("BankTransfer", PaymentMode.NetBanking.ToString());
        Assert.Equal("Yearly", FeeFrequency.Annual.ToString());
        Assert.Equal("Percent", ConcessionKind.Percentage.ToString());
        Assert.Equal("FlatPerPeriod", FineType.FixedPerPeriod.ToString());
        Assert.Equal("Bank", SalaryPaymentMode.BankTransfer.ToString());
        Assert.Equal(("Fixed", "PercentOfGross", "Earning"), (ComponentCalc.Amount.ToString(), ComponentCalc.OfGross.ToString(), ComponentKind.Allowance.ToString()));
        Assert.Equal("HalfDay", AttendanceStatus.HalfDay.ToString());
        // Code gives the one-letter mark used on sheets.
        Assert.Equal("H", AttendanceStatus.HalfDay.Code());
    }
}
