/*
 * Loads the dashboard figures each time the page is navigated to and exposes them as bindable
 * properties and collections. OnNavigatedToAsync hands LoadAsync to the base RunAsync. LoadAsync
 * queries the student, settings, attendance and fee repositories one after another, clearing and
 * refilling each collection as it goes. The session's permission checks decide whether the
 * attendance and fee sections are loaded at all. The Go and OpenStudent commands only navigate to
 * other pages.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Attendance;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.App.ViewModels.Reports;
using SchoolMS.App.ViewModels.Settings;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Dashboard;

/// <summary>The home screen: counts, today's money, and the things that need doing.</summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly AppSession _session;
    private readonly StudentRepository _students;
    private readonly FeeRepository _fees;
    private readonly AppSettingsRepository _settings;
    private readonly NavigationService _navigation;
    private readonly AttendanceRepository _attendance;

    /// <summary>
    /// Height the tallest bar in the six-month chart reaches; every other bar is scaled against it.
    /// </summary>
    const double ChartHeight = 150;

    public DashboardViewModel(UiService ui, AppSession session, StudentRepository students,
        FeeRepository fees, AppSettingsRepository settings, AttendanceRepository attendance,
        NavigationService navigation) : base(ui)
    {
        _session = session;
        _students = students;
        _fees = fees;
        _settings = settings;
        _navigation = navigation;
        _attendance = attendance;
    }

    public ObservableCollection<MonthBar> MonthBars { get; } = [];
    public ObservableCollection<Receipt> RecentReceipts { get; } = [];
    public ObservableCollection<ClassCount> ClassCounts { get; } = [];
    public ObservableCollection<Birthday> Birthdays { get; } = [];

    public override string Title => "Dashboard";
    public AppSession Session => _session;
    public string Greeting
    {
        get
        {
            int hour = DateTime.Now.Hour;
            // Hours 0–11 give morning, 12–16 afternoon and 17 onward evening. Only the first
            // space-separated word of the user's full name is shown, and the name part is empty
            // when there is no user.
            return $"{(hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening")}, {_session.User?.FullName.Split(' ')[0]}";
        }
    }
    public string Today => DateTime.Today.ToString("dddd, dd MMMM yyyy", CultureInfo.InvariantCulture);

    public bool CanViewFees => _session.Can(Permission.FeesView);
    public bool CanCollect => _session.Can(Permission.FeesCollect);
    public bool CanAdmit => _session.Can(Permission.StudentsCreate);
    public bool CanViewReports => _session.Can(Permission.ReportsView);
    public bool CanBackup => _session.Can(Permission.SystemBackup);
    public bool CanViewAttendance => _session.Can(Permission.AttendanceView);
    public bool CanMarkAttendance => _session.Can(Permission.AttendanceMark);

    [ObservableProperty] private int _activeStudents;
    [ObservableProperty] private string _genderSplit = "";
    [ObservableProperty] private Money _todayCollection;
    /// <summary>
    /// The dependent text property is raised here so a bound label updates whenever the count
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TodayReceiptsText))] private int _todayReceipts;
    [ObservableProperty] private Money _monthCollection;
    [ObservableProperty] private Money _overdueTotal;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DefaulterText))] private int _defaulterCount;
    [ObservableProperty] private string? _backupWarning;
    [ObservableProperty] private bool _hasNoStudents;
    [ObservableProperty] private bool _hasNoFeeStructure;
    [ObservableProperty] private string _todayAttendance = "—";
    [ObservableProperty] private string _attendanceDetail = "";

    public string Prefix => _session.Settings.ReceiptPrefix;
    public string TodayReceiptsText => Plural(TodayReceipts, "receipt");
    public string DefaulterText => Plural(DefaulterCount, "student") + " · view list";
    /// <summary>
    /// For example, 1 gives "1 receipt", 0 gives "0 receipts", and 1200 gives "1,200 receipts" with
    /// group separators from the N0 format.
    /// </summary>
    private static string Plural(int count, string noun) => count == 1 ? "1 " + noun : $"{count:N0} {noun}s";

    public override Task OnNavigatedToAsync(object? parameter) => RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        // With no working session the method returns early, so the collections keep whatever they
        // held before.
        if (_session.WorkingSession is null) return;
        var today = DateOnly.FromDateTime(DateTime.Today);

        // Fetches active students of the current session, capped at 20,000 results, and every
        // student figure below is derived from this one list.
        var students = await _students.SearchAsync(new StudentFilter(_session.SessionId,
            Status: StudentStatus.Active), 20_000);
        ActiveStudents = students.Count;
        HasNoStudents = students.Count == 0;
        GenderSplit = $"{Plural(students.Count(s => s.Gender == Gender.Male), "boy")} · {Plural(students.Count(s => s.Gender == Gender.Female), "girl")}";
        ClassCounts.Clear();
        // Largest class size, floored at 1 so an empty list never divides by zero. Classes of 40
        // and 20 get bar ratios of 1.0 and 0.5.
        int max = Math.Max(1, students.GroupBy(s => s.ClassName).Select(g => g.Count()).DefaultIfEmpty(0).Max());
        foreach (var group in students.GroupBy(s => s.ClassName ?? ""))
            ClassCounts.Add(new ClassCount(group.Key, group.Count(), (double)group.Count() / max));
        Birthdays.Clear();
        // Keeps at most six students whose day and month match today. On the birthday itself, the
        // difference in years is the exact age.
        foreach (var student in students
            .Where(s => s.DateOfBirth is { } d && d.Month == today.Month && d.Day == today.Day)
            .Take(6))
        {
            Birthdays.Add(new Birthday(student.Id, student.Name, student.ClassSection, today.Year - student.DateOfBirth!.Value.Year));
        }

        var settings = await _settings.LoadAsync();
        // Gives the never-backed-up message when there is no timestamp, and the overdue message
        // when the last backup is more than seven days old. Days are truncated, so 9.8 days reads
        // "9 days ago". Otherwise the warning is null.
        BackupWarning = settings.LastBackupAt switch
        {
            null => "No backup has been made yet. Back up to a pen drive regularly so school data is never lost.",
            var d when DateTime.UtcNow - d.Value.ToUniversalTime() > TimeSpan.FromDays(7) =>
                $"The last backup was {(int)(DateTime.UtcNow - d.Value.ToUniversalTime()).TotalDays} days ago. Back up to a pen drive now.",
            _ => null
        };

        if (CanViewAttendance)
        {
            // Only classes with at least one student count toward both the percentage and the
            // class tally.
            var taken = (await _attendance.GetDayOverviewAsync(_session.SessionId, today))
                .Where(o => o.Students > 0).ToList();
            int markedStudents = taken.Sum(o => o.Marked);
            // A half-day counts as half present. With 30 marked, 25 present and 1 half-day,
            // presentOnes is 25.5, shown as 85%. Absent is 30 − ceil(25.5) = 4.
            decimal presentOnes = taken.Sum(o => o.Present + o.HalfDay * 0.5m);
            TodayAttendance = markedStudents == 0 ? "Not marked" : $"{presentOnes * 100 / markedStudents:0.#}%";
            AttendanceDetail = taken.Count == 0 ? "No classes with students"
                : $"{taken.Count(o => o.Marked > 0)} of {taken.Count} classes marked · {markedStudents - (int)Math.Ceiling(presentOnes)} absent";
        }

        if (CanViewFees)
        {
            TodayCollection = await _fees.GetCollectionTotalAsync(today, today);
            // Counts non-cancelled receipts dated today, capped at 5000.
            var openReceipts = await _fees.ListReceiptsAsync(new ReceiptFilter { From = today, To = today, IncludeCancelled = false }, 5000);
            TodayReceipts = openReceipts.Count;
            var monthStart = new DateOnly(today.Year, today.Month, 1);
            MonthCollection = await _fees.GetCollectionTotalAsync(monthStart, today);

            // The chart spans the current month and the five before it. In March it runs from
            // October to March.
            var chartStart = monthStart.AddMonths(-5);
            var totals = (await _fees.GetMonthlyTotalsAsync(chartStart, today))
                .ToDictionary(t => (t.Year, t.Month), t => t.Total);
            var months = Enumerable.Range(0, 6).Select(i => chartStart.AddMonths(i)).ToList();
            // Peak is floored at 1 paise so an all-zero half-year doesn't divide by zero.
            long peak = Math.Max(1, months.Max(m => totals.GetValueOrDefault((m.Year, m.Month)).Paise));
            MonthBars.Clear();
            foreach (var month in months)
            {
                // Months absent from the query result fall back to the default Money value.
                var total = totals.GetValueOrDefault((month.Year, month.Month));
                // Height is ChartHeight × month / peak, never below 3 so empty months still show.
                // A 10,000-paise month against a 50,000 peak gets 30.
                MonthBars.Add(new MonthBar(month.ToString("MMM", CultureInfo.InvariantCulture), total,
                    Math.Max(3, ChartHeight * total.Paise / peak),
                    IsCurrent: month.Month == today.Month && month.Year == today.Year));
            }

            RecentReceipts.Clear();
            // Fills the list with up to six non-cancelled receipts, in the order the repository
            // returns them.
            foreach (var receipt in await _fees.ListReceiptsAsync(new ReceiptFilter { IncludeCancelled = false }, 6))
                RecentReceipts.Add(receipt);

            var structure = await _fees.GetStructureAsync(_session.SessionId);
            HasNoFeeStructure = structure.Count == 0;
            var accounts = await _fees.GetAccountsAsync(_session.SessionId, _session.Settings.FeeDueDay);
            // Computing dues for every account runs on a background thread. Only accounts with an
            // overdue balance above zero as of today are kept, so their sum is the overdue total
            // and their count is the defaulter count.
            var overdue = await Task.Run(() => accounts.Select(a =>
                    FeeCalculator.OverdueBalance(FeeCalculator.ComputeDues(a.Context), today))
                .Where(o => o > Money.Zero).ToList());
            OverdueTotal = overdue.Aggregate(Money.Zero, (s, o) => s + o);
            DefaulterCount = overdue.Count;
        }
    }

    [RelayCommand]
    private void Go(string where)
    {
        // The command parameter comes from the view as a fixed string; an unrecognised string does
        // nothing.
        switch (where)
        {
            case "collect": _navigation.Navigate<CollectFeeViewModel>(); break;
            case "admit": _navigation.Navigate<StudentEditorViewModel>(); break;
            case "students": _navigation.Navigate<StudentsViewModel>(); break;
            case "receipts": _navigation.Navigate<ReceiptsViewModel>(); break;
            // Defaulters opens the reports page on the dues report, and backup opens settings with
            // the section name passed as the parameter.
            case "defaulters": _navigation.Navigate<ReportsViewModel>(ReportKind.Dues); break;
            case "structure": _navigation.Navigate<FeeStructureViewModel>(); break;
            case "backup": _navigation.Navigate<SettingsViewModel>("Backup & restore"); break;
            case "attendance": _navigation.Navigate<StudentAttendanceViewModel>(); break;
        }
    }

    [RelayCommand]
    private void OpenStudent(Birthday b)
    {
        // The bound parameter may be null, in which case nothing happens; otherwise the student's
        // id is passed along with false.
        if (b is not null)
            _navigation.Navigate<StudentProfileViewModel>(b.StudentId, false);
    }
}
