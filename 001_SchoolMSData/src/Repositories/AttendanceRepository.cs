/*
 * Reads and writes attendance data: holidays, daily marks for a class of students, daily marks for
 * all staff, and monthly and per-day summaries. Sheet queries for one date left-join saved marks
 * onto the people who should appear, so unmarked people come back with a null status. They also
 * report who marked most recently. Save methods check a permission and reject future dates. They
 * then upsert one row per entry and write an audit line in the same transaction. Month queries
 * load the people and the marks in separate queries and merge them in Combine, which keys each
 * person's marks by date.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SchoolMS.Core;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Common;
using SchoolMS.Core.Staff;

namespace SchoolMS.Data.Repositories;

/// <summary>
/// One class's counts for a single date, filled by GetDayOverviewAsync. Students counts active
/// enrolled students, Marked counts those with any saved mark, and Present and HalfDay count those
/// two statuses.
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
    /// Holds only the dates that have a saved mark; unmarked days are absent rather than stored as
    /// null.
    /// </summary>
    public required Dictionary<DateOnly, AttendanceStatus> Days { get; init; }

    /// <summary>
    /// Recomputed from Days on every read.
    /// </summary>
    public AttendanceSummary Summary => AttendanceSummary.From(Days.Values);
}

public sealed class AttendanceRepository(SqliteConnectionFactory connectionFactory)
{
    // ----- holidays ------------------------------------------------------

    public async Task<IReadOnlyList<Holiday>> GetHolidaysAsync(DateOnly from, DateOnly to)
    {
        await using var connection = await connectionFactory.OpenAsync();
        // BETWEEN includes both ends of the range.
        var holidays = await connection.QueryAsync<Holiday>(
            "SELECT date, name FROM holidays WHERE date BETWEEN @from AND @to ORDER BY date",
            new { from, to });
        return holidays.AsList();
    }

    public async Task SaveHolidayAsync(UserContext user, DateOnly date, string name)
    {
        user.Demand(Permission.ManageSetup);
        // Validation runs before a connection is opened. The name is trimmed before storing and
        // auditing.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("Enter the name of the holiday.");
        }

        await using var connection = await connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Dates are unique, so saving a holiday on an existing date renames it instead of adding a
        // second one.
        await connection.ExecuteAsync(
            """
            INSERT INTO holidays (date, name) VALUES (@date, @name)
            ON CONFLICT (date) DO UPDATE SET name = excluded.name
            """,
            new { date, name = name.Trim() }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Save", nameof(Holiday), null, $"{date:yyyy-MM-dd}: {name.Trim()}");
        transaction.Commit();
    }

    public async Task DeleteHolidayAsync(UserContext user, DateOnly date)
    {
        user.Demand(Permission.ManageSetup);
        await using var connection = await connectionFactory.OpenAsync();
        // Runs without a transaction, and the audit line is written even when no holiday existed
        // on that date.
        await connection.ExecuteAsync("DELETE FROM holidays WHERE date = @date", new { date });
        await AuditRepository.WriteAsync(connection, null, user.Id, "Delete", nameof(Holiday), null, $"{date:yyyy-MM-dd}");
    }

    public async Task<SchoolCalendar> GetCalendarAsync(IReadOnlySet<DayOfWeek> weeklyOff, DateOnly from, DateOnly to)
    {
        var holidays = await GetHolidaysAsync(from, to);
        // Only holidays inside from..to are loaded, so the calendar treats dates outside that
        // range as having no holiday.
        return new SchoolCalendar(weeklyOff, holidays.ToDictionary(h => h.Date, h => h.Name));
    }

    // ----- student attendance (a whole class, one date) ------------------------

    /// <summary>The class as of a date: everyone enrolled in it, and the marks already saved.</summary>
    public async Task<(IReadOnlyList<StudentAttendanceRow> Rows, SheetInfo? Info)> GetStudentSheetAsync(
        int sessionId, int classId, int? sectionId, DateOnly date)
    {
        await using var connection = await connectionFactory.OpenAsync();
        var args = new { sessionId, classId, sectionId, date };

        // A null sectionId matches every section. In the sort, e.roll_no IS NULL is 0 for numbered
        // rows, so students with roll numbers come before those without. Each group is then sorted
        // by number and by case-insensitive name. status is null where no mark is saved for the
        // date.
        var rows = (await connection.QueryAsync<StudentAttendanceRow>(
            """
            SELECT e.id AS enrollment_id, s.id AS student_id, s.admission_no, s.name, s.gender, e.roll_no, sec.name AS section_name,
                   a.status, COALESCE(a.remarks, '') AS remarks
            FROM student_enrollments e
            JOIN students s ON s.id = e.student_id
            LEFT JOIN sections sec ON sec.id = e.section_id
            LEFT JOIN student_attendance a ON a.enrollment_id = e.id AND a.date = @date
            WHERE e.session_id = @sessionId AND e.class_id = @classId AND (@sectionId IS NULL OR e.section_id = @sectionId)
              AND s.status = 'Active'
            ORDER BY sec.name, e.roll_no IS NULL, e.roll_no, s.name COLLATE NOCASE
            """,
            args)).AsList();

        // Finds the user whose latest mark on this date is the newest and returns that time. It
        // yields no row, and so a null Info, when nothing is marked.
        var info = await connection.QueryFirstOrDefaultAsync<InfoRow>(
            """
            SELECT u.full_name AS marked_by, MAX(a.marked_at) AS marked_at
            FROM student_attendance a
            JOIN student_enrollments e ON e.id = a.enrollment_id
            JOIN users u ON u.id = a.marked_by
            WHERE a.date = @date AND e.session_id = @sessionId AND e.class_id = @classId AND (@sectionId IS NULL OR e.section_id = @sectionId)
            GROUP BY u.id ORDER BY MAX(a.marked_at) DESC LIMIT 1
            """,
            args);

        return (rows, info?.ToInfo());
    }

    public async Task SaveStudentMarksAsync(UserContext user, DateOnly date, IReadOnlyCollection<AttendanceEntry> entries, string description)
    {
        user.Demand(Permission.MarkStudentAttendance);
        // Today is allowed; only dates after the local current date throw.
        EnsureNotFuture(date);

        await using var connection = await connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        foreach (var entry in entries)
        {
            // PersonId is an enrollment id here. Re-marking an existing enrollment and date
            // replaces its status and remarks and stamps the current user and UTC time.
            await connection.ExecuteAsync(
                """
                INSERT INTO student_attendance (enrollment_id, date, status, remarks, marked_by)
                VALUES (@PersonId, @date, @status, @Remarks, @userId)
                ON CONFLICT (enrollment_id, date) DO UPDATE SET status = excluded.status, remarks = excluded.remarks,
                    marked_by = excluded.marked_by, marked_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                """,
                new { entry.PersonId, date, status = entry.Status.ToString(), Remarks = entry.Remarks.Trim(), userId = user.Id }, transaction);
        }

        // The audit text carries the caller's description and per-status counts from Counts.
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Mark", "StudentAttendance",
            null, $"{date:yyyy-MM-dd} {description}: {Counts(entries)}");
        transaction.Commit();
    }

    public async Task<IReadOnlyList<AttendanceMonth>> GetStudentMonthAsync(int sessionId, int classId, int? sectionId, DateOnly from, DateOnly to)
    {
        await using var connection = await connectionFactory.OpenAsync();
        var args = new { sessionId, classId, sectionId, from, to };

        var people = await connection.QueryAsync<PersonRow>(
            """
            SELECT e.id AS person_id, s.name, s.admission_no AS code, e.roll_no
            FROM student_enrollments e JOIN students s ON s.id = e.student_id
            LEFT JOIN sections sec ON sec.id = e.section_id
            WHERE e.session_id = @sessionId AND e.class_id = @classId AND (@sectionId IS NULL OR e.section_id = @sectionId)
              AND s.status = 'Active'
            ORDER BY sec.name, e.roll_no IS NULL, e.roll_no, s.name COLLATE NOCASE
            """, args);

        // This query does not filter on student status; Combine drops marks of students missing
        // from the people list.
        var marks = await connection.QueryAsync<MarkRow>(
            """
            SELECT a.enrollment_id AS person_id, a.date, a.status
            FROM student_attendance a JOIN student_enrollments e ON e.id = a.enrollment_id
            WHERE e.session_id = @sessionId AND e.class_id = @classId AND (@sectionId IS NULL OR e.section_id = @sectionId)
              AND a.date BETWEEN @from AND @to
            """, args);

        return Combine(people, marks);
    }

    /// <summary>A student's marks across all their classes in a session.</summary>
    public async Task<IReadOnlyDictionary<DateOnly, AttendanceStatus>> GetStudentHistoryAsync(int studentId, int sessionId)
    {
        await using var connection = await connectionFactory.OpenAsync();
        // Marks from every enrollment of the student in the session are merged and keyed by date.
        var marks = await connection.QueryAsync<MarkRow>(
            """
            SELECT a.enrollment_id AS person_id, a.date, a.status
            FROM student_attendance a JOIN student_enrollments e ON e.id = a.enrollment_id
            WHERE e.student_id = @studentId AND e.session_id = @sessionId
            """, new { studentId, sessionId });
        return marks.ToDictionary(m => m.Date, m => m.Status);
    }

    /// <summary>How each class did on a day.</summary>
    public async Task<IReadOnlyList<ClassDayOverview>> GetDayOverviewAsync(int sessionId, DateOnly date)
    {
        await using var connection = await connectionFactory.OpenAsync();
        // Inner joins from enrollments mean a class with no active enrolled students does not
        // appear. COUNT(a.status) counts only non-null marks, so Students minus Marked is the
        // number of unmarked students.
        var classes = await connection.QueryAsync<ClassDayOverview>(
            """
            SELECT c.id AS class_id, c.name AS class_name, COUNT(e.id) AS students, COUNT(a.status) AS marked,
                   SUM(CASE WHEN a.status = 'Present' THEN 1 ELSE 0 END) AS present,
                   SUM(CASE WHEN a.status = 'HalfDay' THEN 1 ELSE 0 END) AS half_day
            FROM student_enrollments e
            JOIN students s ON s.id = e.student_id AND s.status = 'Active'
            JOIN classes c ON c.id = e.class_id
            LEFT JOIN student_attendance a ON a.enrollment_id = e.id AND a.date = @date
            WHERE e.session_id = @sessionId
            GROUP BY c.id ORDER BY c.display_order
            """, new { sessionId, date });
        return classes.AsList();
    }

    // ----- staff attendance (the whole staff, one date) -------------------

    public async Task<(IReadOnlyList<(StaffMember Member, AttendanceStatus? Status, string Remarks)> Rows, SheetInfo? Info)> GetStaffSheetAsync(DateOnly date)
    {
        await using var connection = await connectionFactory.OpenAsync();

        // Lists active staff who joined on or before the date, each with their saved status for
        // that date if any.
        var rows = (await connection.QueryAsync<StaffSheetRow>(
            """
            SELECT s.id, s.employee_code, s.name, s.designation, s.gender, a.status, COALESCE(a.remarks, '') AS remarks
            FROM staff s LEFT JOIN staff_attendance a ON a.staff_id = s.id AND a.date = @date
            WHERE s.is_active = 1 AND s.join_date <= @date
            ORDER BY s.name COLLATE NOCASE
            """, new { date })).AsList();

        var info = await connection.QueryFirstOrDefaultAsync<InfoRow>(
            """
            SELECT u.full_name AS marked_by, MAX(a.marked_at) AS marked_at
            FROM staff_attendance a JOIN users u ON u.id = a.marked_by
            WHERE a.date = @date GROUP BY u.id ORDER BY MAX(a.marked_at) DESC LIMIT 1
            """, new { date });

        // The stored status text is parsed back with Enum.Parse, which throws on text that is not
        // a member name.
        var results = rows.Select(r => (new StaffMember
        {
            Id = r.Id,
            EmployeeCode = r.EmployeeCode,
            Name = r.Name,
            Designation = r.Designation,
        }, r.Status is null ? (AttendanceStatus?)null : Enum.Parse<AttendanceStatus>(r.Status), r.Remarks)).ToList();

        return (results, info?.ToInfo());
    }

    public async Task SaveStaffMarksAsync(UserContext user, DateOnly date, IReadOnlyCollection<AttendanceEntry> entries)
    {
        user.Demand(Permission.MarkStaffAttendance);
        EnsureNotFuture(date);

        await using var connection = await connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        foreach (var entry in entries)
        {
            // PersonId is a staff id here. The upsert works as for students, keyed on staff and
            // date.
            await connection.ExecuteAsync(
                """
                INSERT INTO staff_attendance (staff_id, date, status, remarks, marked_by)
                VALUES (@PersonId, @date, @status, @Remarks, @userId)
                ON CONFLICT (staff_id, date) DO UPDATE SET status = excluded.status, remarks = excluded.remarks,
                    marked_by = excluded.marked_by, marked_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                """,
                new { entry.PersonId, date, status = entry.Status.ToString(), Remarks = entry.Remarks.Trim(), userId = user.Id }, transaction);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Mark", "StaffAttendance", null, $"{date:yyyy-MM-dd}: {Counts(entries)}");
        transaction.Commit();
    }

    public async Task<IReadOnlyList<AttendanceMonth>> GetStaffMonthAsync(DateOnly from, DateOnly to)
    {
        await using var connection = await connectionFactory.OpenAsync();

        // Includes staff who left on or after the start of the range, so someone who left
        // mid-month still appears. Anyone who joined after the range ends is excluded.
        var people = await connection.QueryAsync<PersonRow>(
            """
            SELECT id AS person_id, name, employee_code AS code, NULL AS roll_no FROM staff
            WHERE (is_active = 1 OR left_date >= @from) AND join_date <= @to
            ORDER BY name COLLATE NOCASE
            """, new { from, to });

        var marks = await connection.QueryAsync<MarkRow>(
            "SELECT staff_id AS person_id, date, status FROM staff_attendance WHERE date BETWEEN @from AND @to", new { from, to });

        return Combine(people, marks);
    }

    private static void EnsureNotFuture(DateOnly date)
    {
        // Compares against the local machine date.
        if (date > DateOnly.FromDateTime(DateTime.Today))
        {
            throw new InvalidOperationException("Attendance cannot be marked for a future date.");
        }
    }

    private static string Counts(IEnumerable<AttendanceEntry> entries)
        => string.Join(", ", entries.GroupBy(e => e.Status).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}"));

    private static List<AttendanceMonth> Combine(IEnumerable<PersonRow> people, IEnumerable<MarkRow> marks)
    {
        // The mark queries can return marks for people missing from the people list; such marks
        // stay in this lookup and are never used.
        var byPerson = marks.GroupBy(m => m.PersonId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(m => m.Date, m => m.Status));

        // Keeps the people query's ordering. A person with no marks in range gets an empty Days
        // dictionary rather than null.
        return people.Select(p => new AttendanceMonth
        {
            PersonId = p.PersonId,
            Name = p.Name,
            Code = p.Code,
            RollNo = p.RollNo,
            Days = byPerson.GetValueOrDefault(p.PersonId) ?? [],
        }).ToList();
    }

    private sealed class PersonRow
    {
        public int PersonId { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public int? RollNo { get; set; }
    }

    private sealed class MarkRow
    {
        public int PersonId { get; set; }
        public DateOnly Date { get; set; }
        public AttendanceStatus Status { get; set; }
    }

    private sealed class InfoRow
    {
        public string MarkedBy { get; set; } = "";
        public string MarkedAt { get; set; } = "";

        /// <summary>
        /// marked_at is stored as UTC text. It is parsed assuming UTC and then converted to local
        /// time for display.
        /// </summary>
        public SheetInfo ToInfo() => new(MarkedBy, DateTime.Parse(MarkedAt, Formats.Invariant, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).ToLocalTime());
    }

    private sealed class StaffSheetRow
    {
        public int Id { get; set; }
        public string EmployeeCode { get; set; } = "";
        public string Name { get; set; } = "";
        public string Designation { get; set; } = "";
        public string Gender { get; set; } = "";
        public string? Status { get; set; }
        public string Remarks { get; set; } = "";
    }
}
