namespace SchoolMS.Core.Attendance;

/// <summary>A day's mark; stored by name. Present is the default of an unmarked row.</summary>
public enum AttendanceStatus { Present, Absent, Leave, HalfDay }
