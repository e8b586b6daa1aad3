namespace SchoolMS.Core.Exams;

/// <summary>
/// A subject offered to a class in an exam, with its maximum and pass marks.
/// </summary>
public sealed record ExamPaper(int ExamId, int ClassId, int SubjectId, Marks MaxMarks, Marks PassMarks);
