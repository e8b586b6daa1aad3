using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Exams;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Exams;

/// <summary>
/// One student’s mark cell; a row whose text isn’t a mark (or “AB” for an
/// absence) is flagged in red and stops the whole sheet from saving, so a
/// typo can never quietly become a zero.
/// </summary>
public sealed partial class MarkInputRow : ObservableObject
{
    private readonly Func<Marks> _max;
    private readonly Action _changed;

    public MarkInputRow(MarksSheetRow row, Func<Marks> max, Action changed)
    {
        EnrollmentId = row.EnrollmentId;
        Roll = row.RollNo?.ToString() ?? "—";
        AdmissionNo = row.AdmissionNo;
        Name = row.Name;
        _max = max;
        _changed = changed;
        // Setting Text here already fires the changed callback, so every row built during a load
        // marks the sheet dirty; the loader clears the flag once all rows are in.
        Text = row.IsAbsent
            ? "AB"
            : row.Marks is { } m ? new Marks(m).ToString() : "";
    }

    public int EnrollmentId { get; }
    public string Roll { get; }
    public string AdmissionNo { get; }
    public string Name { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAbsent), nameof(Problem), nameof(IsInvalid))]
    public partial string Text { get; set; }

    /// <summary>
    /// This runs on every edit and drives both the dirty flag and the progress line.
    /// </summary>
    partial void OnTextChanged(string value) => _changed();

    public bool IsAbsent
    {
        // Both "AB" and "A" count as absent, in any case and with surrounding spaces.
        get => Text.Trim().ToUpperInvariant() is "AB" or "A";
        // Clearing the absence empties the cell rather than restoring an earlier mark.
        set => Text = value ? "AB" : "";
    }

    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// An empty cell or an absence is never a problem. An empty cell saves as no mark, not as zero.
    /// </summary>
    public string? Problem => IsEmpty || IsAbsent ? null
        : !Marks.TryParse(Text, out var m) ? "Enter a number (one decimal place), or AB for absent"
        : m > _max() ? $"More than the maximum ({_max()})"
        : null;

    public bool IsInvalid => Problem is not null;

    /// <summary>
    /// An absent row always saves with a null mark. Any text that does not parse also saves as
    /// null, but Save refuses to run while any row is invalid.
    /// </summary>
    public MarksSheetEntry ToEntry()
        => new(EnrollmentId,
               IsAbsent || !Marks.TryParse(Text, out var m) || IsEmpty ? null : m,
               IsAbsent);

    public void Revalidate()
    {
        // Problem reads the maximum through a callback, so changing the maximum does not notify
        // these properties on its own.
        OnPropertyChanged(nameof(Problem));
        OnPropertyChanged(nameof(IsInvalid));
    }
}

public sealed partial class MarksEntryViewModel : PageViewModel
{
    private readonly ExamRepository _exams;
    private readonly AcademicRepository _academic;
    private readonly AppSession _session;
    private IReadOnlyList<Section> _allSections = [];
    private bool _ready;
    // Guards the typed grid, so flipping exam or subject can ask before binning it.
    private bool _dirty;
    // The exam, class, section and subject that the rows on screen were loaded for, and whether a
    // declined prompt is putting back their class.
    private (Exam? Exam, SchoolClass? Class, FilterOption<int>? Section, int? SubjectId) _shown;
    private bool _restoring;

    public MarksEntryViewModel(UiService ui, ExamRepository exams, AcademicRepository academic, AppSession session) : base(ui)
    {
        _exams = exams;
        _academic = academic;
        _session = session;
    }

    public override string Title => "Marks entry";

    public ObservableCollection<Exam> Exams { get; } = [];
    public ObservableCollection<SchoolClass> Classes { get; } = [];
    public ObservableCollection<FilterOption<int>> Sections { get; } = [];
    public ObservableCollection<Subject> Subjects { get; } = [];
    public ObservableCollection<MarkInputRow> Rows { get; } = [];

