/*
 * Backs the Certificates page with three parts: a debounced student lookup, commands that issue,
 * view or cancel certificates, and a register list filtered by type, search text and whether
 * cancelled entries show. Typing in the student box waits 200 ms before searching. Any change to
 * the register filters starts a reload, and a reload whose filters have changed by the time it
 * finishes drops its rows. After an issue or a cancel, both lists refresh with the same student
 * kept selected. Whether issuing and cancelling are allowed comes from permission checks on the
 * shared AppSession.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Certificates;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Certificates;

/// <summary>
/// The Certificates page:
/// <para><b>Issue:</b> look up a student, then issue a certificate. Issuing a
/// TC to an active student takes them off the rolls.</para>
/// <para><b>Register:</b> every certificate issued, which can be viewed or
/// cancelled (cancelled certificates stay in the register).</para>
/// </summary>
public sealed partial class CertificatesViewModel : PageViewModel
{
    private readonly CertificateRepository _certificates;
    private readonly StudentRepository _students;
    private readonly CertificateService _service;
    private readonly AppSession _session;
    /// <summary>
    /// Token source of the pending debounce wait. Each keystroke cancels the previous one, so only
    /// the last keystroke within 200 ms leads to a search.
    /// </summary>
    private CancellationTokenSource? _searchDelay;

    public CertificatesViewModel(UiService ui, CertificateRepository certificates, StudentRepository students,
        CertificateService service, AppSession session) : base(ui)
    {
        _certificates = certificates;
        _students = students;
        _service = service;
        _session = session;
        StudentResults = new ObservableCollection<StudentListItem>();
        Register = new ObservableCollection<Certificate>();
        // The first option has a null value, meaning no type filter. OnNavigatedToAsync selects it
        // by index 0.
        List<FilterOption<CertificateType>> types =
        [
            new FilterOption<CertificateType>(null, "All types"),
            .. CertificateTypes.All.Select(t => new FilterOption<CertificateType>(t, CertificateTypes.Title(t))),
        ];
        TypeOptions = types.AsReadOnly();
        // These fields are set directly, not through the generated properties, so their change
        // handlers do not run and no register load starts while the object is being built.
        _studentSearch = "";
        _registerSearch = "";
        _showCancelled = true;
        _summary = "";
    }

    public override string Title => "Certificates";

    public ObservableCollection<StudentListItem> StudentResults { get; }
    public ObservableCollection<Certificate> Register { get; }
    public IReadOnlyList<FilterOption<CertificateType>> TypeOptions { get; }

    // ---- student lookup ----

    [ObservableProperty]
    private string _studentSearch;

    /// <summary>
    /// The task from DelayedSearchAsync is not awaited, so the setter returns at once.
    /// </summary>
    partial void OnStudentSearchChanged(string value) => DelayedSearchAsync();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStudent))]
    [NotifyCanExecuteChangedFor(nameof(IssueCommand))]
    private StudentListItem? _selectedStudent;

    [ObservableProperty]
    private FilterOption<CertificateType>? _typeFilter;

    [ObservableProperty]
    private string _registerSearch;

    /// <summary>
    /// Each filter change starts its own load, so loads can overlap. The stale-filter check in
    /// LoadRegisterAsync decides which result is shown.
    /// </summary>
    partial void OnTypeFilterChanged(FilterOption<CertificateType>? value) => _ = RunAsync(LoadRegisterAsync);
    partial void OnRegisterSearchChanged(string value) => _ = RunAsync(LoadRegisterAsync);
    partial void OnShowCancelledChanged(bool value) => _ = RunAsync(LoadRegisterAsync);

    public bool HasStudent => SelectedStudent is not null;
    public bool CanIssue => _session.Can(Permission.CertificateIssue);
    public bool CanCancel => _session.Can(Permission.CertificateCancel);

    // ---- register list ----

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ViewCommand), nameof(CancelCertificateCommand))]
    private Certificate? _selectedCertificate;

    [ObservableProperty]
    private bool _showCancelled;

    [ObservableProperty]
    private string _summary;

    // ---- navigation ----

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // Setting a different filter value starts a load of its own. The explicit load below runs
        // as well, and any load whose snapshot no longer matches discards its rows.
        TypeFilter = TypeOptions[0];
        // Arriving from a student's page jumps straight to their certificate.
        if (parameter is int studentId && await _students.GetAsync(studentId) is { } incoming)
        {
            // Builds a list item from the loaded student, so they can be selected without running
            // a search. StudentSearch is left unchanged.
            var item = new StudentListItem
            {
                Id = incoming.Id,
                Name = incoming.Name,
                AdmissionNo = incoming.AdmissionNo,
                FatherName = incoming.FatherName,
                Status = incoming.Status,
            };
            StudentResults.Clear();
            StudentResults.Add(item);
            SelectedStudent = item;
            // Narrows the register to this student's admission number. This setter also triggers a
            // reload.
            RegisterSearch = incoming.AdmissionNo;
        }
        await LoadRegisterAsync();
    }

    private async Task DelayedSearchAsync()
    {
        _searchDelay?.Cancel();
        // The local copy keeps this call's token even after a later keystroke replaces the field.
        var cancellation = _searchDelay = new CancellationTokenSource();
        try
        {
            // Cancelling the token makes Task.Delay throw TaskCanceledException, which ends this
            // call quietly.
            await Task.Delay(200, cancellation.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        // For example, typing "ab" quickly cancels the wait for "a", so only "ab" is searched.
        await RunAsync(() => SearchStudentsAsync());
    }

    /// <summary>
    /// keepId is the student to keep selected after the refresh, such as the one a certificate was
    /// just issued to or cancelled for.
    /// </summary>
    private async Task SearchStudentsAsync(int? keepId = null)
    {
        string text = StudentSearch.Trim();
        if (text.Length == 0)
        {
            // Blank search shows the kept student alone (if any).
            if (keepId is int keep && await _students.GetAsync(keep) is { } chosen)
            {
                StudentResults.Clear();
                StudentResults.Add(new StudentListItem
                {
                    Id = chosen.Id,
                    Name = chosen.Name,
                    AdmissionNo = chosen.AdmissionNo,
                    FatherName = chosen.FatherName,
                    Status = chosen.Status,
                });
                SelectedStudent = StudentResults[0];
            }
            else
            {
                StudentResults.Clear();
            }
            return;
        }
        StudentResults.Clear();
        // The search covers only the current session's students and returns at most 12 rows. The
        // other filter fields are left unset.
        var rows = await _students.SearchAsync(new StudentFilter(_session.SessionId, text, null, null, null, false), 12);
        foreach (StudentListItem row in rows)
        {
            StudentResults.Add(row);
        }
        // Falls back to the first row when the kept student is not in the results, and to null
        // when there are no rows. Null disables IssueCommand.
        SelectedStudent = StudentResults.FirstOrDefault(r => r.Id == keepId) ?? StudentResults.FirstOrDefault();
    }

    private async Task LoadRegisterAsync()
    {
        // The filters are copied before the await so they can be compared with the live values
        // once the query returns.
        CertificateType? kind = TypeFilter?.Value;
        string search = RegisterSearch;
        bool withCancelled = ShowCancelled;
        IReadOnlyList<Certificate> rows = await _certificates.ListAsync(
            new CertificateFilter(kind, search, null, withCancelled), 5000);
        // A query whose filters changed while it ran gives way to the query for the new ones.
        if (kind != TypeFilter?.Value || search != RegisterSearch || withCancelled != ShowCancelled) return;
        // The rows are new objects, so the selection is restored by Id. If that certificate has
        // dropped out of the list, the selection becomes null.
        int? selected = SelectedCertificate?.Id;
        Register.Clear();
        foreach (Certificate certificate in rows)
        {
            Register.Add(certificate);
        }
        SelectedCertificate = Register.FirstOrDefault(c => c.Id == selected);
        int active = rows.Count(c => !c.IsCancelled);
        // For example, 10 rows with 2 cancelled give "10 certificates · 2 cancelled". With none
        // cancelled the text is just "10 certificates".
        Summary = $"{rows.Count} certificates" + (rows.Count == active ? "" : $" · {rows.Count - active} cancelled");
    }

    /// <summary>
    /// The type argument is not checked. Only a selected student and the issue permission matter.
    /// </summary>
    private bool CanIssueFor(string? type) => SelectedStudent is not null && CanIssue;

    [RelayCommand(CanExecute = nameof(CanIssueFor))]
    private async Task IssueAsync(string? type)
    {
        if (SelectedStudent is null)
        {
            return;
        }
        // The command parameter carries the name of a CertificateType member, which Enum.Parse
        // turns into the value.
        var kind = Enum.Parse<CertificateType>(type!);
        // A TC takes an active student off the rolls — confirm first.
        if (kind == CertificateType.TransferCertificate && SelectedStudent.Status == StudentStatus.Active
            && !await Ui.ConfirmAsync("Issue transfer certificate",
                $"Issuing a TC marks {SelectedStudent.Name} as 'TC issued' and removes them from class " +
                "lists, attendance and fee dues. Continue?", "Continue"))
        {
            return;
        }
        // A null result means nothing was issued, so nothing is refreshed.
        Certificate? certificate = await _service.IssueAsync(kind, SelectedStudent.Id);
        if (certificate is not null)
        {
            // Shows this student's certificates in the register. The setter starts a load, and the
            // awaited load below runs after the student refresh.
            RegisterSearch = SelectedStudent.AdmissionNo;
            // Re-reads the student, keeping them selected, so a status change such as a TC takes
            // effect in the list.
            await SearchStudentsAsync(SelectedStudent.Id);
            await LoadRegisterAsync();
        }
    }

    private bool HasCertificate() => SelectedCertificate is not null;

    [RelayCommand(CanExecute = nameof(HasCertificate))]
    private Task ViewAsync()
    {
        return SelectedCertificate is { } certificate ? _service.ShowAsync(certificate) : Task.CompletedTask;
    }

    /// <summary>
    /// A certificate that is already cancelled cannot be cancelled again.
    /// </summary>
    private bool CanCancelSelected() => SelectedCertificate is { IsCancelled: false } && CanCancel;

    [RelayCommand(CanExecute = nameof(CanCancelSelected))]
    private async Task CancelCertificateAsync()
    {
        if (SelectedCertificate is not { } certificate)
        {
            return;
        }
        // Only a TC has this extra effect, so only its prompt mentions it.
        string consequence = certificate.Type == CertificateType.TransferCertificate
            ? " The student will be put back on the rolls as Active."
            : "";
        string? reason = await Ui.PromptAsync($"Cancel {certificate.Number}",
            "The certificate stays in the register marked as cancelled." + consequence,
            "Reason for cancelling", "Yes, cancel it");
        // A null reason ends the command without cancelling anything.
        if (reason is null)
        {
            return;
        }
        // The toast and the refresh run only when RunAsync reports success.
        bool done = await RunAsync(() =>
            _certificates.CancelAsync(_session.CurrentUser, certificate.Id, reason));
        if (done)
        {
            Ui.ShowToast($"{certificate.Number} cancelled.", ToastKind.Success);
            // Cancelling a TC can change the student's status, so the student list is refreshed
            // with the same student kept selected.
            await SearchStudentsAsync(SelectedStudent?.Id);
            await LoadRegisterAsync();
        }
    }
}
