/*
 * Drives the students list page. On navigation it loads class and section filter options, then
 * reloads the student list whenever the search text, class, section or status changes. It also
 * offers commands to open, admit, import, export and renumber students. Search typing is debounced
 * by a timer whose tick runs the same refresh as the dropdown handlers. The `_loading` flag stops
 * those handlers from refreshing while the initial selections are set, so a single refresh runs at
 * the end.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure.Excel;

namespace SchoolMS.App.ViewModels.Students;

public sealed partial class StudentsViewModel : PageViewModel
{
    private readonly StudentRepository _students;
    private readonly AcademicRepository _academic;
    private readonly AppSession _session;
    private readonly NavigationService _navigation;
    /// <summary>
    /// Each search keystroke restarts this timer, so the list reloads only after 250 ms without
    /// typing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounce = new()
        { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Sections are fetched once on navigation and filtered in memory whenever the class changes.
    /// </summary>
    private IReadOnlyList<Section> _allSections = [];
    /// <summary>
    /// True only while OnNavigatedToAsync assigns the starting selections.
    /// </summary>
    private bool _loading;

    public ObservableCollection<StudentListItem> Students { get; } = [];
    public ObservableCollection<FilterOption<int>> ClassOptions { get; } = [];
    public ObservableCollection<FilterOption<int>> SectionOptions { get; } = [];
    /// <summary>
    /// The first entry, Active, is the default status on navigation; a null value means no status
    /// filter.
    /// </summary>
    public FilterOption<StudentStatus>[] StatusOptions { get; } =
    [
        new(StudentStatus.Active, "Active"), new(null, "All statuses"),
        new(StudentStatus.Left, "Left"), new(StudentStatus.TCIssued, "TC issued"),
        new(StudentStatus.PassedOut, "Passed out"),
    ];

    public StudentsViewModel(UiService ui, StudentRepository students, AcademicRepository academic,
        AppSession session, NavigationService navigation) : base(ui)
    {
        _students = students;
        _academic = academic;
        _session = session;
        _navigation = navigation;
        // The timer stops before refreshing, so it fires once per pause rather than every 250 ms.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await RefreshAsync(); };
    }

    public override string Title => "Students";

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private FilterOption<int>? _selectedClass;
    [ObservableProperty] private FilterOption<int>? _selectedSection;
    [ObservableProperty] private FilterOption<StudentStatus>? _selectedStatus;
    [ObservableProperty] private StudentListItem? _selectedStudent;
    [ObservableProperty] private string _summary = "";

    public bool CanEdit => _session.Can(Permission.StudentsEdit);
    public bool CanImport => _session.Can(Permission.StudentsImport);
    public string SessionName => _session.WorkingSession?.Name ?? "";

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // Set before any selection changes, so the change handlers skip their own refreshes.
        _loading = true;
        var classes = await _academic.GetClassesAsync();
        _allSections = await _academic.GetSectionsAsync();
        ClassOptions.Add(new FilterOption<int>(null, "All classes"));
        foreach (var c in classes) ClassOptions.Add(new FilterOption<int>(c.Id, c.Name));
        SelectedStatus = StatusOptions[0];
        // A non-int parameter gives null, which matches the All classes entry; an int with no
        // matching class also falls back to index 0.
        int? classId = parameter is int id ? id : null;
        SelectedClass = ClassOptions.FirstOrDefault(c => c.Value == classId) ?? ClassOptions[0];
        _loading = false;
        await RefreshAsync();
    }

    public override Task OnReturnedAsync() => RefreshAsync();

    partial void OnSearchChanged(string value) { _debounce.Stop(); _debounce.Start(); }

    partial void OnSelectedClassChanged(FilterOption<int>? value)
    {
        SectionOptions.Clear();
        SectionOptions.Add(new FilterOption<int>(null, "All sections"));
        // Sections are matched against the chosen class id; with All classes that id is null.
        foreach (var s in _allSections.Where(s => s.ClassId == value?.Value))
            SectionOptions.Add(new FilterOption<int>(s.Id, s.Name));
        SelectedSection = SectionOptions[0];
        // CanAssignRolls depends on SelectedClass, so the button state must be re-evaluated here.
        AssignRollNumbersCommand.NotifyCanExecuteChanged();
        // Fire-and-forget, because a partial void handler cannot be awaited.
        if (!_loading) _ = RefreshAsync();
    }

    partial void OnSelectedSectionChanged(FilterOption<int>? value)
    {
        if (!_loading) _ = RefreshAsync();
    }

    partial void OnSelectedStatusChanged(FilterOption<StudentStatus>? value)
    {
        if (!_loading) _ = RefreshAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        // At most 20000 rows are loaded into the list.
        var students = await _students.SearchAsync(CurrentFilter(), 20000);
        Students.Clear();
        foreach (var s in students) Students.Add(s);
        var boys = students.Count(s => s.Gender == Gender.Male);
        var girls = students.Count(s => s.Gender == Gender.Female);
        // For example, 1234 rows with 600 male and 630 female give "1,234 students · 600 boys ·
        // 630 girls". Other genders count only toward the total.
        Summary = students.Count == 1 ? "1 student" :
            $"{students.Count:N0} students · {boys:N0} boys · {girls:N0} girls";
    });

    private StudentFilter CurrentFilter() => new(_session.SessionId, Search, SelectedClass?.Value,
        SelectedSection?.Value, SelectedStatus?.Value);

    [RelayCommand]
    private void OpenStudent(StudentListItem? student)
    {
        // The row passed as the command parameter takes priority over the current selection.
        var s = student ?? SelectedStudent;
        if (s != null)
            _navigation.Navigate<StudentProfileViewModel>(s.Id);
    }

    [RelayCommand]
    private void NewAdmission() => _navigation.Navigate<StudentEditorViewModel>();

    [RelayCommand]
    private async Task ImportAsync()
    {
        // A new dialog is created for each import and reads ImportedCount after it closes.
        var dialog = new StudentImportDialogViewModel(_students, _academic, _session, Ui);
        if (await Ui.ShowDialogAsync(dialog))
        {
            Ui.ShowToast($"{dialog.ImportedCount} students imported.", ToastKind.Success);
            await RefreshAsync();
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // The suggested file name combines the session name and today's date in dd-MM-yyyy form.
        var path = FileDialogs.Save("Excel workbook (*.xlsx)|*.xlsx",
            $"Students {SessionName} {DateTime.Today:dd-MM-yyyy}.xlsx", "Export students");
        if (path == null) return;
        // RunAsync's result reports whether the work finished without failing; the toast and shell
        // open happen only then.
        var success = await RunAsync(async () =>
        {
            var rows = await _students.GetForExportAsync(CurrentFilter());
            // The workbook is written on a thread-pool thread to keep the UI responsive.
            await Task.Run(() => StudentExcel.Export(path, rows));
        });
        if (success)
        {
            Ui.ShowToast("Student list exported to Excel.", ToastKind.Success);
            FileDialogs.OpenWithShell(path);
        }
    }

    /// <summary>
    /// Needs a specific class, not All classes, plus edit permission.
    /// </summary>
    private bool CanAssignRolls() => SelectedClass?.Value != null && CanEdit;

    [RelayCommand(CanExecute = nameof(CanAssignRolls))]
    private async Task AssignRollNumbersAsync()
    {
        // The check is repeated here because the selection may have changed since CanExecute was
        // evaluated.
        if (SelectedClass?.Value is not int classId) return;
        // Without a specific section, the prompt names the whole class.
        var where = SelectedSection?.Value is null ? SelectedClass.Name
            : $"{SelectedClass.Name} - {SelectedSection.Name}";
        if (!await Ui.ConfirmAsync("Assign roll numbers",
            $"Number all active students of {where} as 1, 2, 3… in alphabetical order? Existing roll numbers will be replaced.",
            "Assign roll numbers", danger: false)) return;
        var count = 0;
        // The lambda assigns count, which is only meaningful when done is true.
        var done = await RunAsync(async () =>
            count = await _students.AssignRollNumbersAsync(_session.CurrentUser, _session.SessionId,
                classId, SelectedSection?.Value));
        if (done)
        {
            Ui.ShowToast($"Roll numbers assigned to {count} students.", ToastKind.Success);
            await RefreshAsync();
        }
    }
}
