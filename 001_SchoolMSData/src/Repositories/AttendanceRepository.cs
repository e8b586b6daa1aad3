using Dapper;
using Microsoft.Data.Sqlite;

using SchoolMS.Core;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Auth;
using SchoolMS.Core.People;

namespace SchoolMS.Data.Repositories;

/// <summary>
/// Counts for one class on one day. Marked counts students with any record, and Present and HalfDay
/// are subsets of Marked.
/// </summary>
public sealed class ClassDayOverview
{
    public int ClassId { get; set; }
    public string ClassName { get; set; } = "";
    public int Students { get; set; }
    public int Marked { get; set; }
    public int Present { get; set; }
    public int HalfDay { get; set; }
}

public sealed class AttendanceMonth
{
    public required int PersonId { get; init; }
    public required string Name { get; init; }
    public required string Code { get; init; }
    public int? RollNo { get; init; }
    /// <summary>
    /// Holds only the dates that have a record, so unmarked days are absent and not counted in
    /// Summary.
    /// </summary>
    public required Dictionary<DateOnly, AttendanceStatus> Days { get; init; }

    /// <summary>
    /// Recomputed on every read from Days.
    /// </summary>
    public AttendanceSummary Summary => AttendanceSummary.From(Days.Values);
}
