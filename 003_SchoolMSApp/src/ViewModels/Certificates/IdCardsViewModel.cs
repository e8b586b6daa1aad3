/*
 * Drives ID card printing. The user picks a class and an optional section. Active students of the
 * working session then load as rows, all checked, and the checked ids are sent to IdCardService.
 * Each row calls back into the page whenever its checkbox changes, so the selected count and sheet
 * estimate stay current. The _ready flag stops the class and section change handlers from loading
 * before OnNavigatedToAsync has filled the lists. It also stops the section reset inside a class
 * change from starting a second load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;
using EnrollmentStatus = SchoolMS.Core.Students.StudentStatus;

namespace SchoolMS.App.ViewModels.Certificates;

/// <summary>One selectable student in ID Card Printing.</summary>
public sealed partial class IdCardRow : ObservableObject
{
    /// <summary>
    /// The page passes UpdateSummary here.
    /// </summary>
    private readonly Action _changed;

    public IdCardRow(StudentListItem student, Action changed)
    {
        _changed = changed;
        Student = student;
        // Setting the backing field directly avoids firing the change callback during
        // construction.
        _isChecked = true;
    }

    public StudentListItem Student { get; }

    [ObservableProperty]
    private bool _isChecked;

    partial void OnIsCheckedChanged(bool value) => _changed();
}

/// <summary>ID Card Printing tab: pick class (and optional section), select students, print.</summary>
public sealed partial class IdCardsViewModel(
    UiService ui, StudentRepository students, AcademicRepository academic, AppSession session, IdCardService cards) : PageViewModel(ui)
{
    private IReadOnlyList<Section> _allSections = [];
    /// <summary>
    /// Stays false until the first navigation has set up the class and section lists.
    /// </summary>
    private bool _ready;

    public override string Title => "ID cards";

    public ObservableCollection<SchoolClass> Classes { get; } = [];
    public ObservableCollection<FilterOption<int>> Sections { get; } = [];
    public ObservableCollection<IdCardRow> Rows { get; } = [];

    [ObservableProperty]
    private SchoolClass? _selectedClass;

    partial void OnSelectedClassChanged(SchoolClass? value)
    {
        // _ready is cleared so that resetting SelectedSection below does not start a load; a
        // single load follows the reset instead.
        bool wasReady = _ready;
        _ready = false;
        Sections.Clear();
        // A null value means no section filter.
        Sections.Add(new FilterOption<int>(null, "All sections"));
        foreach (var s in _allSections.Where(s => s.ClassId == value?.Id)) Sections.Add(new FilterOption<int>(s.Id, s.Name));
        SelectedSection = Sections[0];
        _ready = wasReady;
        // The load is not awaited; RunAsync reports any error it raises.
        if (_ready) _ = LoadAsync();
    }

    [ObservableProperty]
    private FilterOption<int>? _selectedSection;

    [ObservableProperty]
    private DateTime? _validTill;

    partial void OnSelectedSectionChanged(FilterOption<int>? value)
    {
        if (_ready) _ = LoadAsync();
    }

    [ObservableProperty]
    private string _summary = "";

    public bool HasRows => Rows.Count > 0;

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        foreach (var c in await academic.GetClassesAsync()) Classes.Add(c);
        _allSections = await academic.GetSectionsAsync();
        // The date picker works in DateTime, so the default DateOnly is converted at midnight.
        ValidTill = cards.DefaultValidTill.ToDateTime(TimeOnly.MinValue);
        // _ready is still false here, so this fills the sections without loading; the explicit
        // load below runs exactly once.
        SelectedClass = Classes.FirstOrDefault();
        _ready = true;
        await LoadAsync();
    }

    private Task LoadAsync() => RunAsync(async () =>
    {
        Rows.Clear();
        if (SelectedClass != null)
        {
            // Filters to the working session, the selected class, and the chosen section (null
            // means all sections), with Active status only.
            var filter = new StudentFilter(session.SessionId, null, SelectedClass.Id, SelectedSection?.Value, EnrollmentStatus.Active, true);
            foreach (var s in await students.SearchAsync(filter, limit: 20_000))
                Rows.Add(new IdCardRow(s, UpdateSummary));
        }
        // HasRows is computed, so its change must be raised by hand after Rows is rebuilt.
        OnPropertyChanged(nameof(HasRows));
        UpdateSummary();
    });

    private void UpdateSummary()
    {
        int selected = Rows.Count(r => r.IsChecked);
        // Ceiling division at ten cards per sheet: 23 selected gives (23+9)/10 = 3 sheets, and 0
        // selected gives 0.
        int sheets = (selected + 9) / 10;
        Summary = $"{selected} of {Rows.Count} selected · {sheets} A4 sheet{(sheets == 1 ? "" : "s")}";
    }

    [RelayCommand]
    private void SelectAll(string? value)
    {
        // Any parameter other than "all" unchecks every row. Each row change recomputes the
        // summary.
        foreach (var r in Rows) r.IsChecked = value == "all";
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        var ids = Rows.Where(r => r.IsChecked).Select(r => r.Student.Id).ToList();
        if (ids.Count == 0) { Ui.ShowToast("Select at least one student.", ToastKind.Warning); return; }
        // A cleared date falls back to the service default.
        var validTill = ValidTill.HasValue ? DateOnly.FromDateTime(ValidTill.Value) : cards.DefaultValidTill;
        // Uses the class name alone when "All sections" is chosen, otherwise "Class - Section".
        // The title also becomes the PDF file name.
        string title = "ID cards " + (SelectedSection?.Value == null ? SelectedClass?.Name : SelectedClass?.Name + " - " + SelectedSection.Name);
        await cards.PrintAsync(ids, validTill, title);
    }
}
