/*
 * Backs the Attendance settings tab: it loads the app settings into seven weekday toggles for the
 * weekly-off days, then lists the holidays that fall between the working session's start and end
 * dates. Saving the weekly-off days writes the checked days back into the settings and then
 * reloads the session's settings. Adding or deleting a holiday writes through the attendance
 * repository and then rebuilds the holiday list. With no working session, the holiday list stays
 * empty.
 */
namespace SchoolMS.App.ViewModels.Attendance;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Settings;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Settings;
using SchoolMS.Data.Repositories;

/// <summary>
/// 'Settings ▸ School ▸ Attendance' tab — the current session's weekly-off days and
/// holiday calendar.
/// </summary>
public sealed partial class AttendanceSettingsTabViewModel : SettingsTab
{
    private readonly AttendanceRepository _attendance;
    private readonly AppSettingsRepository _settings;
    private readonly AppSession _session;

    public AttendanceSettingsTabViewModel(UiService ui, AttendanceRepository attendance,
        AppSettingsRepository settings, AppSession session) : base(ui)
    {
        _attendance = attendance;
        _settings = settings;
        _session = session;
        WeekDays = [];
        Holidays = [];
        // Starting on today means the date picker is already filled, so adding a holiday needs
        // only a name.
        NewHolidayDate = DateTime.Today;
    }

    public override string Header => "Attendance";

    /// <summary>Every weekday with an on/off toggle — the recorded weekend days.</summary>
    public ObservableCollection<CheckOption> WeekDays { get; }

    public ObservableCollection<Holiday> Holidays { get; }

    /// <summary>
    /// A change of selection makes the delete command check HasHoliday again, which enables or
    /// disables it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeleteHolidayCommand))]
    public partial Holiday? SelectedHoliday { get; set; }

    [ObservableProperty] public partial DateTime? NewHolidayDate { get; set; }

    [ObservableProperty] public partial string NewHolidayName { get; set; } = "";

    /// <summary>The session whose calendar is shown; empty when none is running.</summary>
    public string SessionName => _session.WorkingSession?.Name ?? "";

    protected override async Task LoadAsync()
    {
        var settings = await _settings.LoadAsync();
        WeekDays.Clear();
        // The list is shown Monday first, but each option's Id is the DayOfWeek value, so Sunday
        // has Id 0 although it is listed last.
        foreach (var day in new[]
                 {
                     DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                     DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
                 })
            WeekDays.Add(new CheckOption((int)day, day.ToString(), settings.WeeklyOff.Contains(day)));
        await LoadHolidaysAsync();
    }

    private async Task LoadHolidaysAsync()
    {
        // The list is cleared before the session check, so holidays from an earlier load do not
        // stay on screen when no session is running.
        Holidays.Clear();
        var session = _session.WorkingSession;
        if (session is null) return;                       // nothing to show without one
        foreach (var holiday in await _attendance
                     .GetHolidaysAsync(session.StartDate, session.EndDate))
            Holidays.Add(holiday);
    }

    [RelayCommand]
    private async Task SaveWeeklyOffAsync()
    {
        // The checked days are read before the save starts; with Saturday and Sunday checked, this
        // gives {Saturday, Sunday}.
        var off = WeekDays.Where(d => d.IsChecked).Select(d => (DayOfWeek)d.Id).ToHashSet();
        if (await RunAsync(async () =>
            {
                // The settings are loaded again and only WeeklyOff is replaced through the with
                // copy, so the other values are saved as they were loaded.
                var settings = await _settings.LoadAsync();
                await _settings.SaveAsync(settings with { WeeklyOff = off }, _session.CurrentUser);
                await _session.ReloadSettingsAsync();
            }))
            Ui.ShowToast("Weekly off days saved.", ToastKind.Success);
    }

    [RelayCommand]
    private async Task AddHolidayAsync()
    {
        // If the date picker is empty, nothing is saved and no toast appears.
        if (NewHolidayDate is not { } date) return;        // the date picker is required
        if (await RunAsync(async () =>
            {
                await _attendance.SaveHolidayAsync(_session.CurrentUser, DateOnly.FromDateTime(date),
                    NewHolidayName);
                // The name is cleared only after the save returns, so if the save throws, the name
                // the user typed stays in place.
                NewHolidayName = "";
                await LoadHolidaysAsync();
            }))
            Ui.ShowToast("Holiday added.", ToastKind.Success);
    }

    private bool HasHoliday() => SelectedHoliday is not null;

    [RelayCommand(CanExecute = nameof(HasHoliday))]
    private async Task DeleteHolidayAsync()
    {
        // The selected holiday is copied into a local before the awaits, and the delete uses that
        // holiday's date.
        if (SelectedHoliday is not { } holiday) return;
        await RunAsync(async () =>
        {
            await _attendance.DeleteHolidayAsync(_session.CurrentUser, holiday.Date);
            await LoadHolidaysAsync();
        });
    }
}
