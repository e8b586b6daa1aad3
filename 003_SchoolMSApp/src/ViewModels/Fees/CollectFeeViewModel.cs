/*
 * Drives the fee counter screen: a typed query is debounced into a student search, picking a
 * result loads that student's unpaid dues as selectable rows, and every change to the selection,
 * fine, discount or payment date funnels into Recalculate, which refreshes the totals and the
 * single PaymentError message. Collecting re-runs Recalculate, builds a receipt from the selected
 * rows, saves and prints it, then reloads the same student so settled dues drop out. Two flags
 * shared between ResetPayment, Recalculate and OnFineTextChanged tell a fine typed by the operator
 * apart from one the code writes itself.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>
/// Counter fee collection — find a student, tick the dues settled, take the money, done in seconds.
/// Everything a clerk wants visible at once: who they're looking at, how much is due (and how much
/// of that is overdue), what this payment adds up to, and how it is paid.
/// </summary>
public sealed partial class CollectFeeViewModel : PageViewModel
{
    private readonly FeeRepository _fees;
    private readonly StudentRepository _students;
    private readonly AppSession _session;
    private readonly PrintService _print;
    private readonly NavigationService _navigation;
    /// <summary>
    /// Each query change stops and restarts this timer, so a search runs only once typing has
    /// paused for 220 ms.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(220) };
    private bool _fineEdited;          // stop recalculation from stamping over the operator's own fine
    /// <summary>
    /// Set around programmatic writes to FineText so the change handler does not mistake them for
    /// operator edits.
    /// </summary>
    private bool _recalculating;

    public CollectFeeViewModel(
        UiService ui,
        FeeRepository fees,
        StudentRepository students,
        AppSession session,
        PrintService print,
        NavigationService navigation) : base(ui)
    {
        _fees = fees;
        _students = students;
        _session = session;
        _print = print;
        _navigation = navigation;

        // Stopping first makes the timer a one-shot; otherwise it would search again every 220 ms.
        _debounce.Tick += async (_, _) =>
        {
            _debounce.Stop();
            await SearchAsync();
        };
    }

    public override string Title => "Collect fee";

    // --- who ---------------------------------------------------------------
    public ObservableCollection<StudentListItem> SearchResults { get; } = [];
    public ObservableCollection<DueRow> Dues { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStudent), nameof(StudentName), nameof(StudentInfo))]
    public partial StudentFeeAccount? Account { get; set; }

    [ObservableProperty]
    public partial byte[]? Photo { get; set; }

    public bool HasStudent => Account is not null;
    public string StudentName => Account?.Name ?? "";
    public string StudentInfo => Account is { } a
        ? $"Adm. {a.AdmissionNo} · {a.ClassSection} · {a.FatherName}" : "";

    [ObservableProperty]
    public partial string StudentQuery { get; set; } = "";

    [ObservableProperty]
    public partial StudentListItem? SelectedResult { get; set; }

    [ObservableProperty]
    public partial Money TotalDue { get; set; }

    [ObservableProperty]
    public partial Money OverdueAmount { get; set; }

    [ObservableProperty]
    public partial bool AllPaid { get; set; }

    /// <summary>
    /// Read fresh from the session on each access, so Recalculate sees the current permission every
    /// time.
    /// </summary>
    public bool CanAdjust => _session.Can(Permission.WaiveFine);
    public string SessionName => _session.WorkingSession?.Name ?? "";

    // --- this payment ------------------------------------------------------
    [ObservableProperty]
    public partial Money SelectedTotal { get; set; }

    [ObservableProperty]
    public partial Money SuggestedFine { get; set; }

    [ObservableProperty]
    public partial string FineText { get; set; } = "";

    [ObservableProperty]
    public partial string DiscountText { get; set; } = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CollectCommand))]
    public partial Money Total { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CollectCommand))]
    public partial int SelectedCount { get; set; }

    // --- how it is paid ----------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsReference), nameof(ReferenceLabel))]
    public partial PaymentMode Mode { get; set; }

    /// <summary>
    /// Distinct guards against enum members that share a value, which Enum.GetValues would list
    /// more than once.
    /// </summary>
    public FilterOption<PaymentMode>[] Modes { get; } = Enum.GetValues<PaymentMode>().Distinct()
        .Select(m => new FilterOption<PaymentMode>(m, FeeText.Describe(m))).ToArray();

    /// <summary>
    /// Derived from Mode and not raised by Mode's own change notifications, so code that sets Mode
    /// directly must raise SelectedMode itself, as ResetPayment does; a null selection from the
    /// view is ignored.
    /// </summary>
    public FilterOption<PaymentMode>? SelectedMode
    {
        get => Modes.FirstOrDefault(m => m.Value == Mode);
        set { if (value?.Value is { } m) Mode = m; }
    }

    public bool NeedsReference => Mode is not PaymentMode.Cash;
    public string ReferenceLabel => Mode switch
    {
        PaymentMode.Upi => "UPI transaction ID",
        PaymentMode.Cheque => "Cheque no. & bank",
        PaymentMode.NetBanking => "Bank reference / UTR",
        PaymentMode.Card => "Card approval code",
        _ => "Reference"
    };

    [ObservableProperty]
    public partial string Reference { get; set; } = "";

    [ObservableProperty]
    public partial DateTime? PaymentDate { get; set; } = DateTime.Today;

    [ObservableProperty]
    public partial string Remarks { get; set; } = "";

    [ObservableProperty]
    public partial string? PaymentError { get; set; }

    // --- navigation --------------------------------------------------------
    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // Only an int student id loads a student; any other parameter leaves the page as it is.
        if (parameter is int studentId)
            await RunAsync(() => LoadStudentAsync(studentId));
    }

    private async Task SearchAsync()
    {
        var query = StudentQuery.Trim();
        // With no working session there is nothing to scope the search to, so it returns without
        // touching the results.
        if (query.Length == 0 || _session.WorkingSession is null)
            return;

        // At most 12 active students of the current session come back.
        var results = await _students.SearchAsync(new StudentFilter(_session.SessionId, query, Status: StudentStatus.Active), 12);
        if (query != StudentQuery.Trim())       // the operator kept typing; this answer is stale
            return;

        SearchResults.Clear();
        foreach (var r in results)
            SearchResults.Add(r);
        // Preselecting the first hit lets PickStudent with no argument take the top result.
        SelectedResult = SearchResults.FirstOrDefault();
    }

    [RelayCommand]
    private async Task PickStudentAsync(StudentListItem? student)
    {
        student ??= SelectedResult;
        if (student is not null)
            await RunAsync(() => LoadStudentAsync(student.Id));
    }

    [RelayCommand]
    private void MoveSearchSelection(string direction)
    {
        if (SearchResults.Count == 0)
            return;

        // With nothing selected the index starts at -1, so "down" lands on 0; e.g. with 3 results
        // at index 2, "down" stays at 2 and "up" goes to 1. Any direction other than "down" moves
        // up, clamped at 0.
        var index = SelectedResult is null ? -1 : SearchResults.IndexOf(SelectedResult);
        index = direction == "down"
            ? Math.Min(index + 1, SearchResults.Count - 1)
            : Math.Max(index - 1, 0);
        SelectedResult = SearchResults[index];
    }

    private async Task LoadStudentAsync(int studentId)
    {
        var account = await _fees.GetAccountAsync(studentId, _session.SessionId, _session.Settings.FeeDueDay);
        // A null account means no enrolment in the working session; the currently shown student is
        // left untouched.
        if (account is null)
        {
            Ui.ShowToast($"This student is not enrolled in session {SessionName}.", ToastKind.Warning);
            return;
        }

        Account = account;
        Photo = await _students.GetPhotoAsync(studentId);
        StudentQuery = "";
        SearchResults.Clear();
        // ResetPayment's property writes fire Recalculate over the previous student's rows; the
        // explicit Recalculate at the end of this method produces the values that count.
        ResetPayment();

        var today = DateOnly.FromDateTime(DateTime.Today);
        var schedule = FeeCalculator.ComputeDues(account.Context);

        Dues.Clear();
        // Only unpaid dues become rows, and each row is handed Recalculate as its callback.
        foreach (var due in schedule.Where(d => !d.IsPaid))
            Dues.Add(new DueRow(due, today, Recalculate));

        TotalDue = FeeCalculator.TotalBalance(schedule);
        OverdueAmount = FeeCalculator.OverdueBalance(schedule, today);
        AllPaid = Dues.Count == 0;

        // Pre-select what is actually due — the common case is "clear the slab they owe now".
        foreach (var row in Dues.Where(r => r.Due.Period.DueDate <= today))
            row.IsSelected = true;

        Recalculate();
    }

    private void ResetPayment()
    {
        // Clearing the flag lets the new student's suggested fine be written into FineText again.
        _fineEdited = false;
        _recalculating = true;
        FineText = "";
        DiscountText = "";
        _recalculating = false;
        Reference = "";
        Remarks = "";
        PaymentDate = DateTime.Today;
        Mode = PaymentMode.Cash;
        // Needed because SelectedMode is computed from Mode and Mode's change does not notify it.
        OnPropertyChanged(nameof(SelectedMode));
        PaymentError = null;
    }

    private void Recalculate()
    {
        var selected = Dues.Where(d => d.IsSelected).ToList();
        SelectedCount = selected.Count;
        // Sums each selected row's Pay amount, starting from Money.Zero so an empty selection
        // totals zero.
        SelectedTotal = selected.Aggregate(Money.Zero, (s, d) => s + d.Pay);

        // With no payment date, today is used for the fine.
        var date = DateOnly.FromDateTime(PaymentDate ?? DateTime.Today);
        SuggestedFine = FeeCalculator.SuggestFine(_session.Settings.FinePolicy, selected.Select(d => d.Due), date);

        // An operator's own fine survives later recalculations, but only while they hold
        // WaiveFine. Without that permission the suggested fine is written back every time, so a
        // typed fine never sticks.
        if (!_fineEdited || !CanAdjust)
        {
            _recalculating = true;
            FineText = AmountParser.Format(SuggestedFine);
            _recalculating = false;
        }

        // Total = SelectedTotal + fine − discount; e.g. 1500 selected, fine 50, discount 100 gives
        // 1450.
        AmountParser.TryParse(FineText, out var fine);
        AmountParser.TryParse(DiscountText, out var discount);
        Total = SelectedTotal + fine - discount;

        // Checked in order: a bad row amount wins over unparseable fine or discount text, which
        // wins over a negative total; e.g. 500 selected with a 600 discount gives −100 and the
        // discount message.
        PaymentError = selected.Any(d => d.IsInvalid)
            ? "An amount is more than the balance due or not a valid number."
            : !AmountParser.TryParse(FineText, out _) || !AmountParser.TryParse(DiscountText, out _)
                ? "Enter valid fine and discount amounts."
                : Total < Money.Zero
                    ? "Discount cannot be more than the amount being paid."
                    : null;
    }

    partial void OnStudentQueryChanged(string value)
    {
        _debounce.Stop();
        // Blank input clears results at once rather than waiting for the timer.
        if (string.IsNullOrWhiteSpace(value))
            SearchResults.Clear();
        else
            _debounce.Start();
    }

    partial void OnFineTextChanged(string value)
    {
        // Only writes made outside Recalculate and ResetPayment count as the operator's own fine.
        if (!_recalculating) _fineEdited = true;
        Recalculate();
    }

    partial void OnDiscountTextChanged(string value) => Recalculate();
    partial void OnPaymentDateChanged(DateTime? value) => Recalculate();   // fines are date-relative

    /// <summary>
    /// "all" selects every row, "due" selects rows due on or before today, and any other value
    /// clears the selection.
    /// </summary>
    [RelayCommand] private void Select(string which)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var row in Dues)
            row.IsSelected = which switch
            {
                "all" => true,
                "due" => row.Due.Period.DueDate <= today,
                _ => false
            };
    }

    /// <summary>
    /// Keeps the command disabled with nothing selected or a negative total; Total and
    /// SelectedCount re-query it when they change.
    /// </summary>
    private bool CanCollect() => SelectedCount > 0 && Total >= Money.Zero;

    [RelayCommand(CanExecute = nameof(CanCollect))]
    private async Task CollectAsync()
    {
        // Prevents a second collection from starting while another run is still in progress.
        if (IsBusy)
            return;

        // Refreshes PaymentError from the current inputs so the save never rests on a stale
        // validation.
        Recalculate();
        if (PaymentError is not null || Account is null)
        {
            Ui.ShowToast(PaymentError ?? "Choose a student first.", ToastKind.Warning);
            return;
        }

        // A missing reference for a non-cash mode asks for confirmation rather than blocking the
        // payment.
        if (NeedsReference && string.IsNullOrWhiteSpace(Reference)
            && !await Ui.ConfirmAsync("No reference",
                $"No {ReferenceLabel.ToLowerInvariant()} entered. Collect anyway?", "Collect", danger: false))
        {
            return;
        }

        // Both parse results were already validated by the Recalculate just above, so the results
        // are not checked again here.
        AmountParser.TryParse(FineText, out var fine);
        AmountParser.TryParse(DiscountText, out var discount);

        var receipt = new NewReceipt
        {
            StudentId = Account.StudentId,
            SessionId = _session.SessionId,
            Date = DateOnly.FromDateTime(PaymentDate ?? DateTime.Today),
            Mode = Mode,
            Reference = Reference,
            Remarks = Remarks,
            Fine = fine,
            Discount = discount,
            Lines = Dues.Where(d => d.IsSelected)
                .Select(d => new ReceiptLine(d.Due.FeeHeadId, d.Due.FeeHeadName, d.Due.Period.Key, d.Due.Period.Label, d.Pay))
                .ToList()
        };

        Receipt? saved = null;
        // saved is assigned inside the lambda, so it is non-null only when the run reports
        // success.
        var succeeded = await RunAsync(async () =>
        {
            saved = await _fees.CreateReceiptAsync(_session.CurrentUser, receipt, _session.Settings.FeeDueDay);
        });

        if (!succeeded)
            return;    // the run failed and already explained itself

        Ui.ShowToast($"{saved!.Total} received from {saved.StudentName}. Receipt {saved.Number(_session.Settings.ReceiptPrefix)}.", ToastKind.Success);
        await _print.ShowReceiptAsync(saved);

        // Straight back to a blank desk, ready for the next student.
        await RunAsync(() => LoadStudentAsync(Account.StudentId));
    }

    [RelayCommand]
    private void ChangeStudent()
    {
        Account = null;
        Dues.Clear();
        Photo = null;
        // Zeroing the count and total disables CollectCommand until another student is loaded.
        SelectedCount = 0;
        Total = Money.Zero;
    }

    [RelayCommand]
    private void OpenProfile()
    {
        // Does nothing while no student is loaded.
        if (Account is not null)
            _navigation.Navigate<StudentProfileViewModel>(Account.StudentId);
    }
}
