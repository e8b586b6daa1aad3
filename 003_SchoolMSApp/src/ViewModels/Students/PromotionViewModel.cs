using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Students;

/// <summary>
/// Batch promotion. Leavers are marked as passed out instead.
/// </summary>
public sealed partial class PromotionViewModel : PageViewModel
{
    private readonly StudentRepository _students;
    private readonly AcademicRepository _academic;
    private readonly AppSession _session;
    private IReadOnlyList<Section> _allSections = [];
    /// <summary>
    /// Incremented at the start of every LoadStudentsAsync call. A load whose captured number no
    /// longer matches has been overtaken by a newer one, so it drops its results.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<AcademicSession> Sessions { get; } = [];
    public ObservableCollection<SchoolClass> Classes { get; } = [];
    public ObservableCollection<FilterOption<int>> FromSections { get; } = [];
    public ObservableCollection<FilterOption<int>> ToSections { get; } = [];
    public ObservableCollection<PromotionRow> Rows { get; } = [];

    public PromotionViewModel(UiService ui, StudentRepository students, AcademicRepository academic, AppSession session)
        : base(ui)
    {
        _students = students;
        _academic = academic;
        _session = session;
    }

    public override string Title => "Promotion";

    // Don't auto-reload rows the user has half-edited.
    public override bool ReloadOnSessionChange => false;

    [ObservableProperty] private AcademicSession? _fromSession;
    [ObservableProperty] private SchoolClass? _fromClass;
    [ObservableProperty] private FilterOption<int>? _fromSection;

    [ObservableProperty] private AcademicSession? _toSession;
    [ObservableProperty] private SchoolClass? _toClass;
    [ObservableProperty] private FilterOption<int>? _toSection;

    [ObservableProperty] private bool _markPassedOut;
    [ObservableProperty] private string _summary = "";

    /// <summary>
    /// This is also true when no sessions exist. Sessions raises no change for this property, so
    /// OnNavigatedToAsync raises it by hand after filling the list.
    /// </summary>
    public bool HasSingleSession => Sessions.Count < 2;

