/*
 * Shows one student's profile page and loads the student, photo, enrollment history, attendance
 * and fees panel by id on arrival or return. LoadAsync fills the observable state, and many
 * computed display properties read it: most refresh through notifications on Student, and the
 * enrollment-dependent ones are raised by hand after loading. Attendance and fee sections load
 * only when the session user holds the matching permission. Commands open related pages, print an
 * ID card or show a report card, and a status change reloads the whole profile.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Common;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Students;

public sealed partial class StudentProfileViewModel : PageViewModel
{
    private readonly StudentRepository _students;
    private readonly AppSession _session;
    private readonly NavigationService _navigation;
    private readonly IStudentFeesPanelFactory _feesPanelFactory;
    private readonly AttendanceRepository _attendance;
    private readonly ReportCardService _reportCards;
    private readonly SchoolMS.App.ViewModels.Certificates.IdCardService _idCards;

    public StudentProfileViewModel(UiService ui, StudentRepository students, AttendanceRepository attendance, AppSession session, NavigationService navigation,
        IStudentFeesPanelFactory feesPanelFactory, ReportCardService reportCards, SchoolMS.App.ViewModels.Certificates.IdCardService idCards) : base(ui)
    {
        _idCards = idCards;
        _reportCards = reportCards;
        _students = students;
        _session = session;
        _navigation = navigation;
        _feesPanelFactory = feesPanelFactory;
        _attendance = attendance;
    }

    /// <summary>
    /// Falls back to "Student" until a record is loaded; Title is in Student's notify list, so the
    /// header updates on load.
    /// </summary>
    public override string Title => Student?.Name ?? "Student";

    /// <summary>
    /// ClassText and the Can* flags that depend on CurrentEnrollment are absent from this list, so
    /// LoadAsync raises them explicitly.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(AadhaarMasked), nameof(DateOfBirthText), nameof(AdmissionDateText),
        nameof(StatusText), nameof(IsActive), nameof(DocumentsText), nameof(FullAddress), nameof(CategoryReligion), nameof(Phones))]
    public partial Student? Student { get; set; }

    [ObservableProperty] public partial byte[]? Photo { get; set; }
    [ObservableProperty] public partial Enrollment? CurrentEnrollment { get; set; }
    /// <summary>
    /// Holds every enrollment the repository returns for the student and is cleared and refilled on
    /// each load.
    /// </summary>
    public ObservableCollection<Enrollment> History { get; } = new();

    /// <summary>Populated on load for users who hold <see cref="Permission.FeesView"/>; null otherwise.</summary>
    [ObservableProperty] public partial ObservableObject? FeesPanel { get; set; }

    public bool CanViewAttendance => _session.Can(Permission.AttendanceView);

    public ObservableCollection<AttendanceMonthRow> AttendanceMonths { get; } = new();

    [ObservableProperty] public partial string AttendanceText { get; set; } = "";
    [ObservableProperty] public partial bool IsAttendanceLow { get; set; }

    /// <summary>
    /// Example: ClassSection "5-A" with RollNo 12 gives "5-A · Roll 12", and with no roll number
    /// just "5-A".
    /// </summary>
    public string ClassText => CurrentEnrollment is null
        ? $"Not enrolled in {_session.WorkingSession?.Name}"
        : $"{CurrentEnrollment.ClassSection}{(CurrentEnrollment.RollNo is { } r ? $" · Roll {r}" : "")}";
    public string AadhaarMasked => Formats.MaskAadhaar(Student?.Aadhaar);
    public string DateOfBirthText => Student?.DateOfBirth.ToDisplay() ?? "";
    public string AdmissionDateText => Student?.AdmissionDate.ToDisplay() ?? "";
    public bool IsActive => Student?.Status == StudentStatus.Active;
    public string DocumentsText => string.IsNullOrWhiteSpace(Student?.Documents) ? "None recorded" : Student!.Documents!;
    /// <summary>
    /// JoinNonEmpty drops null or blank parts, so Category "A" with no Religion gives "A" with no
    /// dangling separator.
    /// </summary>
    public string CategoryReligion => JoinNonEmpty(" · ", Student?.Category, Student?.Religion);
    public string Phones => JoinNonEmpty(", ", Student?.Mobile, Student?.AltMobile);

    private static string JoinNonEmpty(string separator, params string?[] parts) =>
        string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// The pincode is joined to the state with " - " only when present, and blank parts are
    /// skipped, so an address with only a city gives just the city.
    /// </summary>
    public string FullAddress => Student is null ? ""
        : string.Join(", ", new[] { Student.Address, Student.City, string.IsNullOrWhiteSpace(Student.Pincode) ? Student.State : $"{Student.State} - {Student.Pincode}" }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Left and TcIssued both show LeftDate, and a null Student or any other status yields an empty
    /// string.
    /// </summary>
    public string StatusText => Student?.Status switch
    {
        StudentStatus.Active => "Active",
        StudentStatus.Left => $"Left on {Student.LeftDate.ToDisplay()}",
        StudentStatus.TcIssued => $"TC issued on {Student.LeftDate.ToDisplay()}",
        StudentStatus.PassedOut => "Passed out",
        _ => ""
    };

    public bool CanEdit => _session.Can(Permission.StudentsEdit);

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // Only an int student id triggers a load, and any other parameter leaves the page empty.
        if (parameter is not int id) return;
        await RunAsync(() => LoadAsync(id));
    }

    /// <summary>
    /// Reloads on return so changes made on the editor, fee or certificate pages show here.
    /// </summary>
    public override Task OnReturnedAsync() => Student is null ? Task.CompletedTask : RunAsync(() => LoadAsync(Student.Id));

    private async Task LoadAsync(int id)
    {
        // The student is set first because the later steps and the computed properties read it,
        // and a missing record stops the load with an exception.
        Student = await _students.GetAsync(id) ?? throw new InvalidOperationException("Student not found.");
        Photo = await _students.GetPhotoAsync(id);
        History.Clear();
        foreach (var enrollment in await _students.GetEnrollmentsAsync(id))
        {
            History.Add(enrollment);
        }
        // Must run after History is filled, and picks the enrollment whose session matches the
        // working session, or null if none does.
        CurrentEnrollment = History.FirstOrDefault(e => e.SessionId == _session.SessionId);
        // These read CurrentEnrollment or IsActive without generated notifications, so they are
        // raised manually here.
        OnPropertyChanged(nameof(ClassText));
        OnPropertyChanged(nameof(CanCollectFee));
        OnPropertyChanged(nameof(CanViewReportCard));
        OnPropertyChanged(nameof(CanPrintIdCard));
        // Cleared before the permission check, so stale month rows from an earlier load are
        // removed.
        AttendanceMonths.Clear();
        if (_session.Can(Permission.AttendanceView))
        {
            var history = await _attendance.GetStudentHistoryAsync(id, _session.SessionId);
            var summary = AttendanceSummary.From(history.Values);
            // Example: 18 present of 20 marked reads "90% attendance · 18 present, … out of 20
            // days marked"; the format drops a zero decimal.
            AttendanceText = summary.MarkedDays == 0 ? "No attendance has been marked for this student in this session yet."
                : $"{summary.Percent:0.#}% attendance · {summary.Present} present, {summary.Absent} absent, {summary.Leave} leave, {summary.HalfDay} half days " +
                  $"out of {summary.MarkedDays} {(summary.MarkedDays == 1 ? "day" : "days")} marked";
            // Flagged only when at least one day is marked, so a session with no marks is never
            // shown as low.
            IsAttendanceLow = summary.MarkedDays > 0 && summary.Percent < 75m;
            // Keys are grouped by the first day of their month and sorted, so rows run in calendar
            // order.
            foreach (var month in history.GroupBy(h => new DateOnly(h.Key.Year, h.Key.Month, 1)).OrderBy(g => g.Key))
            {
                var monthSummary = AttendanceSummary.From(month.Select(x => x.Value));
                AttendanceMonths.Add(new AttendanceMonthRow(month.Key.ToString("MMMM yyyy", Formats.Invariant), monthSummary.Present, monthSummary.Absent, monthSummary.Leave,
                    monthSummary.HalfDay, monthSummary.MarkedDays, $"{monthSummary.Percent:0.#}%"));
            }
        }
        if (_session.Can(Permission.FeesView))
        {
            // The panel is told whether the student is enrolled in the working session, and panels
            // implementing IActivatablePanel load their data here.
            FeesPanel = _feesPanelFactory.Create(id, CurrentEnrollment is not null);
            if (FeesPanel is IActivatablePanel panel) await panel.LoadAsync();
        }
    }

    /// <summary>
    /// Requires the fee permission, a current-session enrollment and Active status.
    /// </summary>
    public bool CanCollectFee => _session.Can(Permission.FeesCollect) && CurrentEnrollment is not null && IsActive;

    public bool CanIssueCertificates => _session.Can(Permission.CertificatesIssue);
    public bool CanPrintIdCard => CanIssueCertificates && CurrentEnrollment is not null && IsActive;

    [RelayCommand]
    private Task IdCardAsync() => Student is null ? Task.CompletedTask
        : _idCards.PrintAsync([Student.Id], _idCards.DefaultValidTill, $"ID card {Student.Name}");

    [RelayCommand]
    private void Certificates()
    {
        if (Student is not null) _navigation.Navigate<SchoolMS.App.ViewModels.Certificates.CertificatesViewModel>(Student.Id);
    }

    public bool CanViewReportCard => _session.Can(Permission.ReportCardView) && CurrentEnrollment is not null;

    [RelayCommand]
    private Task ReportCardAsync() => Student is not null && CurrentEnrollment is not null
        ? _reportCards.ShowForStudentAsync(Student.Id, CurrentEnrollment.ClassId, CurrentEnrollment.ClassSection)
        : Task.CompletedTask;

    [RelayCommand]
    private void CollectFee()
    {
        if (Student is not null) _navigation.Navigate<SchoolMS.App.ViewModels.Fees.CollectFeeViewModel>(Student.Id);
    }

    [RelayCommand]
    private void Edit()
    {
        if (Student is not null) _navigation.Navigate<StudentEditorViewModel>(Student.Id);
    }

    [RelayCommand]
    private async Task ChangeStatusAsync()
    {
        if (Student is null) return;
        var dialog = new StudentStatusDialogViewModel(Student);
        // A cancelled dialog returns without saving.
        if (!await Ui.ShowDialogAsync(dialog)) return;
        if (await RunAsync(async () =>
        {
            // The picked DateTime is reduced to a DateOnly, or passed as null when no date was
            // chosen.
            await _students.SetStatusAsync(_session.CurrentUser!, Student.Id, dialog.Status, dialog.Date is { } d ? DateOnly.FromDateTime(d) : null, dialog.Reason);
            // Reloading refreshes StatusText, IsActive and the dependent Can* flags, and the toast
            // shows only when RunAsync reports success.
            await LoadAsync(Student.Id);
        })) Ui.ShowToast("Student status updated.", ToastKind.Success);
    }
}
