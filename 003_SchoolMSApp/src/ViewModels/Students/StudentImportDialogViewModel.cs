/*
 * Imports students from an Excel workbook in two stages. Choosing a file reads and validates it
 * off the UI thread, fills capped issue and preview lists, and keeps the result. Importing then
 * writes the kept rows into the working session and closes the dialog with true. The template
 * download builds a workbook from the current classes and sections. Import is enabled only after a
 * validation that passed, and picking a new file resets all earlier state first.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure.Excel;

namespace SchoolMS.App.ViewModels.Students;

public sealed partial class StudentImportDialogViewModel : DialogViewModel
{
    private readonly StudentRepository _students;
    private readonly AcademicRepository _academic;
    private readonly AppSession _session;
    private readonly UiService _ui;

    /// <summary>
    /// Set by ChooseFileAsync and read by ImportAsync, so import writes exactly the rows that were
    /// last previewed.
    /// </summary>
    private ImportValidation? _validation;

    public StudentImportDialogViewModel(StudentRepository students, AcademicRepository academic, AppSession session, UiService ui)
    {
        _students = students;
        _academic = academic;
        _session = session;
        _ui = ui;
    }

    public override string Title => "Import students from Excel";
    public override double DialogWidth => 820;

    public ObservableCollection<ImportIssue> Issues { get; } = [];
    public ObservableCollection<ValidatedImportRow> Preview { get; } = [];

    [ObservableProperty] public partial string? FileName { get; set; }
    [ObservableProperty] public partial string? ResultText { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    public partial bool CanImportRows { get; set; }

    /// <summary>
    /// Set just before Close(true), so it is readable once the dialog has closed successfully.
    /// </summary>
    public int ImportedCount { get; private set; }

    public string SessionName => _session.WorkingSession?.Name ?? "";

    [RelayCommand]
    private async Task DownloadTemplateAsync()
    {
        string? path = FileDialogs.Save("Excel workbook (*.xlsx)|*.xlsx", "SchoolMS student import template.xlsx", "Save template");
        if (path is null) return;

        try
        {
            IReadOnlyList<SchoolMS.Core.Academic.SchoolClass> classes = await _academic.GetClassesAsync();
            IReadOnlyList<SchoolMS.Core.Academic.Section> sections = await _academic.GetSectionsAsync();

            // The classes and sections are loaded before writing, and the workbook is written on a
            // worker thread.
            await Task.Run(() => StudentExcel.CreateTemplate(path, classes, sections));
            FileDialogs.OpenWithShell(path);
        }
        catch (Exception ex)
        {
            _ui.ShowError(ex);
        }
    }

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        string? path = FileDialogs.Open("Excel workbook (*.xlsx)|*.xlsx", "Choose student workbook");
        if (path is null) return;

        FileName = Path.GetFileName(path);
        // Clears the previous results and disables import before anything is read, so a failed
        // read never leaves old rows importable through the button.
        Issues.Clear();
        Preview.Clear();
        CanImportRows = false;
        ResultText = null;
        ErrorMessage = null;

        IsBusy = true;
        try
        {
            IReadOnlyList<SchoolMS.Core.Academic.SchoolClass> classes = await _academic.GetClassesAsync();
            IReadOnlyList<SchoolMS.Core.Academic.Section> sections = await _academic.GetSectionsAsync();
            IReadOnlySet<string> existing = await _students.GetAdmissionNumbersAsync();

            string prefix = _session.Settings.AdmissionNoPrefix;
            string suggested = await _students.SuggestAdmissionNoAsync(prefix);
            // The suggested number must start with the prefix and end in digits. For example,
            // prefix "ADM" and suggestion "ADM1042" give next = 1042, which goes to the validator.
            // A non-numeric tail throws FormatException, which is caught below.
            long next = long.Parse(suggested[prefix.Length..], System.Globalization.CultureInfo.InvariantCulture);

            _validation = await Task.Run(() =>
            {
                IReadOnlyList<RawStudentRow> parsed = StudentExcel.Read(path);
                return StudentImportValidator.Validate(parsed, classes, sections, existing, prefix, next);
            });

            // The lists shown are capped at 500 issues and 200 rows, but the counts in the
            // messages use the full lists.
            foreach (ImportIssue issue in _validation.Issues.Take(500)) Issues.Add(issue);
            foreach (ValidatedImportRow row in _validation.Rows.Take(200)) Preview.Add(row);

            // No rows and no issues means the sheet was empty, not invalid.
            if (_validation.Rows.Count == 0 && _validation.Issues.Count == 0)
            {
                ErrorMessage = "The sheet has no student rows.";
            }
            else if (_validation.IsValid)
            {
                ResultText = $"All {_validation.Rows.Count} rows are valid and ready to import into session {SessionName}.";
            }
            else
            {
                // The row count removes duplicates. For example, three issues on rows 4, 4 and 9
                // read "3 problem(s) found in 2 row(s)".
                ErrorMessage = $"{_validation.Issues.Count} problem(s) found in {_validation.Issues.Select(i => i.RowNumber).Distinct().Count()} row(s). " +
                               "Fix them in Excel, save, and choose the file again. Nothing has been imported.";
            }
            CanImportRows = _validation.IsValid;
        }
        catch (IOException)
        {
            ErrorMessage = "The file is open in Excel. Close it there and try again.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanImportRows))]
    private async Task ImportAsync()
    {
        // Guards direct calls too, since the CanExecute check covers only the command binding.
        if (_validation is null || !_validation.IsValid) return;

        IsBusy = true;
        try
        {
            IReadOnlyList<ImportRow> rows = _validation.Rows
                .Select(r => new ImportRow(r.Student, r.ClassId, r.SectionId, r.RollNo))
                .ToList();

            // Assumes a signed-in user. The returned count becomes ImportedCount.
            int count = await _students.ImportAsync(_session.CurrentUser!, _session.SessionId, rows);
            ImportedCount = count;
            Close(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