    [ObservableProperty] private Exam? _selectedExam;
    [ObservableProperty] private SchoolClass? _selectedClass;
    [ObservableProperty] private FilterOption<int>? _selectedSection;
    [ObservableProperty] private Subject? _selectedSubject;
    [ObservableProperty] private string _maxText = "100";
    [ObservableProperty] private string _passText = "33";
    [ObservableProperty] private string _progress = "";
    [ObservableProperty] private string? _setupNotice;

    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// If the maximum text is unparsable or zero, rows are checked against
    /// ExamRepository.DefaultMax so each cell can still show its own problem. Save rejects such a
    /// maximum separately.
    /// </summary>
    private Marks Max => Marks.TryParse(MaxText, out var m) && m.Tenths > 0 ? m : ExamRepository.DefaultMax;

    private void Reload()
    {
        if (_ready) _ = LoadSheetAsync();
    }

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        await RunAsync(async () =>
        {
            foreach (var e in await _exams.GetExamsAsync(_session.SessionId)) Exams.Add(e);
            foreach (var c in await _academic.GetClassesAsync()) Classes.Add(c);
            _allSections = await _academic.GetSectionsAsync();
            // Latest held exam, then upcoming, is what a teacher wants first.
            SelectedExam = Exams.LastOrDefault(e => e.StartDate <= DateOnly.FromDateTime(DateTime.Today)) ?? Exams.FirstOrDefault();
            SelectedClass = Classes.FirstOrDefault();
        });
        SetupNotice = Exams.Count == 0 ? "No exams are set up for this session. Add them in Exam setup first." : null;
    }

    private async Task LoadSubjectsAsync(bool ready)
    {
        Subjects.Clear();
        if (SelectedClass is not null && _session.WorkingSession is not null)
            foreach (var s in await _exams.GetClassSubjectsAsync(_session.SessionId, SelectedClass.Id)) Subjects.Add(s);
        SelectedSubject = Subjects.FirstOrDefault();
        SetupNotice = Exams.Count > 0 && SelectedClass is not null && Subjects.Count == 0
            ? $"No subjects are chosen for {SelectedClass.Name}. Choose them in Exam setup › Class subjects."
            : Exams.Count > 0 ? null : SetupNotice;
        // After a declined prompt put the class back, the rest of the shown choice follows once its
        // subjects are in, and the rows on screen stay.
        if (_restoring) { _restoring = false; RestoreShown(); return; }
        _ready = true;
        // A true argument means the page has not loaded a sheet yet, so there are no typed marks
        // to protect.
        await LoadSheetAsync(force: !ready);
    }

    private async Task LoadSheetAsync(bool force = false)
    {
        // The prompt appears only when there are edited rows. If the user declines, the exam, class,
        // section and subject go back to those the rows on screen were loaded for, and nothing reloads.
        if (_dirty && Rows.Count > 0 && !force
            && !await Ui.ConfirmAsync("Unsaved marks", "Discard the marks you have not saved?", confirmText: "Discard"))
        {
            // Reload ignores the changes below. A change of class refills the sections and
            // subjects first, and LoadSubjectsAsync then restores the rest.
            _ready = false;
            SelectedExam = _shown.Exam;
            if (SelectedClass == _shown.Class) RestoreShown();
            else { _restoring = true; SelectedClass = _shown.Class; }
            return;
        }
        Rows.Clear();
        _shown = (SelectedExam, SelectedClass, SelectedSection, SelectedSubject?.Id);
        OnPropertyChanged(nameof(HasRows));
        if (SelectedExam is null || SelectedClass is null || SelectedSubject is null)
        { Progress = ""; return; }

        await RunAsync(async () =>
        {
            var paper = await _exams.GetPaperAsync(SelectedExam.Id, SelectedClass.Id, SelectedSubject.Id);
            MaxText = paper.MaxMarks.ToString();
            PassText = paper.PassMarks.ToString();
            foreach (var r in await _exams.GetMarksSheetAsync(SelectedExam.Id, _session.SessionId,
                         SelectedClass.Id, SelectedSection?.Value, SelectedSubject.Id))
                Rows.Add(new MarkInputRow(r, () => Max, UpdateProgressAndDirty));
            OnPropertyChanged(nameof(HasRows));
            // This must come after the paper's maximum and pass marks are assigned and the rows
            // are added, because both of those set the dirty flag.
            _dirty = false;
            UpdateProgress();
        });
    }

    private void RestoreShown()
    {
        SelectedSection = _shown.Section;
        SelectedSubject = Subjects.FirstOrDefault(s => s.Id == _shown.SubjectId);
        _ready = true;
    }

    private void UpdateProgressAndDirty()
    {
        _dirty = true;
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        // A row counts as entered when its text is not blank. That includes absences and cells
        // still in error.
        var entered = Rows.Count(r => !r.IsEmpty);
        var absent = Rows.Count(r => r.IsAbsent);
        var problems = Rows.Count(r => r.IsInvalid);
        Progress = $"{entered} of {Rows.Count} entered · {absent} absent"
                 + (problems > 0 ? $" · {problems} to fix" : "");
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedExam is null || SelectedClass is null || SelectedSubject is null || Rows.Count == 0) return;
        // A maximum of zero is rejected. The pass mark only has to parse.
        if (!Marks.TryParse(MaxText, out var max) || max.Tenths == 0 || !Marks.TryParse(PassText, out var pass))
        { Ui.ShowToast("Enter valid maximum and pass marks.", ToastKind.Warning); return; }
        if (Rows.Any(r => r.IsInvalid)) { Ui.ShowToast("Some marks need fixing (marked in red).", ToastKind.Warning); return; }

        var paper = new ExamPaper(SelectedExam.Id, SelectedClass.Id, SelectedSubject.Id, max, pass);
        var saved = await RunAsync(() => _exams.SaveMarksAsync(_session.CurrentUser, paper, [.. Rows.Select(r => r.ToEntry())]));
        // Unsaved edits stay guarded when the save fails.
        if (saved) _dirty = false;
        if (saved)
            Ui.ShowToast($"{SelectedSubject.Name} marks saved for {SelectedClass.Name} ({SelectedExam.Name}).", ToastKind.Success);
    }

    partial void OnSelectedExamChanged(Exam? value) => Reload();
    partial void OnSelectedClassChanged(SchoolClass? value)
    {
        var wasReady = _ready;
        // While this is false, Reload ignores the section and subject changes made below, so the
        // sheet loads once, from LoadSubjectsAsync, instead of once per selection.
        _ready = false;      // don’t load until the subject list follows
        Sections.Clear();
        Sections.Add(new FilterOption<int>(null, "All sections"));
        foreach (var s in _allSections.Where(s => s.ClassId == value?.Id))
            Sections.Add(new FilterOption<int>(s.Id, s.Name));
        // When the class has exactly one section, that section is picked. Otherwise the grid shows
        // all sections.
        SelectedSection = Sections.Count == 2 ? Sections[1] : Sections[0];
        // Passing the earlier ready state makes the first load after navigation skip the discard
        // prompt. Later class changes still ask before throwing edits away.
        // Run through RunAsync, so a failed load is reported.
        _ = RunAsync(() => LoadSubjectsAsync(wasReady));
    }
    partial void OnSelectedSectionChanged(FilterOption<int>? value) => Reload();
    partial void OnSelectedSubjectChanged(Subject? value) => Reload();
    partial void OnMaxTextChanged(string value)
    {
        // Today’s exam max doesn’t fit a subject that walked in marked 70.
        foreach (var row in Rows) row.Revalidate();
        // Changing the maximum or pass mark counts as an unsaved edit, because both are saved with
        // the paper.
        _dirty = true;
        UpdateProgress();
    }
    partial void OnPassTextChanged(string value) => _dirty = true;
}
