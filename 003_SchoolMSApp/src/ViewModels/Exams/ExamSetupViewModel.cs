/*
 * Edits, for the working session, the shared subject list, which subjects each class studies, the
 * exam terms and the grade scale. OnNavigatedToAsync loads classes, subjects, exams and grade
 * bands, then selects the first class, which fills the class-subject checklist. Each write goes to
 * ExamRepository with the current user and is followed by reloading the collection it touched, so
 * the lists show stored state rather than local edits. Grade bands are the exception: rows are
 * edited in memory and are only validated and stored by SaveGradesAsync.
 */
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
/// Defines the exams for each class in this session, and the grade scale used to total them.
/// </summary>
public sealed partial class ExamSetupViewModel : PageViewModel
{
    private readonly ExamRepository _exams;
    private readonly AcademicRepository _academic;
    /// <summary>
    /// Supplies the working session, its SessionId and the CurrentUser passed to every repository
    /// write.
    /// </summary>
    private readonly AppSession _session;

    public override string Title => "Exam setup";

    public ObservableCollection<Subject> Subjects { get; }
    public ObservableCollection<SchoolClass> Classes { get; }

    /// <summary>Subjects offered to the selected class, checked where the class studies them.</summary>
    public ObservableCollection<CheckOption> ClassSubjectOptions { get; }
    public ObservableCollection<Exam> ExamList { get; }
    public ObservableCollection<GradeBandRow> GradeBands { get; }

