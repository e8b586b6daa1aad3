namespace SchoolMS.Core.Exams;

/// <summary>One subject of one student, across every chosen exam.</summary>
public sealed record SubjectResult(
    Subject Subject,
    IReadOnlyDictionary<int, MarkEntry> ByExam,
    Marks Obtained,
    Marks Max,
    Marks Pass,
    decimal Percent,
    string Grade,
    bool Passed,
    bool Complete);

/// <summary>One student's overall result for the whole report.</summary>
public sealed record StudentResult(
    ResultStudent Student,
    IReadOnlyList<SubjectResult> Subjects,
    Marks Obtained,
    Marks Max,
    decimal Percent,
    string Grade,
    bool Passed,
    bool Complete,
    int? Rank)
{
    /// <summary>The result in plain words, as printed on the report.</summary>
    public string ResultText => Max.Tenths == 0
        ? "Not started"
        : Complete
            ? (Passed ? "Pass" : "Needs improvement")
            : "Incomplete";
}

public static class ResultCalculator
{
    /// <summary>Shown as the grade when there is nothing to grade.</summary>
    public const string NoGrade = "—";

    /// <summary>
    /// Work the result out from raw marks. Nothing is stored. A paper counts only once
    /// marks have been entered for it in the class; a student with no marks on such a
    /// paper scores nothing on it, and the subject is not complete.
    /// </summary>
    public static List<StudentResult> Calculate(ClassMarks data, GradeScale scale)
    {
        // Only (exam, subject) pairs that have at least one mark entry for someone in the class
        // count towards totals; a paper with no entries yet adds nothing to max or pass.
        var assigned = data.Entries.Keys.Select(k => (k.Item2, k.Item3)).ToHashSet();
        var students = new List<StudentResult>();

        foreach (var s in data.Students)
        {
            var subjects = new List<SubjectResult>();

            foreach (var sub in data.Subjects)
            {
                var byExam = new Dictionary<int, MarkEntry>();
                var obtained = Marks.Zero;
                var max = Marks.Zero;
                var pass = Marks.Zero;
                var complete = true;
                var any = false;

                foreach (var exam in data.Exams)
                {
                    // An exam without a paper for this subject is skipped entirely, so it gets no
                    // key in ByExam.
                    if (!data.Papers.TryGetValue((exam.Id, sub.Id), out var paper))
                        continue;
                    any = true;

                    data.Entries.TryGetValue((s.EnrollmentId, exam.Id, sub.Id), out var entry);
                    // A missing entry is stored as null, so ByExam holds a key for every exam that
                    // has a paper, even one the student has no mark for.
                    byExam[exam.Id] = entry!;

                    if (assigned.Contains((exam.Id, sub.Id)))
                    {
                        // The paper is marked but this student has none on it: the paper still
                        // adds to max and pass while the student gains zero.
                        if (entry is null) complete = false;
                        obtained += entry?.Counted ?? Marks.Zero;
                        max += paper.MaxMarks;
                        pass += paper.PassMarks;
                    }
                }

                // A subject with no paper in any chosen exam is left out of the student's result.
                if (!any) continue;

                var percent = Percent(obtained, max);
                subjects.Add(new SubjectResult(
                    sub, byExam, obtained, max, pass,
                    percent,
                    max.Tenths == 0 ? NoGrade : scale.For(percent).Grade,
                    obtained >= pass,
                    complete));
            }

            var tObtained = subjects.Aggregate(Marks.Zero, (acc, r) => acc + r.Obtained);
            var tMax = subjects.Aggregate(Marks.Zero, (acc, r) => acc + r.Max);
            var tPercent = Percent(tObtained, tMax);
            // With no marks possible there is nothing to be complete about, so a student with zero
            // max is never ranked.
            var allComplete = tMax.Tenths > 0 && subjects.All(s => s.Complete);

            students.Add(new StudentResult(
                s, subjects,
                tObtained, tMax,
                tPercent,
                tMax.Tenths == 0 ? NoGrade : scale.For(tPercent).Grade,
                subjects.All(s => s.Passed),
                allComplete,
                null));
        }

        // Rank by percentage, ties share a place. An incomplete result is not ranked.
        var ranked = students.Where(r => r.Complete).Select(r => r.Percent).Distinct()
                             .OrderByDescending(p => p).ToList();
        // Dense ranking over distinct percentages: 91.5, 91.5, 88 give ranks 1, 1, 2, not 1, 1, 3.
        return students.Select(r => r.Complete ? r with { Rank = ranked.IndexOf(r.Percent) + 1 } : r).ToList();
    }

    /// <summary>Percentage credited, to two places. With nothing to score out of it is zero.</summary>
    public static decimal Percent(Marks obtained, Marks max)
        => max.Tenths == 0 ? 0 : Math.Round((decimal)obtained.Tenths * 100 / max.Tenths, 2);
}
