/*
 * Exercises certificate issuing and cancelling against a fresh test database, reading the
 * student's record back after each step. Issuing a transfer certificate moves the student to
 * TC-issued with a leaving date and reason, and blocks a second transfer while it stands.
 * Cancelling it restores the active status. Serial numbers run separately for each certificate
 * type, and a cancelled number is not reused.
 */
using SchoolMS.Core.Auth;
using SchoolMS.Core.Certificates;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class CertificateTests
{
    [Fact]
    public async Task A_transfer_certificate_takes_the_student_off_the_rolls_until_cancelled_and_serials_count_per_type()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, _, _) = await db.SchoolAsync();
        var asha = await db.AdmitAsync("A1", "Asha", new(session, classI, sectionA, null));
        var students = new StudentRepository(db.Factory);
        var certificates = new CertificateRepository(db.Factory);
        // Fills every field the type lists with a padded placeholder, so issuing passes the
        // required-field check and the trimming of stored values can be seen.
        Dictionary<string, string> Fields(CertificateType type) => CertificateFields.For(type).ToDictionary(f => f.Key, f => " x ");
        var tcFields = Fields(CertificateType.Transfer);
        tcFields[CertificateFields.LeavingDate] = "15-03-2027";
        tcFields[CertificateFields.Reason] = " Moved ";

        // Only a name and a whitespace-only reason are given; the refusal message names the reason
        // field, so a blank value counts as missing.
        var missing = await Refused(() => certificates.IssueAsync(Admin, CertificateType.Transfer, asha, session,
            new(2027, 3, 16), new Dictionary<string, string> { [CertificateFields.Name] = "Asha", [CertificateFields.Reason] = " " }));
        Assert.Contains("Reason for leaving", missing.Message);
        var bonafide = await certificates.IssueAsync(Admin, CertificateType.Bonafide, asha, session, new(2026, 6, 1), Fields(CertificateType.Bonafide));
        var tc = await certificates.IssueAsync(Admin, CertificateType.Transfer, asha, session, new(2027, 3, 16), tcFields);

        // Each type keeps its own counter, so both first certificates end in 0001 although the
        // bonafide was issued first; the reason comes back trimmed and the issuer and student
        // names are filled in from their records.
        Assert.Equal(("BC/0001", "TC/0001", "Moved", "Asha Admin", "Asha", new DateOnly(2027, 3, 16)),
            (bonafide.Number, tc.Number, tc.Field(CertificateFields.Reason), tc.IssuedByName, tc.StudentName, tc.IssuedOn));
        var student = (await students.GetAsync(asha))!;
        // The leaving date comes from the LeavingDate field, not the issue date, and the stored
        // reason is prefixed with the certificate number.
        Assert.Equal((StudentStatus.TcIssued, new DateOnly(2027, 3, 15), "TC/0001: Moved"), (student.Status, student.LeftDate, student.LeftReason));
        // A second transfer certificate is refused while the first one stands.
        await Refused(() => certificates.IssueAsync(Admin, CertificateType.Transfer, asha, session, new(2027, 3, 16), tcFields));
        // The number search matches regardless of case; with a type filter, the name search
        // returns only the bonafide.
        Assert.Equal([tc.Id], (await certificates.ListAsync(new(Search: "tc/0001"))).Select(c => c.Id));
        Assert.Equal([bonafide.Id], (await certificates.ListAsync(new(Type: CertificateType.Bonafide, Search: "Asha"))).Select(c => c.Id));

        await Denied(() => certificates.CancelAsync(As(Role.Clerk), tc.Id, "x"));
        await certificates.CancelAsync(Admin, tc.Id, " wrong date ");
        // A certificate that is already cancelled cannot be cancelled again.
        await Refused(() => certificates.CancelAsync(Admin, tc.Id, "again"));
        student = (await students.GetAsync(asha))!;
        // Cancelling restores Active, sets the leaving date to null and the reason to empty.
        Assert.Equal((StudentStatus.Active, null, ""), (student.Status, student.LeftDate, student.LeftReason));
        // By default the list still includes the cancelled certificate, flagged, with its reason
        // trimmed.
        Assert.Equal((true, "wrong date"), (await certificates.ListAsync(new(StudentId: asha))).Where(c => c.Id == tc.Id).Select(c => (c.IsCancelled, c.CancelReason)).Single());

        // A cancelled number is never given again.
        var again = await certificates.IssueAsync(Admin, CertificateType.Transfer, asha, session, new(2027, 3, 20), tcFields);
        Assert.Equal("TC/0002", again.Number);
        // With cancelled certificates excluded, only the newly issued transfer certificate
        // remains.
        Assert.Equal([again.Id], (await certificates.ListAsync(new(Type: CertificateType.Transfer, IncludeCancelled: false))).Select(c => c.Id));
    }
}
