/*
 * Receipt register page: it loads receipts that match a date range, search text and a cancelled
 * toggle from the repository into an observable list, then builds a count and total summary and
 * per-payment-mode totals that leave cancelled receipts out. A selection gates viewing and
 * cancelling. Cancelling asks for a reason, passes the current user to the repository and reloads.
 * Printing and Excel export share one report built from what Receipts holds, so their rows reflect
 * the last refresh rather than filter edits made since.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Common;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Reporting;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure.Excel;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>
/// Lists the receipts that have been issued.  A receipt is never edited or
/// deleted – one issued in error is cancelled instead, and the cancellation
/// remains on record.
/// </summary>
public sealed partial class ReceiptsViewModel : PageViewModel
{
    private readonly FeeRepository _fees;
    private readonly AppSession _session;
    private readonly PrintService _print;

    public ObservableCollection<Receipt> Receipts { get; } = new();

    /// <summary>
    /// Both bounds start at today; a null date is sent to the filter as no bound on that side.
    /// </summary>
    [ObservableProperty] private DateTime? _from = DateTime.Today;
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _includeCancelled = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ViewCommand), nameof(CancelReceiptCommand))]
    private Receipt? _selectedReceipt;

    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _modeSummary = "";

    public ReceiptsViewModel(UiService ui, FeeRepository fees, AppSession session, PrintService print)
        : base(ui)
    {
        _fees = fees;
        _session = session;
        _print = print;
    }

    public override string Title => "Receipts";
    public override bool ReloadOnSessionChange => false;

    /// <summary>The prefix the school's receipt numbers are shown with, for the grid.</summary>
    public string Prefix => _session.Settings.ReceiptPrefix;

    public bool CanCancel => _session.Can(Permission.FeeCancel);

    public override Task OnNavigatedToAsync(object? parameter) => RefreshAsync();

    /// <summary>
    /// Only the cancelled toggle reloads at once (fire-and-forget); date and search edits wait for
    /// Refresh, Today or ThisMonth.
    /// </summary>
    partial void OnIncludeCancelledChanged(bool value) => _ = RefreshAsync();

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        // The time of day is dropped by converting to DateOnly, and at most 5000 receipts come
        // back.
        var list = await _fees.ListReceiptsAsync(new ReceiptFilter
        {
            From = From is { } f ? DateOnly.FromDateTime(f) : null,
            To = To is { } t ? DateOnly.FromDateTime(t) : null,
            Search = Search,
            IncludeCancelled = IncludeCancelled
        }, limit: 5000);

        // The list is cleared and refilled in place so the bound grid keeps the same collection
        // instance.
        Receipts.Clear();
        foreach (var r in list) Receipts.Add(r);

        // Cancelled receipts stay listed but are left out of every total; e.g. 10 listed with 2
        // cancelled gives "8 receipts · sum of those 8 · 2 cancelled".
        var active = list.Where(r => !r.IsCancelled).ToList();
        var total = active.Aggregate(Money.Zero, (s, r) => s + r.Total);
        var cancelled = list.Count - active.Count;
        Summary = $"{active.Count} receipts · {total}"
                  + (cancelled > 0 ? $" · {cancelled} cancelled" : "");

        // Collection by payment method, excluding cancelled receipts.
        ModeSummary = string.Join("   ",
            active.GroupBy(r => r.PaymentMode)
                  .Select(g => $"{FeeText.Describe(g.Key)}: {g.Aggregate(Money.Zero, (s, r) => s + r.Total)}"));
    });

    [RelayCommand]
    private Task TodayAsync()
    {
        From = DateTime.Today;
        To = DateTime.Today;
        return RefreshAsync();
    }

    [RelayCommand]
    private Task ThisMonthAsync()
    {
        // Runs from the first of the current month to today; on the 17th that is the 1st to the
        // 17th.
        From = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        To = DateTime.Today;
        return RefreshAsync();
    }

    private bool HasSelection() => SelectedReceipt != null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task ViewAsync(Receipt? receipt)
    {
        // A row button can pass its own receipt; a call without one falls back to the selection,
        // though CanExecute still follows the selection.
        receipt ??= SelectedReceipt;
        if (receipt == null) return;

        // The receipt is fetched again by Id before display; if the repository returns null,
        // nothing is shown.
        var full = await _fees.GetReceiptAsync(receipt.Id);
        if (full != null) await _print.ShowReceiptAsync(full);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task CancelReceiptAsync()
    {
        var receipt = SelectedReceipt;
        if (receipt == null) return;
        // The check uses the list state from the last refresh, so the repository call is skipped
        // for rows already marked.
        if (receipt.IsCancelled)
        {
            Ui.ShowToast("This receipt is already cancelled.");
            return;
        }

        var reason = await Ui.PromptAsync(
            "Cancel receipt",
            $"Cancel receipt {receipt.Number(Prefix)} of {receipt.Total} for {receipt.StudentName}? "
            + "The fees will show as unpaid again. The receipt is kept with a CANCELLED mark and "
            + "cannot be deleted.",
            "Reason for cancelling",
            confirmText: "Cancel receipt", danger: true);
        // A null reply means the prompt was dismissed, so nothing is cancelled.
        if (reason == null) return;

        // RunAsync reports success as a bool; the list is reloaded only on success so the row
        // picks up its cancelled mark.
        var ok = await RunAsync(() => _fees.CancelReceiptAsync(_session.CurrentUser, receipt.Id, reason));

        if (ok)
        {
            Ui.ShowToast("Receipt " + receipt.Number(Prefix) + " cancelled.", ToastKind.Success);
            await RefreshAsync();
        }
    }

    // ---- Printing ----

    private ReportTable BuildReport()
    {
        // A missing bound shows as blank in the subtitle. The Totals array has one cell per column
        // (ten), with its label under Student and the non-cancelled sum under Amount.
        var table = new ReportTable
        {
            Title = "Receipt register",
            Subtitle = $"{(From?.ToString("dd-MMM-yyyy") ?? "")} to {(To?.ToString("dd-MMM-yyyy") ?? "")} · {Summary}",
            Landscape = true,
            Columns = new[]
            {
                new ReportColumn("Receipt", 1.1f), new ReportColumn("Date", 1.1f), new ReportColumn("Adm. no.", 0.9f),
                new ReportColumn("Student", 2.4f), new ReportColumn("Class", 1.3f), new ReportColumn("Mode", 1f),
                new ReportColumn("Reference", 1.4f), new ReportColumn("Amount", 1.2f, ColumnAlign.Right),
                new ReportColumn("Collected by", 1.4f), new ReportColumn("Status", 1f)
            },
            Rows = Receipts.Select(r => new[]
            {
                r.Number(Prefix), Formats.ToDisplay(r.ReceiptDate), r.AdmissionNo, r.StudentName, r.ClassSection,
                FeeText.Describe(r.PaymentMode), r.Reference, r.Total.ToString(), r.CreatedByName,
                r.IsCancelled ? "Cancelled" : ""
            }).ToList(),
            Totals = new[]
            {
                "", "", "", "Total (excluding cancelled)", "", "", "",
                Receipts.Where(r => !r.IsCancelled).Aggregate(Money.Zero, (s, r) => s + r.Total).ToString(),
                "", ""
            }
        };
        return table;
    }

    [RelayCommand]
    private Task PrintListAsync() => _print.ShowReportAsync(BuildReport());

    [RelayCommand]
    private async Task ExportAsync()
    {
        // The suggested file name carries today's date; a null result means the dialog was
        // cancelled.
        var file = FileDialogs.Save("Excel workbook (*.xlsx)|*.xlsx",
            $"Receipts {DateTime.Today:dd-MM-yyyy}.xlsx", "Export receipts");
        if (file == null) return;

        // The report is built before Task.Run because it reads the bound Receipts collection; only
        // the workbook write runs on a pool thread.
        var report = BuildReport();
        var ok = await RunAsync(() => Task.Run(() => ReportExcel.Export(file, report, _session.School.Name)));
        // The saved file is opened only when the export reported success.
        if (ok) FileDialogs.OpenWithShell(file);
    }
}
