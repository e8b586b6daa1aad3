/*
 * Page view model that loads the session's exams, classes and sections on navigation, then
 * rebuilds a class result sheet whenever the exam, class or section filter changes. Each rebuild
 * asks the report-card service for per-student results, the class marks and the grade scale. It
 * turns them into a landscape ReportTable with one column per subject plus total, percentage,
 * grade, rank and result text. The calculated results, marks, scale and class size are kept in
 * fields so the report-card and remarks commands reuse them, while print and export work from the
 * built table. A _ready flag stops filter changes from regenerating until the initial load has
 * finished.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Exams;
using SchoolMS.Core.Reporting;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure.Excel;
using SchoolMS.Reports;

namespace SchoolMS.App.ViewModels.Exams;

/// <summary>
/// Class results: every student, every subject, the totals, per-subject rank and grade for an exam or a
/// whole session — generated from the marks alone. Same rules as printed report cards.
/// </summary>
public sealed partial class ResultsViewModel : PageViewModel
{
    private readonly ExamRepository _exams;
    private readonly AcademicRepository _academic;
    private readonly AppSession _session;
    private readonly ReportCardService _reportCards;
    private readonly PrintService _print;

    private IReadOnlyList<Section> _allSections = Array.Empty<Section>();
    private IReadOnlyList<Exam> _sessionExams = Array.Empty<Exam>();
    /// <summary>
    /// Results of the last GenerateAsync run; emptied at the start of each run, so report cards and
    /// remarks do nothing until a calculation has produced students.
    /// </summary>
    private List<StudentResult> _results = new();
    /// <summary>
    /// Class marks from the last calculation; never reset by GenerateAsync, so report cards also
    /// check that _results is non-empty.
    /// </summary>
    private ClassMarks? _data;
    private GradeScale _scale = GradeScale.Cbse;
    /// <summary>
    /// Student count from the last calculated marks, passed to BuildCardsAsync.
    /// </summary>
    private int _classSize;
    /// <summary>
    /// While false, filter change handlers skip regeneration; OnNavigatedToAsync sets it true only
    /// after every list is filled.
    /// </summary>
    private bool _ready;

    public ResultsViewModel(UiService ui, ExamRepository exams, AcademicRepository academic,
        AppSession session, ReportCardService reportCards, PrintService print)
        : base(ui)
    {
        _exams = exams;
        _academic = academic;
        _session = session;
        _reportCards = reportCards;
        _print = print;
        ExamOptions = new ObservableCollection<FilterOption<int>>();
        Classes = new ObservableCollection<SchoolClass>();
        Sections = new ObservableCollection<FilterOption<int>>();
    }

    public override string Title => "Results";

    public ObservableCollection<FilterOption<int>> ExamOptions { get; }
    public ObservableCollection<SchoolClass> Classes { get; }
    public ObservableCollection<FilterOption<int>> Sections { get; }

    /// <summary>Null = the final result, across all of the session's exams.</summary>
    [ObservableProperty] private FilterOption<int>? _selectedExam;
    [ObservableProperty] private SchoolClass? _selectedClass;
    [ObservableProperty] private FilterOption<int>? _selectedSection;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReport))]
    private ReportTable? _report;

    [ObservableProperty] private string _summary = "";

    /// <summary>
    /// True only when a table exists with at least one row; the Report property notifies this one
    /// when it changes.
    /// </summary>
    public bool HasReport => Report?.Rows is { Count: > 0 };

    /// <summary>Remarks are printed on the report card, so whoever can edit the card edits this.</summary>
    public bool CanEditRemarks => _session.Can(Permission.EditReportCard);

    partial void OnSelectedExamChanged(FilterOption<int>? value) => Regenerate();

    partial void OnSelectedClassChanged(SchoolClass? value)
    {
        // Selecting the "All sections" entry fires OnSelectedSectionChanged; clearing _ready
        // around the rebuild leaves the single Regenerate at the end as the only one. Restoring
        // the previous value keeps changes during the initial load from generating.
        var wasReady = _ready;
        _ready = false;
        Sections.Clear();
        Sections.Add(new FilterOption<int>(null, "All sections"));
        // With no class selected, no section matches, so only the "All sections" entry remains.
        foreach (var s in _allSections.Where(s => s.ClassId == value?.Id))
            Sections.Add(new FilterOption<int>(s.Id, s.Name));
        SelectedSection = Sections[0];
        _ready = wasReady;
        Regenerate();
    }

    partial void OnSelectedSectionChanged(FilterOption<int>? value) => Regenerate();

    private void Regenerate()
    {
        // The generation task is discarded, so the property setters return without waiting for it.
        if (_ready)
            _ = GenerateAsync();
    }

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        _sessionExams = await _exams.GetExamsAsync(_session.SessionId);

        ExamOptions.Add(new FilterOption<int>(null, "All exams (final result)"));
        foreach (var e in _sessionExams)
            ExamOptions.Add(new FilterOption<int>(e.Id, e.Name));

        foreach (var c in await _academic.GetClassesAsync())
            Classes.Add(c);
        _allSections = await _academic.GetSectionsAsync();

        // The first exam option is the null-valued final-result entry, so the page opens on the
        // whole-session result; _ready is still false here, so these setters generate nothing.
        SelectedExam = ExamOptions[0];
        SelectedClass = Classes.FirstOrDefault();
        _ready = true;
        await GenerateAsync();
    }

    /// <summary>The exams the chosen selection covers — one exam, or every exam of the session.</summary>
    private IReadOnlyList<Exam> ChosenExams()
    {
        // A null value, whether from the final-result entry or no selection, means every session
        // exam; otherwise a one-item list, or an empty one if the id is not among the session's
        // exams.
        if (SelectedExam?.Value is not { } id)
            return _sessionExams;
        return _sessionExams.Where(e => e.Id == id).ToList();
    }

    /// <summary>
    /// For example, class "VI" with section "A" gives "VI - A"; with "All sections" it gives just
    /// "VI".
    /// </summary>
    private string ClassSection => SelectedSection?.Value is not null
        ? $"{SelectedClass?.Name} - {SelectedSection.Name}"
        : SelectedClass?.Name ?? "";

    [RelayCommand]
    private Task GenerateAsync() => RunAsync(async () =>
    {
        // Cleared first so an early return or failed calculation leaves no stale sheet or results
        // behind.
        _results = new List<StudentResult>();
        Report = null;
        Summary = "";
        if (SelectedClass is null)
            return;
        if (_sessionExams.Count == 0)
        {
            Summary = "No exams are set up for this session. Add them in Exam setup.";
            return;
        }

        var chosen = ChosenExams();
        var (results, data, scale) = await _reportCards.CalculateAsync(
            SelectedClass.Id, SelectedSection?.Value, chosen);
        _results = results;
        _data = data;
        _scale = scale;
        _classSize = data.Students.Count;

        // The results are already stored at this point, so the remarks and report-card commands
        // still see them even though no sheet is built.
        if (data.Subjects.Count == 0)
        {
            Summary = $"No subjects are chosen for {SelectedClass.Name}. Choose them in Exam setup › Class subjects.";
            return;
        }

        // ---------------- The result sheet ----------------
        var columns = new List<ReportColumn>
        {
            new("Roll", 0.5f),
            new("Name", 1.8f),
        };
        // One centred column per subject, in the order of data.Subjects, which the cell loop below
        // follows.
        columns.AddRange(data.Subjects.Select(s => new ReportColumn(s.Name, 1f, ColumnAlign.Center)));
        columns.AddRange(new[]
        {
            new ReportColumn("Total", 1.1f, ColumnAlign.Center),
            new ReportColumn("%", 0.8f, ColumnAlign.Center),
            new ReportColumn("Grade", 0.9f, ColumnAlign.Right),
            new ReportColumn("Rank", 0.7f, ColumnAlign.Center),
            new ReportColumn("Result", 2.1f),
        });

        var rows = results.Select(r =>
        {
            var mark = new List<string> { r.Student.RollNo?.ToString() ?? "", r.Student.Name };
            foreach (var subject in data.Subjects)
            {
                var s = r.Subjects.FirstOrDefault(x => x.Subject.Id == subject.Id);
                // A subject missing for the student is blank. For one exam the cell is that exam's
                // display value, or a dash. For several exams it is a dash when the subject's
                // maximum is zero tenths, otherwise the summed mark with an asterisk if
                // incomplete, e.g. "45*".
                mark.Add(s is null ? "" :
                    chosen.Count == 1 ? s.ByExam.GetValueOrDefault(chosen[0].Id)?.Display ?? "—" :
                    s.Max.Tenths == 0 ? "—" :
                    s.Complete ? s.Obtained.ToString() : $"{s.Obtained}*");
            }
            // With no positive maximum, only the result text is shown; otherwise e.g. "412 / 500",
            // percent with up to two decimals such as 82.4, then grade and rank.
            mark.AddRange(r.Max.Tenths <= 0
                ? ["—", "—", "—", "—", r.ResultText]
                : [$"{r.Obtained} / {r.Max}", $"{r.Percent:0.##}", r.Grade, r.Rank?.ToString() ?? "—", r.ResultText]);
            return mark.ToArray();
        }).ToList();

        // Passed, need-improvement and average figures count only complete students; the rest are
        // reported as incomplete.
        var complete = results.Where(r => r.Complete).ToList();
        var sessionName = _session.WorkingSession?.Name ?? "";

        // E.g. 30 students, 25 complete with 22 passing gives "30 students · 22 passed · 3 need
        // improvement · 5 incomplete" plus the average. The asterisk note appears only when
        // several exams are combined, matching the starred cells.
        Summary = $"{results.Count} students · {complete.Count(r => r.Passed)} passed · "
            + $"{complete.Count(r => !r.Passed)} need improvement · {results.Count - complete.Count} incomplete"
            + (complete.Count > 0 ? $" · class average {complete.Average(r => r.Percent):0.#}%" : "")
            + (chosen.Count > 1 && complete.Count < results.Count ? " · * marks still to be entered" : "");

        Report = new ReportTable
        {
            Title = $"{SelectedExam?.Name} — {ClassSection}",
            Subtitle = $"Session {sessionName} · {Summary}",
            Landscape = true,
            Columns = columns,
            Rows = rows,
        };
    });

    [RelayCommand]
    private Task PrintSheetAsync() => Report is { } r ? _print.ShowReportAsync(r) : Task.CompletedTask;

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (Report is null)
            return;
        const string filter = "Excel workbook (*.xlsx)|*.xlsx";
        var path = FileDialogs.Save(filter, $"Result {ClassSection} {SelectedExam?.Name}.xlsx", "Export results");
        // Kept in a local so the background export writes the sheet shown when the dialog closed,
        // even if a regeneration replaces Report meanwhile.
        var report = Report;
        // A null path skips the export; the workbook is written on the thread pool and opened only
        // when RunAsync reports success.
        if (path is not null && await RunAsync(() =>
                Task.Run(() => ReportExcel.Export(path, report, _session.School.Name))))
            FileDialogs.OpenWithShell(path);
    }

    [RelayCommand]
    private async Task ReportCardsAsync()
    {
        if (_data is null || _results.Count == 0)
            return;
        // Incomplete marks need an explicit confirmation before cards are printed.
        if (_results.Any(r => !r.Complete)
            && !await Ui.ConfirmAsync("Some marks are missing",
                "Some students have marks still to be entered. Print report cards anyway?",
                "Print anyway", danger: false))
            return;

        var cards = new List<ReportCardData>();
        // The cards are assigned inside the lambda; printing goes ahead only if RunAsync reports
        // success.
        if (!await RunAsync(async () =>
                cards = await _reportCards.BuildCardsAsync(_results, _data, ClassSection, _classSize)))
            return;

        // Uses the grade scale from the same calculation that produced _results.
        await _print.ShowDocumentAsync(new ReportCardDocument(cards, _session.School, _scale),
            $"Report cards — {ClassSection}", $"Report cards {ClassSection} {SelectedExam?.Name}.pdf");
    }

    // ---------------- Remarks ----------------

    [RelayCommand]
    private async Task RemarksAsync()
    {
        if (_results.Count == 0)
            return;
        // Existing remarks are keyed by enrollment id; students without one start with an empty
        // string.
        var existing = await _exams.GetRemarksAsync(_results.Select(r => r.Student.EnrollmentId));
        var dialog = new RemarksDialogViewModel(
            _results.Select(r => new RemarkRow(r.Student.EnrollmentId, r.Student.Name, r.Percent,
                existing.GetValueOrDefault(r.Student.EnrollmentId, ""))).ToList(), ClassSection);

        // Saves only when the dialog returns true, sending every row's remark, and shows the toast
        // only if the save succeeded.
        if (await Ui.ShowDialogAsync(dialog)
            && await RunAsync(() => _exams.SaveRemarksAsync(_session.CurrentUser,
                dialog.Rows.ToDictionary(r => r.EnrollmentId, r => r.Remarks))))
            Ui.ShowToast("Remarks saved. They print on the report cards.", ToastKind.Success);
    }
}
