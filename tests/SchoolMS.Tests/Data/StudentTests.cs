using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class StudentTests
{
    /// <summary>
    /// Builds a minimal student with a fixed admission date; the optional father's name lets one
    /// imported row be found by it.
    /// </summary>
    private static Student New(string admissionNo, string name, string father = "") =>
        new() { AdmissionNo = admissionNo, Name = name, FatherName = father, AdmissionDate = new DateOnly(2026, 4, 1) };

    [Fact]
    public async Task An_admission_keeps_placement_photo_and_optional_heads_and_an_edit_changes_only_what_it_is_given()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, sectionB, _) = await db.SchoolAsync();
        var students = new StudentRepository(db.Factory);
        var fees = new FeeRepository(db.Factory);
        // Transport Fee is looked up by name to serve as an optional fee head.
        var transport = (await fees.GetHeadsAsync()).Single(h => h.Name == "Transport Fee").Id;
        var student = new Student
        {
            AdmissionNo = " A7 ", AdmissionDate = new(2026, 4, 2), Name = " Asha ", Gender = Gender.Female,
            DateOfBirth = new(2019, 5, 5), Aadhaar = "1234 5678 9012",
        };

        // Placement is session, class I, section A and roll 3, and the photo bytes are stored. The
        // transport head is passed twice but saved once.
        var id = await students.CreateAsync(Admin, student, new(session, classI, sectionA, 3), new PhotoChange(false, [1, 2]), [transport, transport]);

        var saved = (await students.GetAsync(id))!;
        // The admission number and name come back trimmed, and the Aadhaar number comes back
        // without its spaces.
        Assert.Equal(("A7", "Asha", "123456789012", new DateOnly(2019, 5, 5), Gender.Female, StudentStatus.Active),
            (saved.AdmissionNo, saved.Name, saved.Aadhaar, saved.DateOfBirth, saved.Gender, saved.Status));
        Assert.Equal([1, 2], await students.GetPhotoAsync(id));
        Assert.Equal(("2026-27", "I - A", (int?)3), (await students.GetEnrollmentsAsync(id)).Select(e => (e.SessionName, e.ClassSection, e.RollNo)).Single());
        Assert.Equal([transport], (await fees.GetStudentSetupAsync(id, session)).OptionalHeadIds);
        // The next suggestion for prefix A follows A7 with A8.
        Assert.Equal("A8", await students.SuggestAdmissionNoAsync("A"));
        // Passing the student's own id excludes it, so the student's own number does not count as
        // taken.
        Assert.Equal((true, false), (await students.AdmissionNoExistsAsync("A7"), await students.AdmissionNoExistsAsync("A7", id)));

        // Refused returns the exception, so its message can be checked.
        var duplicate = await Refused(() => students.CreateAsync(Admin, New("A7", "Bina"), new(session, classI, null, null), PhotoChange.Unchanged, []));
        Assert.Contains("already used", duplicate.Message);

        saved.Notes = " Allergic ";
        // With PhotoChange.Unchanged the stored photo is kept, while the enrollment moves to
        // section B with no roll number.
        await students.UpdateAsync(Admin, saved, new(session, classI, sectionB, null), PhotoChange.Unchanged);
        Assert.Equal([1, 2], await students.GetPhotoAsync(id));
        // A null enrollment leaves placement alone, while a PhotoChange with null bytes clears the
        // photo.
        await students.UpdateAsync(Admin, saved, null, new PhotoChange(false, null));

        Assert.Null(await students.GetPhotoAsync(id));
        Assert.Equal("Allergic", (await students.GetAsync(id))!.Notes);
        Assert.Equal(("I - B", (int?)null), (await students.GetEnrollmentsAsync(id)).Select(e => (e.ClassSection, e.RollNo)).Single());
        await db.AdmitAsync("A8", "Bina", new(session, classI, null, null));
        saved.AdmissionNo = "A8";
        // Changing the admission number to one that another student holds is refused.
        await Refused(() => students.UpdateAsync(Admin, saved, null, PhotoChange.Unchanged));
    }

    [Fact]
    public async Task Imported_students_are_listed_by_filter_and_search_and_a_status_change_moves_them_out_of_the_active_list()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, sectionB, classII) = await db.SchoolAsync();
        var students = new StudentRepository(db.Factory);
        // A principal may not import.
        await Denied(() => students.ImportAsync(As(Role.Principal), session, [new(New("S0", "Dev"), classI, null, null)]));

        // Import returns the number of students added.
        Assert.Equal(3, await students.ImportAsync(Admin, session,
            [new(New("S1", "Bina", "Mohan"), classI, sectionA, 2), new(New("S2", "asha"), classI, sectionB, null), new(New("S3", "Chetan"), classII, null, null)]));
        // One number already used rolls back the whole import.
        await Refused(() => students.ImportAsync(Admin, session,
            [new(New("S4", "Dev"), classI, null, null), new(New("S1", "Esha"), classI, null, null)]));

        // The number list holds admission numbers lower-cased, as s3 shows.
        Assert.Contains("s3", await students.GetAdmissionNumbersAsync());
        async Task<string[]> Names(StudentFilter filter) => (await students.SearchAsync(filter)).Select(s => s.Name).ToArray();
        Assert.Equal(["Bina", "asha", "Chetan"], await Names(new(session)));
        Assert.Equal(["asha"], await Names(new(session, ClassId: classI, SectionId: sectionB)));
        // Search text is trimmed, ignores case and matches the father's name.
        Assert.Equal(["Bina"], await Names(new(session, Search: " mohan ")));
        // In a session with no enrollments every student still appears, labelled Not enrolled,
        // unless EnrolledOnly is set.
        Assert.Equal(["Not enrolled"], (await students.SearchAsync(new(session + 1))).Select(s => s.ClassSection).Distinct());
        Assert.Empty(await Names(new(session + 1, EnrolledOnly: true)));
        // Export with a class filter returns the class name, section name and roll number as
        // separate fields.
        var export = await students.GetForExportAsync(new(session, ClassId: classI));
        Assert.Equal([("S1", "I", "A", (int?)2), ("S2", "I", "B", null)], export.Select(e => (e.Student.AdmissionNo, e.ClassName, e.SectionName, e.RollNo)));

        var asha = (await students.SearchAsync(new(session, Search: "S2"))).Single().Id;
        // Marking a student as left records the date and a trimmed reason.
        await students.SetStatusAsync(Admin, asha, StudentStatus.Left, new DateOnly(2026, 9, 1), " moved ");
        var left = (await students.GetAsync(asha))!;
        Assert.Equal((StudentStatus.Left, new DateOnly(2026, 9, 1), "moved"), (left.Status, left.LeftDate, left.LeftReason));
        // The default filter lists only active students. Status Left lists the leavers, and a null
        // Status lists all three.
        Assert.Equal(["Bina", "Chetan"], await Names(new(session)));
        Assert.Equal(["asha"], await Names(new(session, Status: StudentStatus.Left)));
        Assert.Equal(3, (await Names(new(session, Status: null))).Length);

        // Returning to Active clears the left date and empties the reason, ignoring the date and
        // reason passed.
        await students.SetStatusAsync(Admin, asha, StudentStatus.Active, new DateOnly(2026, 9, 1), "back");
        var back = (await students.GetAsync(asha))!;
        Assert.Equal((StudentStatus.Active, null, ""), (back.Status, back.LeftDate, back.LeftReason));
    }

    [Fact]
    public async Task Roll_numbers_go_by_name_and_promotion_and_passing_out_move_students_on()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, sectionB, classII) = await db.SchoolAsync();
        var students = new StudentRepository(db.Factory);
        var chetan = await db.AdmitAsync("A1", "chetan", new(session, classI, sectionA, 9));
        var asha = await db.AdmitAsync("A2", "Asha", new(session, classI, sectionB, null));
        var bina = await db.AdmitAsync("A3", "bina", new(session, classI, sectionA, null));
        var aarav = await db.AdmitAsync("A4", "Aarav", new(session, classI, sectionA, 5));
        // Aarav leaves while holding roll 5, which the numbering below does not touch.
        await students.SetStatusAsync(Admin, aarav, StudentStatus.Left, null, null);

        // With a null section the whole class is numbered. The three active students are sorted by
        // name regardless of case and across sections A and B, so they get 1 to 3, replacing
        // chetan's 9.
        Assert.Equal(3, await students.AssignRollNumbersAsync(Admin, session, classI, null));
        var rolls = (await students.SearchAsync(new(session, Status: null))).ToDictionary(s => s.Name, s => s.RollNo);
        Assert.Equal((1, 2, 3, 5), (rolls["Asha"], rolls["bina"], rolls["chetan"], rolls["Aarav"]));

        var next = await new AcademicRepository(db.Factory).SaveSessionAsync(Admin, new AcademicSession { Name = "2027-28", StartDate = new(2027, 4, 1), EndDate = new(2028, 3, 31) });
        await Denied(() => students.PromoteAsync(As(Role.Clerk), [asha], next, classII, null));
        // Both promotions create enrollments in the new session. Promoting asha again after roll
        // numbers were assigned still counts, and it resets her roll number to null.
        Assert.Equal(2, await students.PromoteAsync(Admin, [asha, chetan], next, classII, null));
        await students.AssignRollNumbersAsync(Admin, next, classII, null);
        Assert.Equal(1, await students.PromoteAsync(Admin, [asha], next, classII, null));

        // Enrollments are listed newest session first.
        Assert.Equal([("2027-28", "II", null), ("2026-27", "I - B", (int?)1)],
            (await students.GetEnrollmentsAsync(asha)).Select(e => (e.SessionName, e.ClassSection, e.RollNo)));
        // The unknown id 999 is not counted, so only bina is marked.
        Assert.Equal(1, await students.MarkPassedOutAsync(Admin, [bina, 999], new DateOnly(2027, 3, 31)));
        var passed = (await students.GetAsync(bina))!;
        // Passing out sets the status, uses the given date as the left date, and records a fixed
        // reason.
        Assert.Equal((StudentStatus.PassedOut, new DateOnly(2027, 3, 31), "Passed out"), (passed.Status, passed.LeftDate, passed.LeftReason));
    }
}