    /// <summary>
    /// The first entry always has a null Value and shows noneText. After it come only the sections
    /// in _allSections whose ClassId matches the given class, in their stored order.
    /// </summary>
    private void Fill(ObservableCollection<FilterOption<int>> target, SchoolClass? cls, string noneText = "All sections")
    {
        target.Clear();
        target.Add(new FilterOption<int>(null, noneText));
        foreach (var section in _allSections.Where(s => s.ClassId == cls?.Id))
            target.Add(new FilterOption<int>(section.Id, section.Name));
    }

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        await RunAsync(async () =>
        {
            // Sessions are sorted by start date, so the entry at index + 1 is the session that
            // follows.
            foreach (var s in (await _academic.GetSessionsAsync()).OrderBy(s => s.StartDate)) Sessions.Add(s);
            foreach (var c in await _academic.GetClassesAsync()) Classes.Add(c);
            _allSections = await _academic.GetSectionsAsync();
            OnPropertyChanged(nameof(HasSingleSession));

            // Default: current session → next session, first class.
            var current = Sessions.FirstOrDefault(s => s.IsCurrent) ?? Sessions.LastOrDefault();
            var index = current is null ? -1 : Sessions.IndexOf(current);
            // Take sessions A, B, C with B current: from is B and to is C. If C is current, from
            // is B and to is C again. With one session, from and to are the same session. With
            // none, both stay null.
            if (index >= 0 && index + 1 < Sessions.Count)
            {
                FromSession = current;
                ToSession = Sessions[index + 1];
            }
            else
            {
                FromSession = index > 0 ? Sessions[index - 1] : current;
                ToSession = current;
            }

            // Setting FromClass runs OnFromClassChanged, which fills the sections, picks the
            // target class and loads the rows. The session setters above also start loads, and the
            // version check discards those.
            FromClass = Classes.FirstOrDefault();
        });
    }

    private async Task LoadStudentsAsync()
    {
        // The version is captured before any await. A later call that increments _loadVersion
        // makes this run stale.
        var version = ++_loadVersion;
        Rows.Clear();
        Summary = "";

        // Rows and Summary are already cleared, so an incomplete selection leaves an empty list
        // rather than the rows of an older selection.
        if (FromSession is null || FromClass is null || ToSession is null) return;

        await RunAsync(async () =>
        {
            var source = await _students.SearchAsync(new StudentFilter(
                FromSession.Id, null, FromClass.Id, FromSection?.Value, StudentStatus.Active, true), limit: 20_000);

            // Already-moved check, only meaningful when from and to sessions differ.
            var destination = await _students.SearchAsync(
                new StudentFilter(ToSession.Id, null, null, null, StudentStatus.Active, true), limit: 20_000);
            var destinationById = destination.ToDictionary(s => s.Id);

            // This is checked only after both searches finish. A newer call has already cleared
            // Rows and will fill them itself.
            if (version != _loadVersion) return;
            foreach (var student in source)
            {
                // AlreadyIn holds the student's ClassSection in the destination session. It is
                // null when the two sessions are the same or the student is not active there.
                var alreadyIn = FromSession.Id != ToSession.Id && destinationById.TryGetValue(student.Id, out var moved)
                    ? moved.ClassSection
                    : null;
                Rows.Add(new PromotionRow(student, alreadyIn));
            }

            // For example, 30 rows with 4 already moved read "30 students · 4 already moved to"
            // followed by the target session name.
            Summary = Rows.Count == 0
                ? "No active students in this class."
                : $"{Rows.Count} students · {Rows.Count(r => r.AlreadyIn is not null)} already moved to {ToSession.Name}";
        });
    }

    [RelayCommand]
    private void SelectAll(string? value)
    {
        // A parameter of "all" selects every row. Any other value, including null, clears every
        // selection.
        foreach (var row in Rows) row.IsSelected = value == "all";
    }

    [RelayCommand]
    private async Task PromoteAsync()
    {
        // The ids are taken before any confirmation dialog, so the action uses the selection as it
        // was when the command ran.
        var selected = Rows.Where(r => r.IsSelected).Select(r => r.Student.Id).ToList();
        if (selected.Count == 0)
        {
            Ui.ShowToast("Select at least one student.", ToastKind.Warning);
            return;
        }
        if (FromSession is null || ToSession is null || FromClass is null) return;

        if (MarkPassedOut)
        {
            var ok = await Ui.ConfirmAsync("Mark as passed out",
                $"Mark {selected.Count} students of {FromClass.Name} as passed out? They will no longer appear in active lists.",
                "Mark passed out");
            if (!ok) return;

            // The pass-out date is today's local date. This branch ignores ToSession, ToClass and
            // ToSection.
            var date = DateOnly.FromDateTime(DateTime.Today);
            // RunAsync reports success as a bool. On failure no success toast is shown, but the
            // rows are still reloaded below.
            var done = await RunAsync(() => _students.MarkPassedOutAsync(_session.CurrentUser, selected, date));
            if (done) Ui.ShowToast($"{selected.Count} students marked as passed out.", ToastKind.Success);
        }
        else
        {
            if (ToClass is null) return;
            if (FromSession.Id == ToSession.Id)
            {
                var ok = await Ui.ConfirmAsync("Same session",
                    "The 'from' and 'to' sessions are the same. This will change the students' class in this session. Continue?",
                    "Continue");
                if (!ok) return;
            }

            // For class "5" with section "A" this gives "5 - A". The "No section" entry has a null
            // Value, so only the class name is shown.
            var toName = ToSection?.Value is not null ? $"{ToClass.Name} - {ToSection.Name}" : ToClass.Name;
            if (!await Ui.ConfirmAsync("Promote students",
                    $"Move {selected.Count} students to {toName} in session {ToSession.Name}?", "Promote")) return;

            var done = await RunAsync(() => _students.PromoteAsync(_session.CurrentUser, selected,
                ToSession.Id, ToClass.Id, ToSection?.Value));
            if (done) Ui.ShowToast($"{selected.Count} students promoted to {toName} ({ToSession.Name}).", ToastKind.Success);
        }

        // Rows are reloaded after every path that reaches here, whether it succeeded or failed, so
        // AlreadyIn and the summary reflect the repository.
        await LoadStudentsAsync();
    }

    partial void OnFromSessionChanged(AcademicSession? value) => _ = LoadStudentsAsync();
    partial void OnFromClassChanged(SchoolClass? value)
    {
        Fill(FromSections, value);
        FromSection = FromSections.FirstOrDefault();
        // The new class's "All sections" entry equals the old one, and an equal value raises no
        // section change, so the rows of the new class are loaded here.
        _ = LoadStudentsAsync();

        // Default to the next class; offer pass-out for the last one.
        if (value is not null)
        {
            var index = Classes.IndexOf(value);
            // With five classes and index 2 picked, the target is index 3. For the last class, or
            // for a class missing from Classes, the target is the class itself. Pass-out is
            // switched on only for the last class.
            ToClass = index >= 0 && index + 1 < Classes.Count ? Classes[index + 1] : value;
            MarkPassedOut = index == Classes.Count - 1;
        }
    }
    partial void OnFromSectionChanged(FilterOption<int>? value)
    {
        // This is called directly because ToClass may not change, and an unchanged value raises no
        // ToClass change. It lets the target section follow the name of the new source section.
        OnToClassChanged(ToClass);
        _ = LoadStudentsAsync();
    }
    partial void OnToSessionChanged(AcademicSession? value) => _ = LoadStudentsAsync();
    partial void OnToClassChanged(SchoolClass? value)
    {
        Fill(ToSections, value, "No section");
        // The target section is picked in this order: a real section with the same name as the
        // source section, then the first real section, then the "No section" entry.
        ToSection = ToSections.FirstOrDefault(s => s.Value is not null && s.Name == FromSection?.Name)
            ?? ToSections.FirstOrDefault(s => s.Value is not null) ?? ToSections.FirstOrDefault();
    }
}

public sealed partial class CheckOption(int id, string name, bool isChecked = false) : ObservableObject
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    /// <summary>
    /// Only IsChecked raises change notifications. Id and Name are fixed at construction.
    /// </summary>
    [ObservableProperty] private bool _isChecked = isChecked;
}
