using SchoolMS.Core;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.Tests.Data;

/// <summary>The set-up school's ids and a quick admission, shared by the Data tests.</summary>
internal static class Seed
{
    public static readonly UserContext Admin = TestDb.Admin;

    public static Money Rs(decimal rupees) => Money.FromRupees(rupees);

    /// <summary>Runs the first-run setup; gives the current session, class I with its sections A and B, and class II.</summary>
    public static async Task<(int Session, int ClassI, int SectionA, int SectionB, int ClassII)> SchoolAsync(this TestDb db)
    {
        await db.SetupAsync();
        var academic = new AcademicRepository(db.Factory);
        var classes = await academic.GetClassesAsync();
        var sections = (await academic.GetSectionsAsync()).Where(s => s.ClassId == classes[0].Id).ToList();
        return ((await academic.GetCurrentSessionAsync())!.Id, classes[0].Id, sections.Single(s => s.Name == "A").Id,
            sections.Single(s => s.Name == "B").Id, classes[1].Id);
    }

    public static Task<int> AdmitAsync(this TestDb db, string admissionNo, string name, Placement placement) =>
        new StudentRepository(db.Factory).CreateAsync(Admin,
            new Student { AdmissionNo = admissionNo, Name = name, AdmissionDate = new DateOnly(2026, 4, 1), Gender = Gender.Female },
            placement, PhotoChange.Unchanged, []);

    /// <summary>A signed-in user of a role, for checks that stop before the database.</summary>
    public static UserContext As(Role role) => new(9, role.ToString(), role.ToString(), role);

    public static Task<InvalidOperationException> Refused(Func<Task> action) => Assert.ThrowsAsync<InvalidOperationException>(action);

    public static Task<UnauthorizedAccessException> Denied(Func<Task> action) => Assert.ThrowsAsync<UnauthorizedAccessException>(action);

    /// <summary>A receipt line that pays an instalment's whole balance.</summary>
    public static ReceiptLine Pay(this InstallmentDue due) => new(due.FeeHeadId, due.FeeHeadName, due.Period.Key, due.Period.Label, due.Balance);
}