    /// <summary>
    /// The four subject commands use HasSubject as CanExecute, so changing the selection
    /// re-evaluates whether they are enabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameSubjectCommand),
        nameof(ToggleSubjectCommand), nameof(MoveSubjectUpCommand), nameof(MoveSubjectDownCommand))]
    private Subject? _selectedSubject;

    /// <summary>
    /// Setting this runs OnSelectedClassChanged, which rebuilds the class-subject checklist.
    /// </summary>
    [ObservableProperty]
    private SchoolClass? _selectedClass;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameExamCommand), nameof(DeleteExamCommand))]
    private Exam? _selectedExam;

    [ObservableProperty]
    private GradeBandRow? _selectedBand;

    /// <summary>
    /// Empty when no working session is open; used in prompt and confirmation text.
    /// </summary>
    public string SessionName => _session.WorkingSession?.Name ?? "";

    public ExamSetupViewModel(UiService ui, ExamRepository exams, AcademicRepository academic,
        AppSession session) : base(ui)
    {
        _exams = exams;
        _academic = academic;
        _session = session;
        Subjects = new ObservableCollection<Subject>();
        Classes = new ObservableCollection<SchoolClass>();
        ClassSubjectOptions = new ObservableCollection<CheckOption>();
        ExamList = new ObservableCollection<Exam>();
        GradeBands = new ObservableCollection<GradeBandRow>();
    }

    public override Task OnNavigatedToAsync(object? parameter) => RunAsync(async () =>
    {
        foreach (var c in await _academic.GetClassesAsync()) Classes.Add(c);
        await LoadSubjectsAsync();
        await LoadExamsAsync();
        await LoadGradesAsync();
        // Set last because the change handler builds the checklist from Subjects, which must
        // already be loaded by then.
        SelectedClass = Classes.FirstOrDefault();
    });

    private async Task LoadSubjectsAsync()
    {
        // Reloading replaces every Subject object, so the selection is kept by Id and restored
        // after the fill; if the subject is gone it becomes null and the subject commands disable.
        var selected = SelectedSubject?.Id;
        Subjects.Clear();
        // Inactive subjects are included so they stay visible and can be switched back on with
        // ToggleSubject.
        foreach (var s in await _exams.GetSubjectsAsync(includeInactive: true)) Subjects.Add(s);
        SelectedSubject = Subjects.FirstOrDefault(s => s.Id == selected);
        // The checklist is filtered from Subjects, so it is rebuilt after every subject change.
        await LoadClassSubjectsAsync();
    }

    [RelayCommand]
    private async Task AddSubjectAsync()
    {
        var name = await Ui.PromptAsync("Add subject", "Subjects are shared by all classes. Choose which " +
            "classes study it under Class subjects.", "Subject name", "Add subject");
        // A null result ends the command without saving anything.
        if (name is null) return;
        await RunAsync(async () =>
        {
            await _exams.SaveSubjectAsync(_session.CurrentUser, new Subject { Name = name });
            await LoadSubjectsAsync();
        });
    }

    /// <summary>
    /// Adds the common subjects, skipping any already present.
    /// </summary>
    [RelayCommand]
    private async Task AddCommonSubjectsAsync()
    {
        // Comparison ignores letter case, so a common name that differs from an existing subject
        // only in case counts as already present.
        var existing = Subjects.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = Subject.Common.Where(n => !existing.Contains(n)).ToList();
        if (missing.Count == 0)
        {
            Ui.ShowToast("All common subjects are already added.", ToastKind.Info);
            return;
        }

        // Names are saved one at a time and reloaded once; the toast appears only when RunAsync
        // returns true.
        if (await RunAsync(async () =>
        {
            foreach (var name in missing)
                await _exams.SaveSubjectAsync(_session.CurrentUser, new Subject { Name = name });
            await LoadSubjectsAsync();
        }))
        {
            Ui.ShowToast($"Added {missing.Count} subjects.", ToastKind.Success);
        }
    }

    private bool HasSubject() => SelectedSubject is not null;

    [RelayCommand(CanExecute = nameof(HasSubject))]
    private async Task RenameSubjectAsync()
    {
        // The local s keeps the subject even though the reload inside RunAsync replaces
        // SelectedSubject.
        if (SelectedSubject is not { } s) return;
        var name = await Ui.PromptAsync("Rename subject", "", "Subject name", "Rename", initial: s.Name);
        // A cancelled prompt or an unchanged name skips the save.
        if (name is null || name == s.Name) return;
        await RunAsync(async () =>
        {
            // A new Subject carrying the same Id, Code and IsActive, so only the name differs from
            // the stored one.
            await _exams.SaveSubjectAsync(_session.CurrentUser, new Subject
            { Id = s.Id, Name = name, Code = s.Code, IsActive = s.IsActive });
            await LoadSubjectsAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(HasSubject))]
    private Task ToggleSubjectAsync()
    {
        if (SelectedSubject is not { } s) return Task.CompletedTask;
        return RunAsync(async () =>
        {
            // Same copy with IsActive flipped; an inactive subject stays in Subjects but leaves
            // the checklist of any class that doesn't already study it.
            await _exams.SaveSubjectAsync(_session.CurrentUser, new Subject
            { Id = s.Id, Name = s.Name, Code = s.Code, IsActive = !s.IsActive });
            await LoadSubjectsAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(HasSubject))]
    private Task MoveSubjectUpAsync() => MoveSubjectAsync(-1);

    [RelayCommand(CanExecute = nameof(HasSubject))]
    private Task MoveSubjectDownAsync() => MoveSubjectAsync(1);

    /// <summary>
    /// Moves the selected subject one place up (-1) or down (+1) the row order.
    /// </summary>
    private Task MoveSubjectAsync(int direction)
    {
        if (SelectedSubject is not { } s) return Task.CompletedTask;
        return RunAsync(async () =>
        {
            await _exams.MoveSubjectAsync(_session.CurrentUser, s.Id, direction);
            await LoadSubjectsAsync();
        });
    }

    /// <summary>
    /// The load is started but not awaited, so a quick second change of class can begin another
    /// load before the first returns.
    /// </summary>
    partial void OnSelectedClassChanged(SchoolClass? value) => _ = LoadClassSubjectsAsync();

    private async Task LoadClassSubjectsAsync()
    {
        var selected = SelectedClass;
        // With no class or no working session the checklist is emptied.
        if (selected is null || _session.WorkingSession is null) { ClassSubjectOptions.Clear(); return; }
        var assigned = await _exams.GetClassSubjectsAsync(_session.SessionId, selected.Id);
        // The list is cleared only once the read is back, and a load overtaken by another class
        // adds nothing, so overlapping loads never both fill it.
        if (selected != SelectedClass) return;
        ClassSubjectOptions.Clear();
        var chosen = assigned.Select(s => s.Id).ToHashSet();
        // Active subjects are always offered; an inactive one appears only when the class already
        // has it, so an existing assignment stays visible and can be unchecked. Example: an
        // inactive subject assigned to this class shows checked, and saving with it unchecked
        // removes it.
        foreach (var s in Subjects.Where(s => s.IsActive || chosen.Contains(s.Id)))
            ClassSubjectOptions.Add(new CheckOption(s.Id, s.Name, chosen.Contains(s.Id)));
    }

    /// <param name="scope">
    /// "all" puts every class on the checked list; any other value saves it for the selected
    /// class only.
    /// </param>
    [RelayCommand]
    private async Task SaveClassSubjectsAsync(string scope)
    {
        if (SelectedClass is null) return;
        // Only checked Ids are saved, and the same Id list goes to every target class.
        var ids = ClassSubjectOptions.Where(o => o.IsChecked).Select(o => o.Id).ToList();
        // "all" takes every class loaded into Classes; anything else takes just the selected one.
        var classes = scope == "all"
            ? Classes.Select(c => c.Id).ToList()
            : [SelectedClass.Id];

        // Applying to all classes rewrites every class's list, so it is confirmed first.
        if (scope == "all" && !await Ui.ConfirmAsync("Apply to all classes",
                $"Give all {Classes.Count} classes these {ids.Count} subjects for {SessionName}?",
                "Apply to all"))
            return;

        // A single repository call receives all target class Ids with the subject list; the toast
        // only follows a true result from RunAsync.
        if (await RunAsync(() => _exams.SaveClassSubjectsAsync(
                _session.CurrentUser, _session.SessionId, classes, ids)))
            Ui.ShowToast(scope == "all"
                ? $"Subjects saved for all {classes.Count} classes."
                : $"Subjects saved for {SelectedClass.Name}.", ToastKind.Success);
    }

    private async Task LoadExamsAsync()
    {
        // Cleared before the session check, so with no working session the list stays empty.
        ExamList.Clear();
        if (_session.WorkingSession is null) return;
        foreach (var e in await _exams.GetExamsAsync(_session.SessionId)) ExamList.Add(e);
    }

    [RelayCommand]
    private async Task AddExamAsync()
    {
        var name = await Ui.PromptAsync("Add exam",
            "An exam term in session " + SessionName + ", e.g. Half Yearly.", "Exam name", "Add exam");
        if (name is null) return;
        await RunAsync(async () =>
        {
            await _exams.SaveExamAsync(_session.CurrentUser, new Exam { SessionId = _session.SessionId, Name = name });
            await LoadExamsAsync();
        });
    }

    /// <summary>
    /// Adds the standard exams, skipping any already present.
    /// </summary>
    [RelayCommand]
    private async Task AddStandardExamsAsync()
    {
        var existing = ExamList.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = Exam.Common.Where(n => !existing.Contains(n)).ToList();
        // Unlike AddCommonSubjects, nothing is shown when every standard exam already exists.
        if (missing.Count == 0) return;
        if (await RunAsync(async () =>
        {
            foreach (var name in missing)
                await _exams.SaveExamAsync(_session.CurrentUser, new Exam { SessionId = _session.SessionId, Name = name });
            await LoadExamsAsync();
        })) Ui.ShowToast("Added " + string.Join(", ", missing) + ".", ToastKind.Success);
    }

    private bool HasExam() => SelectedExam is not null;

    [RelayCommand(CanExecute = nameof(HasExam))]
    private async Task RenameExamAsync()
    {
        if (SelectedExam is not { } e) return;
        var name = await Ui.PromptAsync("Rename exam", "", "Exam name", "Rename", initial: e.Name);
        if (name is null || name == e.Name) return;
        await RunAsync(async () =>
        {
            // Rebuilt with the original Id, SessionId and StartDate so only the name changes.
            await _exams.SaveExamAsync(_session.CurrentUser, new Exam
            { Id = e.Id, SessionId = e.SessionId, Name = name, StartDate = e.StartDate });
            await LoadExamsAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(HasExam))]
    private async Task DeleteExamAsync()
    {
        // A cancelled danger confirmation ends the command before anything is deleted.
        if (SelectedExam is not { } e || !await Ui.ConfirmAsync("Delete exam", "Delete '" + e.Name + "'?", "Delete", danger: true)) return;
        await RunAsync(async () =>
        {
            await _exams.DeleteExamAsync(_session.CurrentUser, e.Id);
            await LoadExamsAsync();
        });
    }

    private async Task LoadGradesAsync()
    {
        GradeBands.Clear();
        // Each stored band is wrapped in an editable row; the rows, not the bands, are what the
        // grid changes.
        foreach (var b in (await _exams.GetGradeScaleAsync()).Bands) GradeBands.Add(new GradeBandRow(b));
    }

    [RelayCommand]
    private void AddBand() => GradeBands.Add(new GradeBandRow(new GradeBand(0, "", "")));

    [RelayCommand]
    private void RemoveBand()
    {
        // Removal is only local until SaveGradesAsync stores the remaining rows.
        if (SelectedBand is not null) GradeBands.Remove(SelectedBand);
    }

    [RelayCommand]
    private void ResetToCbse()
    {
        // Replaces the rows with the GradeScale.Cbse bands; nothing is stored until the scale is
        // saved.
        GradeBands.Clear();
        foreach (var b in GradeScale.Cbse.Bands) GradeBands.Add(new GradeBandRow(b));
    }

    [RelayCommand]
    private async Task SaveGradesAsync()
    {
        // Bands are kept in row order; this method neither sorts them nor checks for repeated
        // minimums.
        var bands = new List<GradeBand>();
        foreach (var r in GradeBands)
        {
            // Parsed with the invariant culture and no thousands separator, so "33.5" is read the
            // same on any machine and "33,5" is rejected. The limits are inclusive: 0 and 100 both pass.
            if (!decimal.TryParse(r.MinPercent, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture, out var min) || min < 0 || min > 100
                || string.IsNullOrWhiteSpace(r.Grade))
            {
                // The first invalid row stops the whole save, so nothing is stored. Example: a
                // minimum of "101" or a blank grade triggers this.
                Ui.ShowToast("Each grade needs a name and a minimum percentage between 0 and 100.",
                    ToastKind.Warning);
                return;
            }
            // A null remark is stored as an empty string.
            bands.Add(new GradeBand(min, r.Grade, r.Remark ?? ""));
        }

        if (await RunAsync(async () =>
        {
            await _exams.SaveGradeScaleAsync(_session.CurrentUser, bands);
            // After saving, the rows are replaced with the scale as read back from storage.
            await LoadGradesAsync();
        })) Ui.ShowToast("Grade scale saved.", ToastKind.Success);
    }
}
