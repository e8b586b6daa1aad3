using SchoolMS.Core.Attendance;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Staff;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class AttendanceTests
{
    /// <summary>
    /// Marks for future dates are refused, so these tests work on today's date.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public async Task Holidays_are_kept_one_a_date_and_the_calendar_skips_them_and_the_weekly_off()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var attendance = new AttendanceRepository(db.Factory);
        var diwali = new DateOnly(2026, 11, 9);

        await attendance.SaveHolidayAsync(Admin, diwali, "Diwal");
        // A second save on the same date replaces the name, trimmed.
        await attendance.SaveHolidayAsync(Admin, diwali, " Diwali ");
        await attendance.SaveHolidayAsync(Admin, new DateOnly(2026, 12, 25), "Christmas");
        // A blank name is refused.
        await Refused(() => attendance.SaveHolidayAsync(Admin, diwali, " "));
        await Denied(() => attendance.SaveHolidayAsync(As(Role.Teacher), diwali, "x"));

        var calendar = await attendance.GetCalendarAsync(new HashSet<DayOfWeek> { DayOfWeek.Sunday }, new(2026, 11, 1), new(2026, 11, 30));
        // A holiday is not a working day.
        Assert.Equal(("Diwali", false), (calendar.HolidayName(diwali), calendar.IsWorkingDay(diwali)));
        // November 2026 has five Sundays and Diwali.
        Assert.Equal(24, calendar.WorkingDays(new(2026, 11, 1), new(2026, 11, 30)));
        // Delete goes by date, so the earlier "Diwal" save left nothing behind.
        await attendance.DeleteHolidayAsync(Admin, diwali);
        Assert.Equal(["Christmas"], (await attendance.GetHolidaysAsync(new(2026, 1, 1), new(2026, 12, 31))).Select(h => h.Name));
    }

    [Fact]
    public async Task A_class_sheet_saves_over_earlier_marks_and_feeds_the_month_history_and_day_overview()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, sectionB, classII) = await db.SchoolAsync();
        var asha = await db.AdmitAsync("A1", "Asha", new(session, classI, sectionA, 2));
        await db.AdmitAsync("A2", "bina", new(session, classI, sectionB, 1));
        await db.AdmitAsync("A3", "Chetan", new(session, classII, null, null));
        var attendance = new AttendanceRepository(db.Factory);

        // A null section means the whole class. Class II's student is left out, and no marks yet
        // means no sheet info.
        var (rows, info) = await attendance.GetStudentSheetAsync(session, classI, null, Today);
        Assert.Equal([("Asha", null), ("bina", null)], rows.Select(r => (r.Name, r.Status)));
        Assert.Null(info);
        var all = rows.Select(r => new AttendanceEntry(r.EnrollmentId, AttendanceStatus.Absent, "")).ToList();
        // A future date is refused.
        await Refused(() => attendance.SaveStudentMarksAsync(Admin, Today.AddDays(1), all, "I"));
        // Accountants cannot mark students.
        await Denied(() => attendance.SaveStudentMarksAsync(As(Role.Accountant), Today, all, "I"));

        await attendance.SaveStudentMarksAsync(Admin, Today, all, "I");
        // A later save for the same student and day replaces the earlier mark, and remarks are
        // trimmed.
        await attendance.SaveStudentMarksAsync(Admin, Today, [new(rows[0].EnrollmentId, AttendanceStatus.HalfDay, " fever ")], "I - A");
        await attendance.SaveStudentMarksAsync(Admin, Today.AddDays(-1), [new(rows[0].EnrollmentId, AttendanceStatus.Present, "")], "I - A");

        (rows, info) = await attendance.GetStudentSheetAsync(session, classI, sectionA, Today);
        Assert.Equal((AttendanceStatus.HalfDay, "fever"), (rows.Single().Status, rows.Single().Remarks));
        Assert.Equal("Asha Admin", info!.MarkedBy);
        var month = await attendance.GetStudentMonthAsync(session, classI, null, Today.AddDays(-1), Today);
        // Each student's row holds only the days marked in range.
        Assert.Equal([("Asha", 2), ("bina", 1)], month.Select(m => (m.Name, m.Days.Count)));
        Assert.Equal(new AttendanceSummary(1, 0, 0, 1), month[0].Summary);
        var history = await attendance.GetStudentHistoryAsync(asha, session);
        Assert.Equal((AttendanceStatus.Present, AttendanceStatus.HalfDay), (history[Today.AddDays(-1)], history[Today]));
        Assert.Equal([("I", 2, 2, 0, 1), ("II", 1, 0, 0, 0)],
            (await attendance.GetDayOverviewAsync(session, Today)).Select(o => (o.ClassName, o.Students, o.Marked, o.Present, o.HalfDay)));
    }

    [Fact]
    public async Task Staff_attendance_lists_the_staff_in_service_and_keeps_the_latest_mark()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var staff = new StaffRepository(db.Factory);
        var ravi = await staff.SaveAsync(Admin, new StaffMember { EmployeeCode = "EMP001", Name = "Ravi", Designation = "PGT", JoinDate = new(2020, 1, 1) });
        // Someone joining tomorrow, or who has left, is not on today's sheet.
        await staff.SaveAsync(Admin, new StaffMember { EmployeeCode = "EMP002", Name = "Joins later", JoinDate = Today.AddDays(1) });
        await staff.SaveAsync(Admin, new StaffMember { EmployeeCode = "EMP003", Name = "Left", JoinDate = new(2020, 1, 1), IsActive = false, LeftDate = new(2021, 1, 1) });
        var attendance = new AttendanceRepository(db.Factory);

        var (rows, info) = await attendance.GetStaffSheetAsync(Today);
        Assert.Equal([("EMP001", "Ravi", "PGT", null)], rows.Select(r => (r.Member.EmployeeCode, r.Member.Name, r.Member.Designation, r.Status)));
        Assert.Null(info);
        // A future date is refused for staff too.
        await Refused(() => attendance.SaveStaffMarksAsync(Admin, Today.AddDays(1), [new(ravi, AttendanceStatus.Absent, "")]));
        await Denied(() => attendance.SaveStaffMarksAsync(As(Role.Teacher), Today, [new(ravi, AttendanceStatus.Absent, "")]));
        await attendance.SaveStaffMarksAsync(Admin, Today, [new(ravi, AttendanceStatus.Absent, "")]);
        // The second save replaces the first, so the month shows one Leave day.
        await attendance.SaveStaffMarksAsync(Admin, Today, [new(ravi, AttendanceStatus.Leave, " sick ")]);

        (rows, info) = await attendance.GetStaffSheetAsync(Today);
        Assert.Equal((AttendanceStatus.Leave, "sick", "Asha Admin"), (rows[0].Status, rows[0].Remarks, info!.MarkedBy));
        // Only today was marked in the three-day range.
        var month = (await attendance.GetStaffMonthAsync(Today.AddDays(-3), Today)).Single();
        Assert.Equal(("EMP001", AttendanceStatus.Leave, 1), (month.Code, month.Days[Today], month.Days.Count));
    }
}
