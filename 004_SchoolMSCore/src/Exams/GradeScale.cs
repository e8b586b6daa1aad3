namespace SchoolMS.Core.Exams;

/// <summary>
/// One band: at or above the minimum percentage, this grade and remark.
/// </summary>
public sealed record GradeBand(decimal MinPercent, string Grade, string Remark);

/// <summary>
/// Percentage to grade. Pure.
/// </summary>
public sealed class GradeScale
{
    /// <summary>
    /// Sorted highest minimum first, so the first band whose minimum is at or below the percentage
    /// is the right one.
    /// </summary>
    public GradeScale(IEnumerable<GradeBand> bands) =>
        Bands = bands.OrderByDescending(b => b.MinPercent).ToList();

    public IReadOnlyList<GradeBand> Bands { get; }

    /// <summary>
    /// Below every minimum falls to the lowest band; with no bands at all the grade is "—".
    /// </summary>
    public GradeBand For(decimal percent) =>
        Bands.FirstOrDefault(b => percent >= b.MinPercent)
        ?? Bands.LastOrDefault()
        ?? new GradeBand(0, "—", "");

    /// <summary>The CBSE single-subject boundaries.</summary>
    public static GradeScale Cbse { get; } = new(
    [
       new(91, "A1", "Outstanding"),
       new(81, "A2", "Excellent"),
       new(71, "B1", "Very good"),
       new(61, "B2", "Good"),
       new(51, "C1", "Above average"),
       new(41, "C2", "Average"),
       new(33, "D", "Satisfactory"),
       new(0,  "E", "Needs improvement"),
   ]);
}
