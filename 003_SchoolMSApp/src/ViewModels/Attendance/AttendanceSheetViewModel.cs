/*
 * Shows one day's attendance as editable rows, lets the user mark them, and saves the whole day at
 * once. The shared base class owns the date, the unsaved-edit state and the load and save flow.
 * Each subclass supplies the rows through LoadRowsAsync and writes them through SaveRowsAsync.
 * Changing Date, or the class or section on the student page, calls LoadSheetAsync again. The
 * _loading and _ready flags stop a reload when the code itself resets a choice. UpdateCounts goes
 * to every row, so any call to it recounts the rows and marks the sheet as edited.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Common;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Attendance;

/// <summary>
/// Daily marking on a sheet with one row per student or staff member. A date's marks can be edited as often as
/// needed, because the school may have been open on a day it was supposed to be closed. Saving replaces the
/// existing marks for that day.
/// </summary>
public abstract partial class AttendanceSheetViewModel(UiService ui, AttendanceRepository attendance, AppSession session) : PageViewModel(ui)
{
    /// <summary>
    /// Set by every UpdateCounts call, and cleared after a load finishes or a save succeeds; it
    /// controls whether LoadSheetAsync asks before discarding edits.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// While true, OnDateChanged does not reload, so Date can be reset from code without starting a
    /// nested LoadSheetAsync.
    /// </summary>
    private bool _loading;
    // The date that the rows on screen were loaded for.
    private DateTime? _loadedDate;

    protected AttendanceRepository Attendance { get; } = attendance;
    protected AppSession Session { get; } = session;

    public ObservableCollection<MarkRow> Rows { get; } = [];

    [ObservableProperty]
    public partial DateTime? Date { get; set; } = DateTime.Today;

    [ObservableProperty]
    public partial MarkRow? SelectedRow { get; set; }

    [ObservableProperty]
    public partial string? Counts { get; set; } = "";

    [ObservableProperty]
    public partial string? DayNotice { get; set; }      // holiday / weekly off warning

    [ObservableProperty]
    public partial string? SavedNotice { get; set; }

    [ObservableProperty]
    public partial bool HasRows { get; set; }

    public string DateText =>
        Date is { } d ? d.ToString("dddd, dd MMMM yyyy", Formats.Invariant) : "";

    /// <summary>
    /// If Date is null, today is used, so loads and saves always have a day to work with.
    /// </summary>
    protected DateOnly Day =>
        DateOnly.FromDateTime(Date ?? DateTime.Today);

    protected async Task LoadSheetAsync()
    {
        // Asks only when there are unsaved edits and rows that would be lost. If the user
        // declines, the date, class and section go back to those the rows on screen were loaded
        // for, and nothing reloads.
        if (_dirty && Rows.Count > 0 &&
            !await Ui.ConfirmAsync("Unsaved attendance", "Discard the marks you have not saved?", "Discard", false))
        {
            // The date goes back with _loading set, so the reverted Date does not start another
            // load and ask the question again.
            _loading = true;
            Date = _loadedDate;
            RestoreChoice();
            _loading = false;
            return;
        }

        await RunAsync(async () =>
        {
            // A future date is pulled back to today under _loading, and the load continues for
            // today instead of stopping.
            if (Day > DateOnly.FromDateTime(DateTime.Today))
            {
                _loading = true;
                Date = DateTime.Today;
                _loading = false;
                Ui.ShowToast("Attendance cannot be marked for a future date.", ToastKind.Info);
            }

            // The range is a single day, so only that day's holiday and weekly-off facts are
            // fetched.
            var calendar = await Attendance.GetCalendarAsync(Session.Settings.WeeklyOff, Day, Day);
            var holiday = calendar.HolidayName(Day);
            // A holiday name takes priority: a holiday that falls on a weekly off shows only the
            // holiday notice.
            DayNotice = holiday != null
                ? $"{holiday} — this is a holiday. Mark attendance only if the school was open."
                : calendar.IsWeeklyOff(Day)
                    ? $"{Day.DayOfWeek} is a weekly off. Mark attendance only if the school was open."
                    : null;

            _loadedDate = Date;
            var (rows, sheet) = await LoadRowsAsync(UpdateCounts);
            Rows.Clear();
            foreach (var r in rows)
            {
                Rows.Add(r);
            }

            HasRows = Rows.Count > 0;
            SelectedRow = Rows.FirstOrDefault();
            // A null sheet means the day has no saved marks, and the default text appears only
            // when there are rows to mark.
            SavedNotice = sheet is null
                ? HasRows ? "Not marked yet. Everyone starts as Present — change only the absentees, then Save." : null
                : $"Marked by {sheet.MarkedBy} at {sheet.MarkedAt:hh:mm tt}. Saving again replaces the marks.";
            // UpdateCounts sets _dirty, so clearing _dirty must come after it, or a freshly loaded
            // sheet would count as edited.
            UpdateCounts();
            _dirty = false;
        });
    }

    /// <summary>
    /// For example, 30 rows with 27 present, 2 absent and 1 on leave read "30 total · 27 present ·
    /// 2 absent · 1 leave · 0 half day".
    /// </summary>
    private void UpdateCounts()
    {
        _dirty = true;
        var summary = AttendanceSummary.From(Rows.Select(r => r.Status));
        Counts = $"{Rows.Count} total · {summary.Present} present · {summary.Absent} absent · {summary.Leave} leave · {summary.HalfDay} half day";
    }

    // ---- Marking ----------------------------------------------------------------------------------------------

    [RelayCommand]
    private void MarkAll(string? status)
    {
        // The command parameter must be the exact name of an AttendanceStatus member, or
        // Enum.Parse throws.
        var s = Enum.Parse<AttendanceStatus>(status!);
        foreach (var row in Rows)
        {
            row.Status = s;
        }
    }

    [RelayCommand]
    private void MarkSelected(string? status)
    {
        if (SelectedRow is null)
        {
            return;
        }

        SelectedRow.Status = Enum.Parse<AttendanceStatus>(status!);

        // Move to the next row, which makes marking down a register quick from the keyboard.
        var index = Rows.IndexOf(SelectedRow);
        // On the last row the selection stays put instead of wrapping around to the top.
        if (index + 1 < Rows.Count)
        {
            SelectedRow = Rows[index + 1];
        }
    }

    [RelayCommand]
    private Task PreviousDayAsync()
    {
        // Setting Date runs OnDateChanged, which reloads the sheet for the earlier day.
        Date = Day.AddDays(-1).ToDateTime(TimeOnly.MinValue);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task NextDayAsync()
    {
        // The day cannot move past today, which matches the future-date rule in LoadSheetAsync.
        if (Day < DateOnly.FromDateTime(DateTime.Today))
        {
            Date = Day.AddDays(1).ToDateTime(TimeOnly.MinValue);
        }

        return Task.CompletedTask;
    }

    // ---- Save -------------------------------------------------------------------------------------------------

    [RelayCommand]
    private async Task SaveAsync()
    {
        // An empty sheet saves nothing and shows no toast.
        if (Rows.Count == 0)
        {
            return;
        }

        // Null remarks are stored as empty strings.
        var entries = Rows.Select(r => new AttendanceEntry(r.PersonId, r.Status, r.Remarks ?? "")).ToList();
        // The toast, the reset of _dirty and the new notice happen only when RunAsync returns
        // true.
        if (await RunAsync(() => SaveRowsAsync(entries)))
        {
            var summary = AttendanceSummary.From(entries.Select(e => e.Status));
            Ui.ShowToast($"Attendance saved for {Day.ToDisplay()}: {summary.Present} present, {summary.Absent} absent.", ToastKind.Success);
            _dirty = false;
            // The notice is built from the current user and clock instead of reloading the sheet
            // from storage.
            SavedNotice = $"Marked by {Session.User?.FullName} at {DateTime.Now:hh:mm tt}. Saving again replaces the marks.";
        }
    }

    // ---- Per page ---------------------------------------------------------------------------------------------

    protected abstract Task<(IReadOnlyList<MarkRow> Rows, SheetInfo? Sheet)> LoadRowsAsync(Action changed);

    protected abstract Task SaveRowsAsync(IReadOnlyCollection<AttendanceEntry> entries);

    /// <summary>Puts back the page's own choice that the rows on screen were loaded for, without reloading.</summary>
    protected virtual void RestoreChoice()
    {
    }

    /// <summary>
    /// DateText depends on Date, so its change is raised by hand before any reload.
    /// </summary>
    partial void OnDateChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(DateText));
        if (!_loading)
        {
            _ = LoadSheetAsync();
        }
    }
}

/// <summary>Marking a class register.</summary>
public sealed partial class StudentAttendanceViewModel(
    UiService ui,
    AttendanceRepository attendance,
    AcademicRepository academic,
    AppSession session) : AttendanceSheetViewModel(ui, attendance, session)
{
    /// <summary>
    /// Class and section lists are read once on navigation; _allSections is filtered in memory
    /// whenever the class changes.
    /// </summary>
    private readonly AcademicRepository _academic = academic;
    private IReadOnlyList<SchoolMS.Core.Academic.Section> _allSections = [];
    /// <summary>
    /// False until navigation has filled the lists, and briefly false during RestoreChoice, so
    /// setting the class or section at those times does not reload.
    /// </summary>
    private bool _ready;
    // The class and section that the rows on screen were loaded for.
    private (SchoolMS.Core.Academic.SchoolClass? Class, Students.FilterOption<int>? Section) _loaded;

    public override string Title => "Student attendance";

    public ObservableCollection<SchoolMS.Core.Academic.SchoolClass> Classes { get; } = [];
    public ObservableCollection<Students.FilterOption<int>> Sections { get; } = [];

    [ObservableProperty]
    public partial SchoolMS.Core.Academic.SchoolClass? SelectedClass { get; set; }

    [ObservableProperty]
    public partial Students.FilterOption<int>? SelectedSection { get; set; }

    /// <summary>Name of the working session.</summary>
    public string SessionName => Session.WorkingSession?.Name ?? "";

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        foreach (var c in await _academic.GetClassesAsync())
        {
            Classes.Add(c);
        }

        _allSections = await _academic.GetSectionsAsync();
        // An int parameter selects that class by Id; an unknown Id leaves SelectedClass null, and
        // LoadRowsAsync then returns no rows.
        SelectedClass = parameter is int id
            ? Classes.FirstOrDefault(c => c.Id == id)
            : Classes.FirstOrDefault();

        // _ready turns on only after the first class is chosen, so exactly one explicit load
        // follows.
        _ready = true;
        await LoadSheetAsync();
    }

    partial void OnSelectedClassChanged(SchoolMS.Core.Academic.SchoolClass? value)
    {
        Sections.Clear();
        // The first entry has a null value, meaning the whole class.
        Sections.Add(new Students.FilterOption<int>(null, "All sections"));
        foreach (var section in _allSections.Where(s => s.ClassId == value?.Id))
        {
            Sections.Add(new Students.FilterOption<int>(section.Id, section.Name));
        }

        // A count of 2 means the class has exactly one real section, so that section is chosen;
        // otherwise "All sections" is.
        SelectedSection = Sections.Count == 2 ? Sections[1] : Sections[0];
        if (_ready)
        {
            _ = LoadSheetAsync();
        }
    }

    partial void OnSelectedSectionChanged(Students.FilterOption<int>? value)
    {
        if (_ready)
        {
            _ = LoadSheetAsync();
        }
    }

    /// <summary>
    /// The old class and section go back with _ready off; setting the class also rebuilds Sections
    /// before the old section is set.
    /// </summary>
    protected override void RestoreChoice()
    {
        _ready = false;
        SelectedClass = _loaded.Class;
        SelectedSection = _loaded.Section;
        _ready = true;
    }

    protected override async Task<(IReadOnlyList<MarkRow> Rows, SheetInfo? Sheet)> LoadRowsAsync(Action changed)
    {
        // The choice is recorded even when no class is selected, so declining a discard can
        // restore a null class.
        _loaded = (SelectedClass, SelectedSection);
        if (SelectedClass is null)
        {
            return ([], null);
        }

        // A null section value asks for the whole class's sheet.
        var (data, sheet) = await Attendance.GetStudentSheetAsync(Session.SessionId, SelectedClass.Id, SelectedSection?.Value, Day);
        // A student without a roll number shows "—" in that column.
        var rows = data.Select(r => new MarkRow(r.EnrollmentId, r.AdmissionNo, r.Name, r.RollNo?.ToString() ?? "—",
                                                r.Status, r.Remarks, changed)).ToList();
        return (rows, sheet);
    }

    protected override Task SaveRowsAsync(IReadOnlyCollection<AttendanceEntry> entries)
    {
        // The label is the class name alone for all sections, or "name - section", for example "5
        // - A".
        return Attendance.SaveStudentMarksAsync(Session.CurrentUser, Day, entries,
            SelectedSection?.Value is null ? SelectedClass!.Name : $"{SelectedClass!.Name} - {SelectedSection.Name}");
    }
}

/// <summary>Marking the school's staff, which is the same for every session.</summary>
public sealed partial class StaffAttendanceViewModel(
    UiService ui,
    AttendanceRepository attendance,
    AppSession session) : AttendanceSheetViewModel(ui, attendance, session)
{
    public override string Title => "Staff attendance";

    /// <summary>
    /// Staff marks do not depend on the session, so a session change does not reload this page.
    /// </summary>
    public override bool ReloadOnSessionChange => false;

    /// <summary>
    /// No choice needs filling first, so navigation loads straight away.
    /// </summary>
    public override Task OnNavigatedToAsync(object? parameter)
    {
        return LoadSheetAsync();
    }

    protected override async Task<(IReadOnlyList<MarkRow> Rows, SheetInfo? Sheet)> LoadRowsAsync(Action changed)
    {
        // Fetched by day alone, with no session or class filter.
        var (data, sheet) = await Attendance.GetStaffSheetAsync(Day);
        var rows = data.Select(r => new MarkRow(r.Member.Id, r.Member.EmployeeCode, r.Member.Name, r.Member.Designation,
                                                r.Status, r.Remarks, changed)).ToList();
        return (rows, sheet);
    }

    protected override Task SaveRowsAsync(IReadOnlyCollection<AttendanceEntry> entries)
    {
        return Attendance.SaveStaffMarksAsync(Session.CurrentUser, Day, entries);
    }
}
