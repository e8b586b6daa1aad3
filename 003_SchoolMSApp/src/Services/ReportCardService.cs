using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SchoolMS.Core;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Exams;
using SchoolMS.Data.Repositories;
using SchoolMS.Reports;

namespace SchoolMS.App.Services;

/// <summary>
/// Produces the report card PDFs — for a whole class or one section, and for one student across
/// all exams. Builds the per-student result, adds each student's remark, attendance and photo,
/// then hands the document to the PrintService.
/// </summary>
public sealed class ReportCardService
{
    private readonly ExamRepository _exams;
    private readonly StudentRepository _students;
    private readonly AttendanceRepository _attendance;
    private readonly AppSession _session;
    private readonly PrintService _print;
    private readonly UiService _ui;

    public ReportCardService(ExamRepository exams, StudentRepository students, AttendanceRepository attendance,
                             AppSession session, PrintService print, UiService ui)
    {
        _exams = exams;
        _students = students;
        _attendance = attendance;
        _session = session;
        _print = print;
        _ui = ui;
    }

    /// <summary>Calculates a class's results over the given exams, optionally narrowed to one
    /// section.</summary>
    public async Task<(List<StudentResult> Results, ClassMarks Data, GradeScale Scale)>
        CalculateAsync(int classId, int? sectionId, IReadOnlyList<Exam> examList)
    {
        // Marks are loaded for the whole class, not the section, so ranks and class-wide figures
        // are computed against every student before any section filter applies.
        var data = await _exams.GetClassMarksAsync(_session.SessionId, classId, null, examList);
        var scale = await _exams.GetGradeScaleAsync();
        var results = ResultCalculator.Calculate(data, scale);

        // Narrowing happens after calculation: the section query only supplies which enrollments
        // to keep, and the results retain their class-wide values.
        if (sectionId != null)
        {
            var sec = await _exams.GetClassMarksAsync(_session.SessionId, classId, sectionId, examList);
            // Matching is by enrollment id, so a student is kept only if the section's own marks
            // query lists that enrollment.
            var inSection = sec.Students.Select(s => s.EnrollmentId).ToHashSet();
            results = results.Where(r => inSection.Contains(r.Student.EnrollmentId)).ToList();
        }
        return (results, data, scale);
    }

    /// <summary>The remark, attendance and photo flanking each student's result, as the
    /// report card wants to show them.</summary>
    public async Task<List<ReportCardData>> BuildCardsAsync(IEnumerable<StudentResult> results,
                                                            ClassMarks data, string classSection, int classSize)
    {
        var list = results.ToList();
        // Remarks are fetched once for all students; a student with no remark gets an empty string
        // rather than a missing entry.
        var remarks = await _exams.GetRemarksAsync(list.Select(r => r.Student.EnrollmentId));
        var cards = new List<ReportCardData>();
        foreach (var r in list)
        {
            // A student not found leaves father, mother and birth date blank instead of failing
            // the whole batch.
            var student = await _students.GetAsync(r.Student.StudentId);
            var history = await _attendance.GetStudentHistoryAsync(r.Student.StudentId, _session.SessionId);
            cards.Add(new ReportCardData
            {
                Result = r,
                Exams = data.Exams,
                Papers = data.Papers,
                SessionName = _session.WorkingSession?.Name ?? "",
                ClassSection = classSection,
                FatherName = student?.FatherName ?? "",
                MotherName = student?.MotherName ?? "",
                DateOfBirth = student?.DateOfBirth,
                Photo = await _students.GetPhotoAsync(r.Student.StudentId),
                Attendance = AttendanceSummary.From(history.Values),
                Remarks = remarks.GetValueOrDefault(r.Student.EnrollmentId, ""),
                ClassSize = classSize,
            });
        }
        return cards;
    }

    /// <summary>Prints the report card of one student across every exam this session. Shows a
    /// notice instead when the student has nothing to show.</summary>
    public async Task ShowForStudentAsync(int studentId, int classId, string classSection)
    {
        try
        {
            // Every exam of the session is used, so the card spans the full year, not a chosen
            // subset.
            var list = await _exams.GetExamsAsync(_session.SessionId);
            if (list.Count == 0)
            {
                _ui.ShowToast("No exams are set up for this session yet.", ToastKind.Info);
                return;
            }
            // The whole class is calculated so the student's standing and the class size come from
            // all classmates.
            var (results, data, scale) = await CalculateAsync(classId, null, list);
            var mine = results.Where(r => r.Student.StudentId == studentId).ToList();
            // Checking the first match's subjects covers a class with students but no papers set
            // up; an empty card is never printed.
            if (mine.Count == 0 || mine[0].Subjects.Count == 0)
            {
                _ui.ShowToast("No subjects are set up for this class yet.", ToastKind.Info);
                return;
            }
            // Class size is the count of all results in the class, not the single card being
            // printed.
            var cards = await BuildCardsAsync(mine, data, classSection, results.Count);
            await _print.ShowDocumentAsync(
                new ReportCardDocument(cards, _session.School, scale),
                $"Report card — {mine[0].Student.Name}",
                $"Report card {mine[0].Student.Name} {_session.WorkingSession?.Name}.pdf");
        }
        catch (Exception ex) { _ui.ShowError(ex); }
    }
}
