/*
 * Tests the exam repository against a fresh database. It covers subjects, the subjects each class
 * takes in a session, exams, the grade scale, marks and remarks. The first test checks ordering,
 * duplicate refusals, deletion rules and the grade-scale checks. The second test sets a paper's
 * maximum and pass marks and saves marks for three admitted students. It reads them back per
 * sheet, for the whole class across exams, and as remarks.
 */
using SchoolMS.Core.Auth;
using SchoolMS.Core.Exams;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class ExamTests
{
    [Fact]
    public async Task Exam_setup_keeps_ordered_subjects_class_subjects_exams_and_a_grade_scale_from_zero()
    {
        using var db = new TestDb();
        var (session, classI, _, _, classII) = await db.SchoolAsync();
        var exams = new ExamRepository(db.Factory);

        var english = await exams.SaveSubjectAsync(Admin, new Subject { Name = "English", Code = "EN" });
        // The padded name is stored trimmed, as the later listing shows; a subject without a code
        // is accepted.
        var maths = await exams.SaveSubjectAsync(Admin, new Subject { Name = " Maths " });
        // A second subject with an existing name is refused.
        await Refused(() => exams.SaveSubjectAsync(Admin, new Subject { Name = "English" }));
        // Passing an Id updates that subject instead of adding one; here it is deactivated and its
        // code changed.
        await exams.SaveSubjectAsync(Admin, new Subject { Id = english, Name = "English", Code = "ENG", IsActive = false });
        // Moving by -1 shifts Maths one place up, ahead of English in every later listing.
        await exams.MoveSubjectAsync(Admin, maths, -1);
        Assert.Equal([("Maths", true), ("English", false)], (await exams.GetSubjectsAsync()).Select(s => (s.Name, s.IsActive)));
        // includeInactive: false drops the deactivated subject.
        Assert.Equal(["Maths"], (await exams.GetSubjectsAsync(includeInactive: false)).Select(s => s.Name));

        await exams.SaveClassSubjectsAsync(Admin, session, [classI, classII], [english, maths]);
        await exams.SaveClassSubjectsAsync(Admin, session, [classII], [maths]);
        Assert.Equal(["Maths", "English"], (await exams.GetClassSubjectsAsync(session, classI)).Select(s => s.Name));
        Assert.Equal(["Maths"], (await exams.GetClassSubjectsAsync(session, classII)).Select(s => s.Name));

        // StartDate is optional; the next exam is saved without one.
        var pt1 = await exams.SaveExamAsync(Admin, new Exam { SessionId = session, Name = "PT1", StartDate = new(2026, 7, 1) });
        var half = await exams.SaveExamAsync(Admin, new Exam { SessionId = session, Name = "Half Yearly" });
        // A second exam with the same name in the session is refused, and a teacher may not save
        // exams at all.
        await Refused(() => exams.SaveExamAsync(Admin, new Exam { SessionId = session, Name = "PT1" }));
        await Denied(() => exams.SaveExamAsync(As(Role.Teacher), new Exam { SessionId = session, Name = "X" }));
        // An exam whose papers are set but hold no marks may be deleted, its papers with it.
        await exams.SaveMarksAsync(Admin, await exams.GetPaperAsync(half, classI, english), []);
        await exams.DeleteExamAsync(Admin, half);
        Assert.Equal([(pt1, "PT1", (DateOnly?)new DateOnly(2026, 7, 1))], (await exams.GetExamsAsync(session)).Select(e => (e.Id, e.Name, e.StartDate)));

        // With no scale saved, the same built-in CBSE instance is returned.
        Assert.Same(GradeScale.Cbse, await exams.GetGradeScaleAsync());
        // Refused because no band starts at zero.
        await Refused(() => exams.SaveGradeScaleAsync(Admin, [new(33, "P", "")]));
        // Refused because two bands share the same lower bound.
        await Refused(() => exams.SaveGradeScaleAsync(Admin, [new(0, "F", ""), new(0, "E", "")]));
        await exams.SaveGradeScaleAsync(Admin, [new(0, " F ", "Fail"), new(33.5m, "P", "Pass")]);
        // Bands come back highest threshold first with trimmed grade letters, and a decimal
        // threshold such as 33.5 is kept.
        Assert.Equal([new GradeBand(33.5m, "P", "Pass"), new GradeBand(0, "F", "Fail")], (await exams.GetGradeScaleAsync()).Bands);
    }

    [Fact]
    public async Task Marks_are_checked_against_the_paper_and_read_back_per_sheet_and_for_the_class_with_remarks()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, _, _) = await db.SchoolAsync();
        await db.AdmitAsync("A1", "Asha", new(session, classI, sectionA, 1));
        await db.AdmitAsync("A2", "Bina", new(session, classI, sectionA, 2));
        await db.AdmitAsync("A3", "Chetan", new(session, classI, sectionA, 3));
        var exams = new ExamRepository(db.Factory);
        var english = await exams.SaveSubjectAsync(Admin, new Subject { Name = "English" });
        await exams.SaveClassSubjectsAsync(Admin, session, [classI], [english]);
        var exam = await exams.SaveExamAsync(Admin, new Exam { SessionId = session, Name = "PT1" });

        var paper = await exams.GetPaperAsync(exam, classI, english);
        // A paper fetched for the first time carries the repository's default maximum and pass
        // marks.
        Assert.Equal((ExamRepository.DefaultMax, ExamRepository.DefaultPass), (paper.MaxMarks, paper.PassMarks));
        var sheet = await exams.GetMarksSheetAsync(exam, session, classI, null, english);
        // Before any marks are saved, the sheet has a row for each student and none of them has an
        // entry.
        Assert.Equal(["Asha", "Bina", "Chetan"], sheet.Where(r => !r.HasEntry).Select(r => r.Name));
        // The paper is changed only in memory; saving the marks stores it too, as the read-back
        // further down shows.
        paper = paper with { MaxMarks = Marks.FromDecimal(50), PassMarks = Marks.FromDecimal(17) };
        // Three rows: a variable mark for the first student, the second absent with no mark, and
        // 30 for the third.
        MarksSheetEntry[] Entries(decimal first) =>
            [new(sheet[0].EnrollmentId, Marks.FromDecimal(first), false), new(sheet[1].EnrollmentId, null, true), new(sheet[2].EnrollmentId, Marks.FromDecimal(30), false)];
        // 50.5 is above the maximum of 50, so the whole save is refused.
        await Refused(() => exams.SaveMarksAsync(Admin, paper, Entries(50.5m)));
        // A pass mark of 51 above the maximum of 50 is refused.
        await Refused(() => exams.SaveMarksAsync(Admin, paper with { PassMarks = Marks.FromDecimal(51) }, Entries(40)));
        await Denied(() => exams.SaveMarksAsync(As(Role.Accountant), paper, Entries(40)));

        // Accepted, because 40.5 is within 50.
        await exams.SaveMarksAsync(Admin, paper, Entries(40.5m));
        // A blank cell that is not absent removes the stored mark.
        await exams.SaveMarksAsync(Admin, paper, [new(sheet[2].EnrollmentId, null, false)]);

        Assert.Equal(paper, await exams.GetPaperAsync(exam, classI, english));
        sheet = await exams.GetMarksSheetAsync(exam, session, classI, null, english);
        // Marks read back as tenths (40.5 becomes 405); the absent row keeps an entry without
        // marks, and the cleared row has no entry.
        Assert.Equal([(405, false, true), (null, true, true), ((int?)null, false, false)], sheet.Select(r => (r.Marks, r.IsAbsent, r.HasEntry)));
        var wall = await exams.GetClassMarksAsync(session, classI, null, await exams.GetExamsAsync(session));
        // Papers are keyed by (exam, subject) and entries by (enrollment, exam, subject); there
        // are three students but only two entries, since the third mark was removed.
        Assert.Equal((paper, 3, 2), (wall.Papers[(exam, english)], wall.Students.Count, wall.Entries.Count));
        Assert.Equal(new MarkEntry(Marks.FromDecimal(40.5m), false), wall.Entries[(sheet[0].EnrollmentId, exam, english)]);
        Assert.Equal(new MarkEntry(null, true), wall.Entries[(sheet[1].EnrollmentId, exam, english)]);
        // An exam that holds marks cannot be deleted.
        await Refused(() => exams.DeleteExamAsync(Admin, exam));

        await exams.SaveRemarksAsync(Admin, new Dictionary<int, string> { [sheet[0].EnrollmentId] = "Good", [sheet[1].EnrollmentId] = "Absent often" });
        // Only the first student's remark is overwritten, trimmed; the second student's remark
        // from the earlier call is kept.
        await exams.SaveRemarksAsync(Admin, new Dictionary<int, string> { [sheet[0].EnrollmentId] = " Very good " });
        var remarks = await exams.GetRemarksAsync(sheet.Select(r => r.EnrollmentId));
        // Only enrollments that have a remark appear, so the third student adds no key.
        Assert.Equal((2, "Very good", "Absent often"), (remarks.Count, remarks[sheet[0].EnrollmentId], remarks[sheet[1].EnrollmentId]));
    }
}
