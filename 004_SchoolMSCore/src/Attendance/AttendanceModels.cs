using SchoolMS.Core.Students;

namespace SchoolMS.Core.Attendance;

/// <summary>A school holiday on one date.</summary>
public sealed class Holiday
{
    public DateOnly Date { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>Who last marked a sheet, and when (local time).</summary>
public sealed record SheetInfo(string MarkedBy, DateTime MarkedAt);

/// <summary>One person's mark to save: an enrollment id for students, a staff id for staff.</summary>
public sealed record AttendanceEntry(int PersonId, AttendanceStatus Status, string Remarks);

/// <summary>One student on a class's attendance sheet; Status is null until marked.</summary>
public sealed class StudentAttendanceRow
{
    public int EnrollmentId { get; set; }
    public int StudentId { get; set; }
    public string AdmissionNo { get; set; } = "";
    public string Name { get; set; } = "";
    public Gender Gender { get; set; }
    public int? RollNo { get; set; }
    public string? SectionName { get; set; }
    public AttendanceStatus? Status { get; set; }
    public string Remarks { get; set; } = "";
}

/// <summary>Counts of marked days. A half day counts as half a day present.</summary>
public sealed record AttendanceSummary(int Present, int Absent, int Leave, int HalfDay)
{
    public int MarkedDays => Present + Absent + Leave + HalfDay;

    /// <summary>Share of marked days present, to two places; zero when nothing is marked.</summary>
    public decimal Percent => MarkedDays == 0 ? 0 : Math.Round((Present + HalfDay * 0.5m) * 100 / MarkedDays, 2);

    public static AttendanceSummary From(IEnumerable<AttendanceStatus> days)
    {
        var list = days.ToList();
        return new AttendanceSummary(
            list.Count(d => d == AttendanceStatus.Present), list.Count(d => d == AttendanceStatus.Absent),
            list.Count(d => d == AttendanceStatus.Leave), list.Count(d => d == AttendanceStatus.HalfDay));
    }
}

/// <summary>Which days the school is open: every day but the weekly offs and the holidays.</summary>
public sealed class SchoolCalendar(IReadOnlySet<DayOfWeek> weeklyOff, IReadOnlyDictionary<DateOnly, string> holidays)
{
    public bool IsWeeklyOff(DateOnly date) => weeklyOff.Contains(date.DayOfWeek);

    /// <summary>The holiday's name, or null on a day that is not a holiday.</summary>
    public string? HolidayName(DateOnly date) => holidays.GetValueOrDefault(date);

    public bool IsWorkingDay(DateOnly date) => !IsWeeklyOff(date) && HolidayName(date) is null;

    /// <summary>Working days from one date to another, both included.</summary>
    public int WorkingDays(DateOnly from, DateOnly to)
    {
        var count = 0;
        for (var d = from; d <= to; d = d.AddDays(1))
            if (IsWorkingDay(d)) count++;
        return count;
    }
}
