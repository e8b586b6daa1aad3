/*
 * Builds the office's reports as ReportTable values from the fee, student, academic and attendance
 * repositories, and keeps the one on show in Report. OnNavigatedToAsync fills the class, section
 * and month filters and picks a report, then sets _ready and runs GenerateAsync once. After that,
 * each filter change calls Regenerate, which starts GenerateAsync again. GenerateAsync hands the
 * selected ReportKind to one builder method, and a run counter lets only the newest run publish
 * its table. PrintAsync and ExportAsync both work on whatever table Report holds when they are
 * called.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Common;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Reporting;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure.Excel;

namespace SchoolMS.App.ViewModels.Reports;

/// <summary>
/// The office's reports - daily and head-wise collection, dues and defaulters, class strength,
/// and the attendance registers and summary.
///
/// Each one builds a <see cref="ReportTable"/>, which is shown in a grid, printed, and exported to Excel.
/// </summary>
public sealed partial class ReportsViewModel(
    UiService ui,
    FeeRepository fees,
    StudentRepository students,
    AcademicRepository academic,
    AttendanceRepository attendance,
    AppSession session,
    PrintService print) : PageViewModel(ui)
{
    private readonly FeeRepository _fees = fees;
    private readonly StudentRepository _students = students;
    private readonly AcademicRepository _academic = academic;
    private readonly AttendanceRepository _attendance = attendance;
    private readonly AppSession _session = session;
    private readonly PrintService _print = print;
    /// <summary>
    /// False until OnNavigatedToAsync has filled the filters, so setting their first values starts
    /// no runs; OnSelectedClassChanged also clears it briefly while it rebuilds the sections.
    /// </summary>
    private bool _ready;
    // Counts the report runs, so only the newest one sets Report.
    private int _runs;

    /// <summary>
    /// Students whose percent is strictly below this are counted as below the minimum, so a student
    /// at exactly 75 is not counted.
    /// </summary>
    private const decimal MinimumAttendance = 75m;

    /// <summary>
    /// The order here is the order shown in Options, and the first permitted entry becomes the
    /// default report when navigation passes no ReportKind.
    /// </summary>
    private static readonly ReportOption[] AllOptions =
    [
        new(ReportKind.DailyCollection, "Daily collection",
            "Money received each day, split by payment mode.", true, false),
        new(ReportKind.HeadwiseCollection, "Head-wise collection",
            "Money received under each fee head, with fines and discounts.", true, false),
        new(ReportKind.Dues, "Dues & defaulters",
            "Students with fees outstanding in the session, with overdue amounts.", false, true),
        new(ReportKind.ClassStrength, "Class strength",
            "Number of active students in each class and section.", false, false),
        new(ReportKind.StudentAttendanceRegister, "Attendance register",
            "Day-by-day attendance of a class for a month, with totals and percentage.", false, true,
            UsesMonth: true, UsesSection: true, IsAttendance: true),
        new(ReportKind.StaffAttendanceRegister, "Staff register",
            "Day-by-day staff attendance for a month.", false, false,
            UsesMonth: true, IsAttendance: true),
        new(ReportKind.AttendanceSummary, "Attendance summary",
            "Average attendance of each class, and students below 75%.", true, false,
            IsAttendance: true)
    ];

    /// <summary>
    /// Holds the sections of every class, loaded once on navigation; OnSelectedClassChanged picks
    /// out those of the chosen class.
    /// </summary>
    private IReadOnlyList<Section> _allSections = [];
    public ObservableCollection<FilterOption<DateOnly>> MonthOptions { get; } = new();
    public ObservableCollection<FilterOption<int>> SectionOptions { get; } = new();
    public ObservableCollection<FilterOption<int>> ClassOptions { get; } = new();

    /// <summary>
    /// Attendance reports need ViewAttendance and all others need ViewFees. A user with neither
    /// permission gets an empty list, so SelectedOption stays null and GenerateAsync returns
    /// without a table.
    /// </summary>
    public ReportOption[] Options { get; } = AllOptions
        .Where(o => o.IsAttendance ? session.Can(Permission.ViewAttendance) : session.Can(Permission.ViewFees))
        .ToArray();

    [ObservableProperty]
    private FilterOption<DateOnly>? selectedMonth;

    [ObservableProperty]
    private FilterOption<int>? selectedSection;

    /// <summary>
    /// Defaults to the first of the current month, and To defaults to today, so date-range reports
    /// open on the month so far.
    /// </summary>
    [ObservableProperty]
    private DateTime? from = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public bool UsesMonth => SelectedOption?.UsesMonth ?? false;
    public bool UsesSection => SelectedOption?.UsesSection ?? false;

    public override string Title => "Reports";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsesDates))]
    [NotifyPropertyChangedFor(nameof(UsesClass))]
    [NotifyPropertyChangedFor(nameof(UsesMonth))]
    [NotifyPropertyChangedFor(nameof(UsesSection))]
    private ReportOption? selectedOption;

    [ObservableProperty]
    private DateTime? to = DateTime.Today;

    public bool UsesDates => SelectedOption?.UsesDates ?? false;
    public bool UsesClass => SelectedOption?.UsesClass ?? false;

    [ObservableProperty]
    private FilterOption<int>? selectedClass;

    [ObservableProperty]
    private bool overdueOnly = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReport))]
    private ReportTable? report;

    /// <summary>
    /// Message tables have no rows, so they leave this false.
    /// </summary>
    public bool HasReport => Report is { Rows.Count: > 0 };

    private void Regenerate()
    {
        if (_ready)
        {
            // This is fire-and-forget: the task is not awaited, so changing several filters
            // quickly can start overlapping runs, and only the newest one sets Report.
            GenerateAsync();
        }
    }

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // The null value means no class filter, and the code below selects this entry by index 0.
        ClassOptions.Add(new FilterOption<int>(null, "All classes"));
        foreach (var cls in await _academic.GetClassesAsync())
        {
            ClassOptions.Add(new FilterOption<int>(cls.Id, cls.Name));
        }

        _allSections = await _academic.GetSectionsAsync();

        if (_session.WorkingSession is { } working)
        {
            // The loop starts on day 1 of the session's start month and runs while that first day
            // is on or before EndDate. A session starting mid-month therefore still lists its
            // first month, and twelve whole months give twelve entries.
            for (var month = new DateOnly(working.StartDate.Year, working.StartDate.Month, 1);
                 month <= working.EndDate;
                 month = month.AddMonths(1))
            {
                MonthOptions.Add(new FilterOption<DateOnly>(month, month.ToString("MMMM yyyy", Formats.Invariant)));
            }
        }

        var thisMonth = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Prefers the current month. If today is outside the session, it falls back to the
        // session's last month. With no working session the list is empty, SelectedMonth is null,
        // and MonthRange then uses the current month.
        SelectedMonth = MonthOptions.FirstOrDefault(m => m.Value == thisMonth) ?? MonthOptions.LastOrDefault();
        // Setting the class runs OnSelectedClassChanged, which fills SectionOptions; _ready is
        // still false here, so no report starts yet.
        SelectedClass = ClassOptions[0];

        // A ReportKind the user may not view is missing from Options, so such a request falls back
        // to the first permitted report.
        SelectedOption = parameter is ReportKind kind
            ? Options.FirstOrDefault(o => o.Kind == kind) ?? Options.FirstOrDefault()
            : Options.FirstOrDefault();

        // Filter changes regenerate only from this point on, and the first report is awaited here
        // instead.
        _ready = true;
        await GenerateAsync();
    }

    [RelayCommand]
    private Task GenerateAsync() => RunAsync(async () =>
    {
        // The counter is taken before anything is awaited. Every later call, even one that returns
        // early for lack of a report choice, therefore makes this run stale.
        var run = ++_runs;
        if (SelectedOption is null)
        {
            return;
        }

        DateOnly fromDate = DateOnly.FromDateTime(From ?? DateTime.Today);
        DateOnly toDate = DateOnly.FromDateTime(To ?? DateTime.Today);
        // Reversed dates are swapped rather than refused: From on the 20th and To on the 5th give
        // the 5th to the 20th.
        if (toDate < fromDate)
        {
            (fromDate, toDate) = (toDate, fromDate);
        }
        // This label becomes the subtitle of the date-range reports; the other reports ignore it.
        var range = $"{fromDate.ToDisplay()} to {toDate.ToDisplay()}";

        // ClassStrength, and any kind not listed here, falls to the default arm.
        var report = SelectedOption.Kind switch
        {
            ReportKind.DailyCollection => await DailyAsync(fromDate, toDate, range),
            ReportKind.HeadwiseCollection => await HeadwiseAsync(fromDate, toDate, range),
            ReportKind.Dues => await DuesAsync(),
            ReportKind.StudentAttendanceRegister => await StudentRegisterAsync(),
            ReportKind.StaffAttendanceRegister => await StaffRegisterAsync(),
            ReportKind.AttendanceSummary => await AttendanceSummaryAsync(fromDate, toDate, range),
            _ => await StrengthAsync()
        };
        // A run that finishes after a newer one has started drops its table, so a slow earlier
        // query cannot replace the report for the newest filters.
        if (run == _runs) Report = report;
    });

    // ------------------------------------------------------------ attendance registers

    /// <summary>
    /// Days are columns, so a register covers one month: the selected one, or the current
    /// month when none is chosen.
    /// </summary>
    private (DateOnly From, DateOnly To) MonthRange()
    {
        DateOnly first = SelectedMonth?.Value ?? new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The last day is the first of the next month minus one day, so the first of a 30-day
        // month gives the 30th.
        return (first, first.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// A months worth on a page, landscape, because a register is days across and one line per
    /// person down. P/A/L/H count the recorded days only, so an unmarked day is not read as
    /// an absence; "–" is a holiday.
    /// </summary>
    private async Task<ReportTable> StudentRegisterAsync()
    {
        // A register covers one class; the 'All classes' entry has a null value and so gets a
        // message table instead.
        if (SelectedClass?.Value is not { } classId)
        {
            return Message("Attendance register", "Choose a class to see its register.");
        }

        var (from, to) = MonthRange();
        // A null section value asks for every section of the class.
        var history = await _attendance.GetStudentMonthAsync(_session.SessionId, classId, SelectedSection?.Value, from, to);
        var heading = SelectedSection?.Value is null
            ? SelectedClass.Name
            : $"{SelectedClass.Name} - {SelectedSection.Name}";

        // Students are identified by roll number, shown blank when none is set.
        return await RegisterAsync(
            $"Attendance register — {heading}", from, to, history, "Roll", m => m.RollNo?.ToString() ?? "");
    }

    private async Task<ReportTable> StaffRegisterAsync()
    {
        var (from, to) = MonthRange();
        var history = await _attendance.GetStaffMonthAsync(from, to);

        // Staff rows lead with their code, and no class or section filter applies to them.
        return await RegisterAsync("Staff attendance register", from, to, history, "Code", m => m.Code);
    }

    private async Task<ReportTable> RegisterAsync(
        string title, DateOnly from, DateOnly to,
        IReadOnlyList<AttendanceMonth> people, string firstHeader, Func<AttendanceMonth, string> first)
    {
        // The calendar is built from the weekly off setting and the month's range. Below, it
        // decides whether an unmarked day shows blank or as a holiday.
        var calendar = await _attendance.GetCalendarAsync(_session.Settings.WeeklyOff, from, to);
        // Gives one entry per date with both ends included: from the 1st to the 30th, DayNumber
        // differs by 29, so 30 dates.
        var days = Enumerable.Range(0, to.DayNumber - from.DayNumber + 1).Select(from.AddDays).ToList();

        // Widths are relative weights. The identifier and name columns, the day columns and the
        // five count columns must stay in the same order as the cells of each row built below.
        var columns = new List<ReportColumn> { new(firstHeader, .6f), new("Name", 2.4f) };
        columns.AddRange(days.Select(d =>
            new ReportColumn(d.Day.ToString(Formats.Invariant), .34f, ColumnAlign.Center)));
        columns.AddRange(
        [
            new("P", .45f, ColumnAlign.Right), new("A", .45f, ColumnAlign.Right),
            new("L", .45f, ColumnAlign.Right), new("H", .45f, ColumnAlign.Right),
            new("%", .6f, ColumnAlign.Right)
        ]);

        var rows = people.Select(p =>
        {
            // Each row follows the column order: identifier, name, one cell per day, then the P,
            // A, L and H counts and the percent.
            var count = new List<string> { first(p), p.Name };
            count.AddRange(days.Select(d => p.Days.TryGetValue(d, out var s) ? AttendanceText.Code(s)
                // A day with no record is a holiday where the school marked one - otherwise it is
                // simply unmarked, and printing that as "–" would be a lie on a register.
                : calendar.IsWorkingDay(d) ? "" : "–"));

            // The counts come from the person's summary rather than from the cells. The percent is
            // left blank when no day was marked, so no figure is shown for someone never taken.
            var s = p.Summary;
            count.AddRange(
            [
                s.Present.ToString(), s.Absent.ToString(), s.Leave.ToString(), s.HalfDay.ToString(),
                s.MarkedDays == 0 ? "" : $"{s.Percent:0.#}"
            ]);

            return count.ToArray();
        }).ToList();

        // Days on which nothing was marked at all are worth saying out loud.
        int markedDays = days.Count(d => people.Any(p => p.Days.ContainsKey(d)));

        // The subtitle sets the calendar's working days beside the days on which at least one
        // person was marked, for example 24 working days with attendance taken on 20.
        return new ReportTable
        {
            Title = title,
            Subtitle = $"{from:MMMM yyyy} · {calendar.WorkingDays(from, to)} working days · attendance taken on {markedDays} {(markedDays == 1 ? "day" : "days")} · "
                       + "P present, A absent, L leave, H half day, – holiday",
            Landscape = true,
            Columns = columns,
            Rows = rows,
        };
    }

    /// <summary>
    /// Builds a titled table with one blank column and no rows, used to ask for a missing filter;
    /// HasReport stays false for it.
    /// </summary>
    private static ReportTable Message(string title, string subtitle) => new()
    {
        Title = title,
        Subtitle = subtitle,
        Columns = [new ReportColumn("", 1)],
        Rows = Array.Empty<string[]>()
    };

    /// <summary>
    /// Average attendance for the period, per class. Each student is measured against the days
    /// actually marked for them. Students under 75% are flagged, because that is the usual
    /// board / exam minimum.
    /// </summary>
    private async Task<ReportTable> AttendanceSummaryAsync(DateOnly from, DateOnly to, string range)
    {
        // Classes are queried one after another, one attendance query each, over the chosen date
        // range rather than a single month.
        var classes = await _academic.GetClassesAsync();

        var rows = new List<string[]>();
        int totalStudents = 0, totalBelow = 0, totalHalfDays = 0;

        foreach (var cls in classes)
        {
            var people = await _attendance.GetStudentMonthAsync(_session.SessionId, cls.Id, null, from, to);
            // A class with no students in the period gets no row and adds nothing to the totals.
            if (people.Count == 0)
            {
                continue;
            }

            // A student with no marked days has not been marked, which is not the same as never being absent.
            var taken = people.Select(p => p.Summary).Where(s => s.MarkedDays > 0).ToList();
            // The class figure pools every recorded day of every student, so it measures
            // student-days. One student present on 18 of 20 marked days and another on 10 of 20
            // give 28 present out of 40 marked days.
            var counted = AttendanceSummary.From(people.SelectMany(m => m.Days.Values));
            // Only students with marked days are tested, so an unmarked student is never flagged
            // as below the minimum.
            var below = taken.Count(s => s.Percent < MinimumAttendance);

            // The student total counts everyone listed, marked or not, while the below count uses
            // only marked students.
            totalStudents += people.Count;
            totalBelow += below;
            totalHalfDays += counted.HalfDay;

            // Days taken is the number of distinct dates with any record in the class.
            rows.Add(
            [
                cls.Name,
                people.Count.ToString(),
                people.Select(m => m.Days.Keys).SelectMany(d => d).Distinct().Count().ToString(),
                counted.Present.ToString(),
                counted.Absent.ToString(),
                counted.Leave.ToString(),
                counted.MarkedDays == 0 ? "—" : $"{counted.Percent:0.#}%",
                below.ToString()
            ]);
        }

        // The totals are re-parsed from the row strings, so columns 3 to 5 must stay plain integer
        // counts in that order. Half days have no column, so they are carried into the total from
        // the classes' own counts.
        int present = rows.Sum(r => int.Parse(r[3])), absent = rows.Sum(r => int.Parse(r[4])), leave = rows.Sum(r => int.Parse(r[5]));
        // The total percent comes from the summed counts, not from averaging the class percents,
        // so larger classes weigh more.
        var total = new AttendanceSummary(present, absent, leave, totalHalfDays);

        // Days taken is left blank in the totals row because distinct days do not add up across
        // classes.
        return new ReportTable
        {
            Title = "Attendance summary",
            Subtitle = $"{range} · session {_session.WorkingSession?.Name} · 'Below 75%' counts students under the usual board minimum",
            Columns =
            [
                new ReportColumn("Class", 1.6f),
                new ReportColumn("Students", .9f, ColumnAlign.Right),
                new ReportColumn("Days taken", 1f, ColumnAlign.Right),
                new ReportColumn("Present", 1f, ColumnAlign.Right),
                new ReportColumn("Absent", 1f, ColumnAlign.Right),
                new ReportColumn("Leave", 1f, ColumnAlign.Right),
                new ReportColumn("Attendance", 1.1f, ColumnAlign.Right),
                new ReportColumn("Below 75%", 1f, ColumnAlign.Right)
            ],
            Rows = rows,
            Totals =
            [
                "Total", totalStudents.ToString(), "", present.ToString(), absent.ToString(), leave.ToString(),
                total.MarkedDays == 0 ? "—" : $"{total.Percent:0.#}%", totalBelow.ToString()
            ]
        };
    }

    private async Task<ReportTable> DailyAsync(DateOnly from, DateOnly to, string range)
    {
        // Gets one row for each date the repository returns, with the money split by payment mode.
        var rows = await _fees.GetDailyCollectionAsync(from, to);

        // Each Money total is folded from Money.Zero and receipts are summed as integers, so an
        // empty range shows zero totals.
        return new ReportTable
        {
            Title = "Daily collection",
            Subtitle = range,
            Columns =
            [
                new ReportColumn("Date", 1.2f), new ReportColumn("Receipts", .8f, ColumnAlign.Right),
                new ReportColumn("Cash", 1.2f, ColumnAlign.Right), new ReportColumn("UPI", 1.2f, ColumnAlign.Right),
                new ReportColumn("Cheque", 1.2f, ColumnAlign.Right), new ReportColumn("Bank", 1.2f, ColumnAlign.Right),
                new ReportColumn("Card", 1.1f, ColumnAlign.Right), new ReportColumn("Total", 1.3f, ColumnAlign.Right)
            ],
            Rows = rows
                .Select(r => new[]
                {
                    r.Date.ToDisplay(), r.Receipts.ToString(), r.Cash.ToString(), r.Upi.ToString(),
                    r.Cheque.ToString(), r.Bank.ToString(), r.Card.ToString(), r.Total.ToString()
                })
                .ToList(),
            Totals =
            [
                "Total", rows.Sum(r => r.Receipts).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Cash).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Upi).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Cheque).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Bank).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Card).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Total).ToString()
            ]
        };
    }

    private async Task<ReportTable> HeadwiseAsync(DateOnly from, DateOnly to, string range)
    {
        // Gets the amount collected under each fee head in the range; the single total is labelled
        // as net collection.
        var rows = await _fees.GetHeadwiseCollectionAsync(from, to);

        return new ReportTable
        {
            Title = "Head-wise collection",
            Subtitle = range,
            Columns = [new ReportColumn("Fee head", 3f), new ReportColumn("Amount", 1.4f, ColumnAlign.Right)],
            Rows = rows.Select(r => new[] { r.Head, r.Amount.ToString() }).ToList(),
            Totals = ["Net collection", rows.Aggregate(Money.Zero, (s, r) => s + r.Amount).ToString()]
        };
    }

    /// <summary>
    /// Fees still outstanding, one line per student, with the overdue part and the number of
    /// periods that are late.
    /// </summary>
    private async Task<ReportTable> DuesAsync()
    {
        // The working session and the school's fee due day setting are both passed in, and each
        // account's Context is what the dues computation below reads.
        var accounts = await _fees.GetAccountsAsync(_session.SessionId, _session.Settings.FeeDueDay);
        // All overdue figures and the late period count are measured against today's date.
        var today = DateOnly.FromDateTime(DateTime.Today);

        // Dues for every account are computed on a worker thread through Task.Run. The class
        // filter keeps only accounts of the selected class, or all of them when its value is null.
        var rows = await Task.Run(() => accounts
            .Where(a => SelectedClass?.Value is not { } c || a.ClassId == c)
            .Select(a =>
            {
                // Late counts distinct period keys with anything overdue, so two heads overdue in
                // one period and one head in another give 2.
                var dues = FeeCalculator.ComputeDues(a.Context);
                return (Account: a,
                    Annual: dues.Aggregate(Money.Zero, (s, d) => s + d.Net),
                    Paid: dues.Aggregate(Money.Zero, (s, d) => s + d.Paid),
                    Balance: FeeCalculator.TotalBalance(dues),
                    Overdue: FeeCalculator.OverdueBalance(dues, today),
                    Late: dues.Where(d => d.IsOverdue(today)).Select(d => d.Period.Key).Distinct().Count());
            })
            .Where(r => OverdueOnly ? r.Overdue > Money.Zero : r.Balance > Money.Zero)
            .OrderBy(r => r.Account.ClassOrder)
            .ThenBy(r => r.Account.ClassSection)
            .ThenBy(r => r.Account.Name)
            .ToList());

        // OverdueOnly sets both the filter above (overdue above zero, or any balance above zero)
        // and the title. Rows are sorted by class order, then class-section text, then name, and
        // numbered from 1.
        return new ReportTable
        {
            Title = OverdueOnly ? "Defaulters (overdue fees)" : "Fee dues",
            Subtitle = $"Session {_session.WorkingSession?.Name} · {SelectedClass?.Name} · as of {today.ToDisplay()} · {rows.Count} students",
            Landscape = true,
            Columns =
            [
                new ReportColumn("#", .4f), new ReportColumn("Adm. no.", .8f), new ReportColumn("Student", 2.2f),
                new ReportColumn("Class", 1.1f), new ReportColumn("Father", 1.8f), new ReportColumn("Mobile", 1.1f),
                new ReportColumn("Annual fee", 1.1f, ColumnAlign.Right), new ReportColumn("Paid", 1.1f, ColumnAlign.Right),
                new ReportColumn("Balance", 1.1f, ColumnAlign.Right), new ReportColumn("Overdue", 1.1f, ColumnAlign.Right),
                new ReportColumn("Periods late", .8f, ColumnAlign.Right)
            ],
            Rows = rows.Select((r, i) => new[]
            {
                (i + 1).ToString(), r.Account.AdmissionNo, r.Account.Name, r.Account.ClassSection,
                r.Account.FatherName, r.Account.Mobile, r.Annual.ToString(), r.Paid.ToString(),
                r.Balance.ToString(), r.Overdue.ToString(), r.Late.ToString()
            }).ToList(),
            Totals =
            [
                "", "", "Total", "", "", "",
                rows.Aggregate(Money.Zero, (s, r) => s + r.Annual).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Paid).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Balance).ToString(),
                rows.Aggregate(Money.Zero, (s, r) => s + r.Overdue).ToString(), ""
            ]
        };
    }

    /// <summary>Active students of the working session, per class and section.</summary>
    private async Task<ReportTable> StrengthAsync()
    {
        // Counts only enrolled, active students of the working session, up to the search limit of
        // 20,000.
        var students = await _students.SearchAsync(
            new StudentFilter(_session.SessionId, Status: StudentStatus.Active, EnrolledOnly: true), limit: 20000);

        // Groups are keyed by class and section names, and keep the order in which SearchAsync
        // returned the students.
        var groups = students.GroupBy(s => (Class: s.ClassName, s.SectionName)).ToList();

        // A missing section name shows as a dash. The totals count all students directly rather
        // than adding up the rows.
        return new ReportTable
        {
            Title = "Class strength",
            Subtitle = $"Session {_session.WorkingSession?.Name} · active students",
            Columns =
            [
                new ReportColumn("Class", 2), new ReportColumn("Section", 1),
                new ReportColumn("Boys", 1, ColumnAlign.Right), new ReportColumn("Girls", 1, ColumnAlign.Right),
                new ReportColumn("Other", 1, ColumnAlign.Right), new ReportColumn("Total", 1, ColumnAlign.Right)
            ],
            Rows = groups.Select(g => new[]
            {
                g.Key.Class ?? "", g.Key.SectionName ?? "—",
                g.Count(s => s.Gender == Gender.Male).ToString(),
                g.Count(s => s.Gender == Gender.Female).ToString(),
                g.Count(s => s.Gender == Gender.Other).ToString(),
                g.Count().ToString()
            }).ToList(),
            Totals =
            [
                "Total", "", students.Count(s => s.Gender == Gender.Male).ToString(),
                students.Count(s => s.Gender == Gender.Female).ToString(),
                students.Count(s => s.Gender == Gender.Other).ToString(), students.Count.ToString()
            ]
        };
    }

    /// <summary>
    /// Does nothing until a report exists.
    /// </summary>
    [RelayCommand]
    private Task PrintAsync() => Report is null ? Task.CompletedTask : _print.ShowReportAsync(Report);

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (Report is null)
        {
            return;
        }

        // The suggested file name is the report title plus today's date as day-month-year; a null
        // path ends the export without writing anything.
        var path = FileDialogs.Save(
            "Excel workbook (*.xlsx)|*.xlsx",
            $"{Report.Title} {DateTime.Today:dd-MM-yyyy}.xlsx",
            "Export to Excel");

        if (path is null)
        {
            return;
        }

        // The table is captured before the background write, so a regeneration that replaces
        // Report meanwhile does not change what is exported.
        var report = Report;

        // The workbook is written on a worker thread with the school's name, and the file is
        // opened in its default program only when the RunAsync result is true.
        var saved = await RunAsync(() => Task.Run(() => ReportExcel.Export(path, report, _session.School.Name)));

        if (saved)
        {
            FileDialogs.OpenWithShell(path);
        }
    }

    /// <summary>
    /// Month, section and report type changes each start a run through Regenerate once _ready is
    /// set.
    /// </summary>
    partial void OnSelectedMonthChanged(FilterOption<DateOnly>? value) => Regenerate();

    partial void OnSelectedSectionChanged(FilterOption<int>? value) => Regenerate();

    partial void OnSelectedOptionChanged(ReportOption? value) => Regenerate();

    /// <summary>
    /// Rebuilds the section list for the new class and resets it to 'All sections'. _ready is
    /// cleared meanwhile so that setting SelectedSection starts no run, then restored to its
    /// earlier value. One class change thus gives a single run, and a change made during
    /// OnNavigatedToAsync gives none.
    /// </summary>
    partial void OnSelectedClassChanged(FilterOption<int>? value)
    {
        bool ready = _ready;
        _ready = false;

        SectionOptions.Clear();
        SectionOptions.Add(new FilterOption<int>(null, "All sections"));
        foreach (var section in _allSections.Where(s => s.ClassId == value?.Value))
        {
            SectionOptions.Add(new FilterOption<int>(section.Id, section.Name));
        }

        SelectedSection = SectionOptions[0];
        _ready = ready;
        Regenerate();
    }

    /// <summary>
    /// Switching between defaulters and all dues regenerates whichever report is selected, though
    /// only the dues report reads the flag.
    /// </summary>
    partial void OnOverdueOnlyChanged(bool value) => Regenerate();
}
