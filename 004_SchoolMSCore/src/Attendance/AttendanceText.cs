namespace SchoolMS.Core.Attendance;

/// Vocabulary for attendance reports and exports — one place each status means in words.
public static class AttendanceText
{
    /// The one-letter code an attendance report carries in its Code column.
    /// Any status other than present, absent or leave codes as "H".
    public static string Code(this AttendanceStatus status) => status switch
    {
        AttendanceStatus.Present => "P",
        AttendanceStatus.Absent => "A",
        AttendanceStatus.Leave => "L",
        _ => "H"
    };

    /// <summary>
    /// Statuses other than half day use their enum name as text, so renaming an enum member changes
    /// what reports print.
    /// </summary>
    public static string Describe(this AttendanceStatus status) => status switch
    {
        AttendanceStatus.HalfDay => "Half day",
        _ => status.ToString()
    };
}
