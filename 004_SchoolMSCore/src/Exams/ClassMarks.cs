namespace SchoolMS.Core.Exams;

/// <summary>A class's students and marks for a set of exams, pivoted for the result grid.</summary>
public sealed class ClassMarks
{
    public required IReadOnlyList<Exam> Exams { get; init; }
    public required IReadOnlyList<Subject> Subjects { get; init; }
    /// <summary>(exam, subject) -> paper. A pair not present was not scheduled.</summary>
    public required IReadOnlyDictionary<(int exam, int subject), ExamPaper> Papers { get; init; }
    public required IReadOnlyList<ResultStudent> Students { get; init; }
    /// <summary>(enrollment, exam, subject) -> the entry.</summary>
    public required IReadOnlyDictionary<(int enrollment, int exam, int subject), MarkEntry> Entries { get; init; }
}

/// <summary>
/// RollNo is null where no roll number has been given.
/// </summary>
public sealed record ResultStudent(int EnrollmentId, int StudentId, string Name, string AdmissionNo, int? RollNo);
