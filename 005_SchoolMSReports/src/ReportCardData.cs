using SchoolMS.Core.Academic;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Common;
using SchoolMS.Core.Exams;

namespace SchoolMS.Reports;

/// <summary>
/// One card's inputs; each instance becomes one page group in ReportCardDocument.
/// </summary>
public sealed class ReportCardData
{
    public required StudentResult Result { get; init; }
    /// <summary>
    /// Order here sets the order of the exam columns on the card.
    /// </summary>
    public required IReadOnlyList<Exam> Exams { get; init; }
    /// <summary>
    /// Keyed by exam and subject; a missing pair prints the mark without its " / max" suffix.
    /// </summary>
    public required IReadOnlyDictionary<(int ExamId, int SubjectId), ExamPaper> Papers { get; init; }
    public required string SessionName { get; init; }
    public required string ClassSection { get; init; }
    public string FatherName { get; init; } = "";
    public string MotherName { get; init; } = "";
    public DateOnly? DateOfBirth { get; init; }
    public string Remarks { get; init; } = "";

    /// <summary>The student's passport photo, if one is on file.</summary>
    public byte[]? Photo { get; init; }

    /// <summary>Attendance summary, or null if not recorded.</summary>
    public AttendanceSummary? Attendance { get; init; }

    /// <summary>Pupils in the class, for showing "x of N".</summary>
    public int ClassSize { get; init; }
}
