namespace SchoolMS.App.ViewModels.Students;

/// <summary>One month's tally of a student's attendance, for the history panel.</summary>
public sealed record AttendanceMonthRow(
    string Month,
    int Present,
    int Absent,
    int Leave,
    int HalfDay,
    int Marked,
    string Percent);
