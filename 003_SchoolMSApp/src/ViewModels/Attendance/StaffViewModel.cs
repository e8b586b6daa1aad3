/*
 * Backs the staff roster page and its add/edit dialog. The roster reloads from the repository on
 * navigation, when the show-left flag flips, and 250 ms after search typing stops. Add and edit
 * open the editor seeded from a staff member, and only a confirmed dialog leads to a save and a
 * reload. The dialog copies the member into bindable fields, validates them in Save, and rebuilds
 * a new member object through ToStaff.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Staff;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Attendance;

/// <summary>Staff &amp; teachers — a searchable roster with an add/edit dialog.</summary>
public sealed partial class StaffViewModel : PageViewModel
{
    private readonly StaffRepository _staff;
    private readonly AppSession _session;
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public ObservableCollection<StaffMember> Staff { get; } = [];

    [ObservableProperty] private string search = "";
    [ObservableProperty] private bool showLeft;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditCommand))] private StaffMember? selected;
    [ObservableProperty] private string summary = "";

    public StaffViewModel(UiService ui, StaffRepository staff, AppSession session) : base(ui)
    {
        _staff = staff;
        _session = session;
        // Stopping first makes each pause in typing trigger a single refresh rather than one every
        // 250 ms.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await RefreshAsync(); };
    }

    public override string Title => "Staff";
    public override bool ReloadOnSessionChange => false;

    public override Task OnNavigatedToAsync(object? parameter) => RefreshAsync();

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        // The first argument is the negation of ShowLeft, and the search text is passed as typed.
        var list = await _staff.GetAllAsync(!ShowLeft, Search);
        // The bound collection is cleared and refilled in place, because Staff is get-only and
        // cannot be replaced.
        Staff.Clear();
        foreach (var s in list) Staff.Add(s);

        var active = list.Count(s => s.IsActive);
        // With ShowLeft on and 12 rows, 9 of them active, this reads "9 active staff · 3 left";
        // with it off, only the active count is shown.
        Summary = $"{active} active staff" + (ShowLeft ? $" · {list.Count - active} left" : "");
    });

    [RelayCommand]
    private async Task AddAsync()
    {
        // A new member starts with a suggested code, today's join date and the Teacher
        // designation.
        var vm = new StaffEditorDialogViewModel(new StaffMember
        {
            EmployeeCode = await _staff.SuggestEmployeeCodeAsync(),
            JoinDate = DateOnly.FromDateTime(DateTime.Today),
            Designation = "Teacher",
        });
        await SaveFromDialogAsync(vm, "Staff member added.");
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task EditAsync(StaffMember? member)
    {
        // A member passed as the command parameter wins over the grid selection; with neither,
        // nothing opens.
        member ??= Selected;
        return member is null
            ? Task.CompletedTask
            : SaveFromDialogAsync(new StaffEditorDialogViewModel(member), "Staff record saved.");
    }

    private bool HasSelection() => Selected is not null;

    private async Task SaveFromDialogAsync(StaffEditorDialogViewModel dialog, string message)
    {
        // A cancelled dialog returns here before anything is written.
        if (!await Ui.ShowDialogAsync(dialog)) return;

        // The toast appears only when RunAsync returns true, and the refresh runs inside the same
        // call so the list shows the saved record.
        if (await RunAsync(async () =>
        {
            await _staff.SaveAsync(_session.CurrentUser, dialog.ToStaff());
            await RefreshAsync();
        }))
        {
            Ui.ShowToast(message, ToastKind.Success);
        }
    }

    partial void OnSearchChanged(string value) { _debounce.Stop(); _debounce.Start(); }
    partial void OnShowLeftChanged(bool value) => RefreshAsync();
}

/// <summary>Add/edit a staff member — same overlay dialog the rest of the app uses.</summary>
public sealed partial class StaffEditorDialogViewModel : DialogViewModel
{
    private readonly int _id;
    private readonly DateOnly? _leftDate;   // kept when toggling active so a left date isn't lost

    /// <summary>The gender options the combo offers.</summary>
    public Gender[] Genders { get; } = Enum.GetValues<Gender>();

    public StaffEditorDialogViewModel(StaffMember s)
    {
        _id = s.Id;
        _leftDate = s.LeftDate;
        EmployeeCode = s.EmployeeCode;
        Name = s.Name;
        Designation = s.Designation;
        Department = s.Department;
        Gender = s.Gender;
        Mobile = s.Mobile;
        Email = s.Email;
        // Dates are held as DateTime at midnight for the form and converted back to DateOnly in
        // ToStaff.
        JoinDate = s.JoinDate.ToDateTime(TimeOnly.MinValue);
        DateOfBirth = s.DateOfBirth?.ToDateTime(TimeOnly.MinValue);
        Qualification = s.Qualification;
        Address = s.Address;
        IsActive = s.IsActive;
    }

    public override string Title => _id == 0 ? "Add staff member" : "Edit staff member";
    public override double DialogWidth => 620;
    /// <summary>
    /// An id of 0 marks a member not yet stored, and the same test picks the dialog title.
    /// </summary>
    public bool IsNew => _id == 0;

    [ObservableProperty] private string employeeCode;
    [ObservableProperty] private string name;
    [ObservableProperty] private string? designation;
    [ObservableProperty] private string? department;
    [ObservableProperty] private Gender gender;
    [ObservableProperty] private string mobile;
    [ObservableProperty] private string email;
    [ObservableProperty] private DateTime? joinDate;
    [ObservableProperty] private DateTime? dateOfBirth;
    [ObservableProperty] private string? qualification;
    [ObservableProperty] private string? address;
    [ObservableProperty] private bool isActive;

    /// <summary>The designations the combo offers.</summary>
    public string[] Designations => StaffMember.Designations;

    /// <summary>Builds the staff member back from the form. <c>Id</c> stays 0 for an insert.</summary>
    public StaffMember ToStaff() => new()
    {
        Id = _id,
        EmployeeCode = EmployeeCode.Trim(),
        Name = Name.Trim(),
        Designation = Designation ?? "",
        Department = Department,
        Gender = Gender,
        Mobile = Mobile.Trim(),
        Email = Email.Trim(),
        JoinDate = DateOnly.FromDateTime(JoinDate ?? DateTime.Today),
        DateOfBirth = DateOfBirth is { } d ? DateOnly.FromDateTime(d) : null,
        Qualification = Qualification,
        Address = Address,
        IsActive = IsActive,
        LeftDate = IsActive ? null : _leftDate ?? DateOnly.FromDateTime(DateTime.Today),
    };

    /// <summary>
    /// Checks run in order and stop at the first failure, leaving its message in ErrorMessage. Only
    /// when all pass does the dialog close with true, which SaveFromDialogAsync takes as
    /// confirmation. Mobile may be blank, but if it is filled it is checked after trimming.
    /// </summary>
    [RelayCommand]
    private void Save()
    {
        // Clearing first drops any message left from an earlier failed attempt.
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(Name)) { ErrorMessage = "Name is required."; return; }
        if (string.IsNullOrWhiteSpace(EmployeeCode)) { ErrorMessage = "Employee code is required."; return; }
        if (!string.IsNullOrWhiteSpace(Mobile) && !Core.Common.Formats.IsValidMobile(Mobile.Trim()))
        {
            ErrorMessage = "Enter a 10-digit mobile number.";
            return;
        }
        // Requiring a join date here means ToStaff's fallback to today is not reached on a
        // confirmed save.
        if (JoinDate is null) { ErrorMessage = "Choose the joining date."; return; }
        Close(true);
    }
}
