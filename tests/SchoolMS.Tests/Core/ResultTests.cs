using SchoolMS.Core.Exams;

namespace SchoolMS.Tests.Core;

public class ResultTests
{
    [Fact]
    public void Grade_scale_picks_the_highest_band_reached_and_falls_to_the_lowest()
    {
        // A band is reached at its lower bound, and 90.99 falls short of A1.
        Assert.Equal("A1", GradeScale.Cbse.For(91).Grade);
        Assert.Equal("A2", GradeScale.Cbse.For(90.99m).Grade);
        // Below every band falls to the lowest band, not to no grade.
        Assert.Equal("B", new GradeScale([new(50, "A", ""), new(40, "B", "")]).For(10).Grade);
        // An empty scale grades as "—".
        Assert.Equal("—", new GradeScale([]).For(50).Grade);
    }

    [Fact]
    public void Marks_parse_one_decimal_place_and_add_exactly()
    {
        Assert.True(Marks.TryParse("74.50", out var a));
        // A trailing zero is allowed, but a real second decimal place is refused.
        Assert.False(Marks.TryParse("33.25", out _));
        Assert.False(Marks.TryParse("-1", out _));
        // Marks add in tenths, so 74.5 + 0.3 is exactly 74.8.
        Assert.Equal("74.8", (a + Marks.FromDecimal(0.3m)).ToString());
        // Absent shows AB whatever mark is stored.
        Assert.Equal("AB", new MarkEntry(new Marks(500), true).Display);
    }

    [Fact]
    public void Results_total_marked_papers_rank_densely_and_leave_incomplete_unranked()
    {
        var math = new Subject { Id = 1, Name = "Maths" };
        var art = new Subject { Id = 2, Name = "Art" };
        var exam = new Exam { Id = 7, Name = "Annual" };
        var students = Enumerable.Range(1, 4).Select(i => new ResultStudent(i, i, $"S{i}", $"A{i}", i)).ToList();
        Marks m(int v) => Marks.FromDecimal(v);
        var entries = new Dictionary<(int, int, int), MarkEntry>
        {
            [(1, 7, 1)] = new(m(90), false),
            [(2, 7, 1)] = new(m(90), false),
            [(3, 7, 1)] = new(m(20), false),
            // Student 4 has no mark on a marked paper: incomplete and unranked.
        };
        var data = new ClassMarks
        {
            Exams = [exam],
            Subjects = [math, art],
            // Art has a paper but no marks yet, so it adds nothing to max.
            Papers = new Dictionary<(int, int), ExamPaper>
            {
                // Maths paper: max 100, pass 33.
                [(7, 1)] = new(7, 1, 1, m(100), m(33)),
                [(7, 2)] = new(7, 1, 2, m(50), m(17)),
            },
            Students = students,
            Entries = entries,
        };

        var results = ResultCalculator.Calculate(data, GradeScale.Cbse);

        // Dense ranking: the two 90s share 1 and the next student is 2, not 3.
        Assert.Equal([1, 1, 2, null], results.Select(r => r.Rank));
        Assert.Equal((90m, "A2", "Pass"), (results[0].Percent, results[0].Grade, results[0].ResultText));
        Assert.Equal(m(100), results[0].Max);
        // Below the pass mark reads as needing improvement, not fail.
        Assert.Equal("Needs improvement", results[2].ResultText);
        Assert.Equal("Incomplete", results[3].ResultText);
        Assert.Equal(ResultCalculator.NoGrade, results[0].Subjects.Single(s => s.Subject == art).Grade);
        // One in three is 33.33, two places.
        Assert.Equal(33.33m, ResultCalculator.Percent(new Marks(1), new Marks(3)));
    }
}
