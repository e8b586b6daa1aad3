/*
 * Drives the payroll page for one pay month. On navigation it fills a list of months, each
 * labelled with any existing run's state, then loads the selected month's run and wraps each slip
 * in a SlipRow. Each row reports edits back through a callback that refreshes the unsaved flag and
 * the totals line. Create, finalize, reopen and delete go through the repository inside RunAsync,
 * and each success reloads the run and relabels the month. Printing and the Excel exports first
 * save any dirty rows and stop if that save fails.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core;
using SchoolMS.Core.Common;
using SchoolMS.Core.Payroll;
using SchoolMS.Core.Reporting;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure.Excel;
using SchoolMS.Reports;

namespace SchoolMS.App.ViewModels.Payroll;

public sealed partial class PayrollViewModel : PageViewModel
{
    private readonly PayrollRepository _payroll;
    private readonly AppSession _session;
    private readonly PrintService _print;

    public PayrollViewModel(UiService ui, PayrollRepository payroll, AppSession session, PrintService print)
        : base(ui)
    {
        _payroll = payroll;
        _session = session;
        _print = print;
        Months = [];
        Rows = [];
    }

    public override string Title => "Payroll";

    public ObservableCollection<MonthOption> Months { get; }
    public ObservableCollection<SlipRow> Rows { get; }

    /// <summary>
    /// While false, changes to SelectedMonth do not reload the run. This lets the initial selection
    /// and the month relabelling set SelectedMonth without starting a second load.
    /// </summary>
    private bool _ready;
    [ObservableProperty] private MonthOption? _selectedMonth;
    [ObservableProperty] private string _totals = "";

    /// <summary>
    /// IsDraft, IsFinal and StatusText all read Run, so they are re-raised whenever Run is
    /// assigned.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasRun), nameof(NoRun), nameof(IsDraft), nameof(IsFinal), nameof(StatusText))]
    [ObservableProperty] private PayrollRun? _run;

    /// <summary>
    /// Keeps the print-selected command enabled only while a row is selected, through HasSelection.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(PrintSelectedSlipCommand))]
    [ObservableProperty] private SlipRow? _selectedRow;
    [ObservableProperty] private bool _hasUnsaved;

    public bool HasRun => Run is not null;
    /// <summary>
    /// Also depends on SelectedMonth, which does not re-raise this property, so LoadRunAsync raises
    /// it by hand.
    /// </summary>
    public bool NoRun => Run is null && SelectedMonth is not null;
    public bool IsDraft => Run is { IsFinal: false };
    public bool IsFinal => Run is { IsFinal: true };
    public string StatusText => Run is null ? ""
        : Run.IsFinal ? $"Finalized · paid on {Formats.ToDisplay(Run.PaidOn)} · slips can no longer be changed"
        : "Draft · check loss of pay and adjustments, then finalize";

    public override async Task OnNavigatedToAsync(object? parameter = null)
    {
        var today = DateTime.Today;
        // From the 25th on, the current month is preferred; before that, the previous month is.
        // For example, 10 March selects February, while 26 March selects March.
        var preferred = today.Day >= 25 ? today : today.AddMonths(-1);
        var existing = (await _payroll.GetRunsAsync()).ToDictionary(r => r.Month);

        // Walks from next month back to 14 months ago, giving 16 entries with the newest first.
        for (var back = 1; back >= -14; back--)
        {
            var d = today.AddMonths(back);
            var key = PayMonth.Key(d.Year, d.Month);
            var label = PayMonth.Display(key)
                        + (existing.TryGetValue(key, out var r) ? r.IsFinal ? "  ·  finalized" : "  ·  draft" : "");
            Months.Add(new MonthOption(key, label));
        }
        // The preferred month is always the current month or the one before it, and both are in
        // the list, so First finds a match.
        SelectedMonth = Months.First(m => m.Key == PayMonth.Key(preferred.Year, preferred.Month));
        // Set only after the selection above, so that assignment does not trigger a load; the
        // explicit load follows.
        _ready = true;
        await LoadRunAsync();
    }

    private Task LoadRunAsync() => RunAsync(async () =>
    {
        Rows.Clear();
        HasUnsaved = false;
        Run = SelectedMonth is null ? null : await _payroll.GetRunAsync(SelectedMonth.Key);
        // Raised here because NoRun depends on SelectedMonth as well as on Run.
        OnPropertyChanged(nameof(NoRun));
        if (Run is not null)
            foreach (var slip in await _payroll.GetSlipsAsync(Run.Id))
                Rows.Add(new SlipRow(slip, RowChanged));
        UpdateTotals();
    });

    private void RowChanged()
    {
        // Recomputed over all rows rather than toggled, so reverting a row's edits can clear the
        // flag again.
        HasUnsaved = Rows.Any(r => r.IsDirty);
        UpdateTotals();
    }

    private void UpdateTotals()
    {
        Money Sum(Func<SlipRow, Money> f) => Rows.Aggregate(Money.Zero, (t, r) => t + f(r));
        // Stays empty when no run is loaded or the run has no slips.
        Totals = Rows.Count == 0 ? "" :
            $"{Rows.Count} staff · gross {Sum(r => r.Gross)} · deductions {Sum(r => r.Deductions)} · net pay {Sum(r => r.Net)}";
    }

    private void RefreshMonthLabel()
    {
        if (SelectedMonth is null) return;
        // The label lives on the MonthOption, so the entry is replaced in place and selected
        // again. The _ready guard stops that reselection from reloading the run.
        var i = Months.IndexOf(SelectedMonth);
        var label = PayMonth.Display(SelectedMonth.Key) + (Run is null ? "" : Run.IsFinal ? "  ·  finalized" : "  ·  draft");
        _ready = false;
        Months[i] = new MonthOption(SelectedMonth.Key, label);
        SelectedMonth = Months[i];
        _ready = true;
    }

    partial void OnSelectedMonthChanged(MonthOption? value)
    {
        // Fire-and-forget: the reload runs asynchronously and is not awaited here.
        if (_ready) _ = LoadRunAsync();
    }

    [RelayCommand]
    private async Task CreateRunAsync()
    {
        if (SelectedMonth is null) return;
        var (year, month) = PayMonth.Parse(SelectedMonth.Key);
        if (await RunAsync(() => _payroll.CreateRunAsync(_session.CurrentUser, year, month)))
        {
            await LoadRunAsync();
            // Called after the reload, so the label reflects the new Run.
            RefreshMonthLabel();
            Ui.ShowToast($"Draft payroll made for {PayMonth.Display(SelectedMonth.Key)}. Check loss of pay and adjustments.", ToastKind.Success);
        }
    }

    // ----- Draft editing -----

    [RelayCommand]
    private async Task SaveChangesAsync() => await SaveDirtyAsync(true);

    private async Task<bool> SaveDirtyAsync(bool showToast)
    {
        // Only dirty rows are sent. With none, the call counts as a success, so callers can always
        // save first.
        var dirty = Rows.Where(r => r.IsDirty).ToList();
        if (dirty.Count == 0) return true;
        // One invalid row blocks the whole save. Nothing is written, and the first problem is
        // shown.
        var invalid = dirty.FirstOrDefault(r => r.IsInvalid);
        if (invalid is not null)
        {
            Ui.ShowToast($"{invalid.Name}: {invalid.Problem}.", ToastKind.Warning);
            return false;
        }

        var ok = await RunAsync(async () =>
        {
            foreach (var row in dirty)
            {
                row.TryRead(out var days, out var adv, out var oth, out var lop);
                // Each row is reloaded from the slip the repository returns after the update.
                row.Load(await _payroll.UpdateSlipAsync(_session.CurrentUser, row.Slip.Id, days, adv, oth, lop, row.Remarks ?? ""));
            }
        });
        // Runs whether or not the save succeeded, so the unsaved flag and totals match the rows'
        // current state.
        RowChanged();
        // Callers that save before another action pass false, so only the explicit Save command
        // shows this toast.
        if (ok && showToast) Ui.ShowToast($"Saved changes for {dirty.Count} staff.", ToastKind.Success);
        return ok;
    }

    [RelayCommand]
    private async Task FinalizeAsync()
    {
        // Run is captured because LoadRunAsync reassigns it before the final toast.
        var run = Run;
        if (run is null || run.IsFinal) return;
        // Pending edits are written before finalizing, and finalizing is abandoned if they are
        // invalid or fail to save.
        if (!await SaveDirtyAsync(false)) return;

        var paidOn = await Ui.PromptAsync($"Finalize {run.MonthName}",
            $"Net pay of {Rows.Aggregate(Money.Zero, (t, r) => t + r.Net)} for {Rows.Count} staff. After finalizing, slips cannot be changed and advance recoveries are recorded.",
            "Salary paid on (dd-mm-yyyy)", "Finalize payroll", false, Formats.ToDisplay(DateOnly.FromDateTime(DateTime.Today)));
        // A null result means the prompt was cancelled.
        if (paidOn is null) return;
        if (!Formats.TryParseDate(paidOn, out var paid)) { Ui.ShowToast("Enter the payment date like 01-10-2026.", ToastKind.Warning); return; }

        if (!await RunAsync(() => _payroll.FinalizeAsync(_session.CurrentUser, run.Id, paid))) return;
        await LoadRunAsync();
        RefreshMonthLabel();
        Ui.ShowToast($"{run.MonthName} payroll finalized. You can now print the salary slips.", ToastKind.Success);
    }

    [RelayCommand]
    private async Task ReopenAsync()
    {
        var run = Run;
        if (run is null || !run.IsFinal) return;
        // The reopen reason is required; cancelling the prompt returns null and stops here.
        if (await Ui.PromptAsync($"Reopen {run.MonthName}", "The payroll goes back to draft so slips can be corrected. This is recorded in the audit log.", "Reason for reopening", "Reopen") is not { } reason) return;
        if (!await RunAsync(() => _payroll.ReopenAsync(_session.CurrentUser, run.Id, reason))) return;
        await LoadRunAsync();
        RefreshMonthLabel();
    }

    [RelayCommand]
    private async Task DeleteDraftAsync()
    {
        var run = Run;
        if (run is null || run.IsFinal) return;
        if (!await Ui.ConfirmAsync($"Delete draft for {run.MonthName}",
                "Delete this draft and all its adjustments? Make it again to pick up changed salaries or attendance.",
                "Delete draft", danger: true)) return;
        if (!await RunAsync(() => _payroll.DeleteDraftAsync(_session.CurrentUser, run.Id))) return;
        await LoadRunAsync();
        RefreshMonthLabel();
    }

    // ----- Printing -----

    private async Task PrintSlipsAsync(IReadOnlyList<SlipRow> rows)
    {
        // Rows are only present while a run is loaded, so the Run! uses below rely on a non-empty
        // list.
        if (rows.Count == 0 || !await SaveDirtyAsync(false)) return;
        // Draft slips can still change, so printing them needs an extra confirmation.
        if (IsDraft && !await Ui.ConfirmAsync("Payroll not finalized", "These slips are from a draft and may still change. Print anyway?", "Print draft")) return;

        var title = rows.Count == 1 ? $"Salary slip {rows[0].Name} {Run!.MonthName}" : $"Salary slips {Run!.MonthName}";
        await _print.ShowDocumentAsync(new SalarySlipDocument(rows.Select(r => r.Slip).ToList(), _session.School), title, $"{title}.pdf");
    }

    [RelayCommand]
    private Task PrintAllSlipsAsync() => PrintSlipsAsync(Rows.ToList());

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task PrintSelectedSlipAsync() => SelectedRow is { } r ? PrintSlipsAsync([r]) : Task.CompletedTask;

    private bool HasSelection() => SelectedRow is not null;

    /// <summary>
    /// Earning and deduction columns are the distinct line names across all slips, in the order
    /// they first appear. For example, slips with Basic and HRA, and with Basic and DA, give the
    /// columns Basic, HRA, DA.
    /// </summary>
    private ReportTable Register()
    {
        var slips = Rows.Select(r => r.Slip).ToList();
        var earningNames = slips.SelectMany(s => s.Earnings.Select(e => e.Name)).Distinct().ToList();
        var deductionNames = slips.SelectMany(s => s.Deductions.Select(d => d.Name)).Distinct().ToList();

        var columns = new List<ReportColumn> {
            new("Code", 0.7f), new("Name", 1.8f), new("Paid days", 0.7f, ColumnAlign.Right) };
        columns.AddRange(earningNames.Select(n => new ReportColumn(n, 1f, ColumnAlign.Right)));
        columns.Add(new ReportColumn("Gross", 1.1f, ColumnAlign.Right));
        columns.AddRange(deductionNames.Select(n => new ReportColumn(n, 1f, ColumnAlign.Right)));
        columns.AddRange([new ReportColumn("Deductions", 1.1f, ColumnAlign.Right), new ReportColumn("Net pay", 1.1f, ColumnAlign.Right)]);

        // Returns the first line with that name, or an empty cell when the slip has no such line.
        static string Line(PayrollSlip s, string name, bool earning)
            => (earning ? s.Earnings : s.Deductions).FirstOrDefault(l => l.Name == name)?.Amount.ToString() ?? "";

        var rows = slips.Select(s =>
        {
            // With "0.#" and the invariant culture, 26 prints as "26" and 25.5 as "25.5".
            var cells = new List<string> { s.Staff.EmployeeCode, s.Staff.Name, s.PaidDays.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) };
            cells.AddRange(earningNames.Select(n => Line(s, n, true)));
            cells.Add(s.Gross.ToString());
            cells.AddRange(deductionNames.Select(n => Line(s, n, false)));
            cells.AddRange([s.TotalDeductions.ToString(), s.Net.ToString()]);
            return cells.ToArray();
        }).ToList();

        // A slip without the named line adds zero to the column total.
        Money SumLine(Func<PayrollSlip, IEnumerable<PayLine>> lines, string name)
            => slips.Aggregate(Money.Zero, (t, s) => t + (lines(s).FirstOrDefault(l => l.Name == name)?.Amount ?? Money.Zero));
        Money Sum(Func<PayrollSlip, Money> f) => slips.Aggregate(Money.Zero, (t, s) => t + f(s));

        // Three leading cells line up with the Code, Name and Paid days columns.
        var totals = new List<string> { "", "Total", ""};
        totals.AddRange(earningNames.Select(n => SumLine(s => s.Earnings, n).ToString()));
        totals.Add(Sum(s => s.Gross).ToString());
        totals.AddRange(deductionNames.Select(n => SumLine(s => s.Deductions, n).ToString()));
        totals.AddRange([Sum(s => s.TotalDeductions).ToString(), Sum(s => s.Net).ToString()]);

        return new ReportTable
        {
            Title = $"Payroll register — {Run!.MonthName}",
            Subtitle = $"{(Run.IsFinal ? $"Finalized, paid on {Formats.ToDisplay(Run.PaidOn)}" : "Draft")} · {slips.Count} staff",
            Landscape = true,
            Columns = columns,
            Rows = rows,
            Totals = totals.ToArray()
        };
    }

    [RelayCommand]
    private async Task PrintRegisterAsync()
    {
        if (Run is not null && await SaveDirtyAsync(false))
            await _print.ShowReportAsync(Register());
    }

    [RelayCommand]
    private async Task ExportRegisterAsync()
    {
        if (Run is null || !await SaveDirtyAsync(false)) return;
        // The table is built before the file dialog, so it reflects the rows as saved above.
        var report = Register();
        if (FileDialogs.Save("Excel workbook (*.xlsx)|*.xlsx", $"Payroll register {Run.Month}.xlsx", title: "Export payroll register") is not { } path) return;
        // The workbook is written on a worker thread. The file is opened only if the export
        // succeeds.
        if (!await RunAsync(() => Task.Run(() => ReportExcel.Export(path, report, _session.School.Name)))) return;
        FileDialogs.OpenWithShell(path);
    }

    [RelayCommand]
    private async Task ExportBankListAsync()
    {
        if (Run is null || !await SaveDirtyAsync(false)) return;
        // Only bank-transfer staff with a net pay above zero are listed, so a zero net is left
        // out.
        var salaried = Rows.Select(r => r.Slip).Where(s => s.Staff.Pay.PaymentMode == SalaryPaymentMode.BankTransfer && s.Net.Paise > 0).ToList();
        if (salaried.Count == 0) { Ui.ShowToast("No staff in this payroll are paid by bank transfer.", ToastKind.Info); return; }

        var report = new ReportTable
        {
            Title = $"Salary bank transfer — {Run.MonthName}",
            Subtitle = $"{salaried.Count} staff",
            Columns = [new ReportColumn("Code", 0.7f), new ReportColumn("Name", 1.8f), new ReportColumn("Bank", 1.2f), new ReportColumn("Account no.", 1.4f), new ReportColumn("IFSC", 1f), new ReportColumn("Amount", 1.1f, ColumnAlign.Right)],
            Rows = salaried.Select(s => (string[])[s.Staff.EmployeeCode, s.Staff.Name, s.Staff.Pay.BankName, s.Staff.Pay.BankAccount, s.Staff.Pay.Ifsc, s.Net.ToString()]).ToList(),
            Totals = ["", "Total", "", "", "", salaried.Aggregate(Money.Zero, (t, s) => t + s.Net).ToString()]
        };
        // Cancelling the save dialog ends the export without writing a file.
        if (FileDialogs.Save("Excel workbook (*.xlsx)|*.xlsx", $"Salary bank transfer {Run.Month}.xlsx", title: "Export bank transfer list") is not { } path) return;
        if (!await RunAsync(() => Task.Run(() => ReportExcel.Export(path, report, _session.School.Name)))) return;
        FileDialogs.OpenWithShell(path);
    }
}
