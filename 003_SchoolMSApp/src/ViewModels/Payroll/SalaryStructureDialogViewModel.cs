/*
 * Edits one staff member's salary structure and payment details. Each StructureLine becomes a
 * StructureRow in Earnings or Deductions, and every text edit in a row calls back into
 * UpdatePreview. UpdatePreview recomputes a full-month gross, deductions and net through
 * PayrollCalculator. Values returns the entered numbers keyed by component id, and ToPayDetails
 * returns the payment fields with nulls turned into empty strings.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.Core;
using SchoolMS.Core.Payroll;
using SchoolMS.Core.Staff;

namespace SchoolMS.App.ViewModels.Payroll;

public sealed partial class StructureRow : ObservableObject
{
    private readonly Action _changed;
    public StructureLine Line { get; }
    public string Name => Line.Name;
    public bool IsDeduction => Line.Kind == ComponentKind.Deduction;
    public string Unit => Line.Calc == ComponentCalc.Amount ? "₹" : "%";
    /// <summary>
    /// Amount earnings and amount deductions get different hints, and a cap, if set, is appended
    /// after a middle dot.
    /// </summary>
    public string Hint => (Line.Calc == ComponentCalc.OfBasic ? "of basic"
        : Line.Calc == ComponentCalc.OfGross ? "of gross"
        : Line.Kind == ComponentKind.Earning ? "per month" : "per month, not prorated")
        + (Line.Cap is { } cap ? $" · max {cap}" : "");

    /// <summary>
    /// Changing Text also raises a change for IsInvalid, so the row's highlight updates as the user
    /// types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInvalid))] private string? text;
    public bool IsInvalid => !TryValue(out _);

    public StructureRow(StructureLine line, Action changed)
    {
        Line = line;
        // The callback must be stored before Text is set below, because setting Text already runs
        // OnTextChanged, which calls it.
        _changed = changed;
        Text = line.Calc == ComponentCalc.Amount
            ? AmountParser.Format(line.Amount)
            : SavingDialogViewModel.FormatPercent(line.Value);
    }

    partial void OnTextChanged(string? value) => _changed();

    /// <summary>
    /// Amount rows give paise, and the other rows give hundredths of a percent, so "12.5" becomes
    /// 1250. An empty percent counts as valid and gives 0.
    /// </summary>
    public bool TryValue(out long value)
    {
        value = 0;
        if (Line.Calc != ComponentCalc.Amount) return SavingDialogViewModel.TryPercent(Text, out value);
        if (!AmountParser.TryParse(Text, out var money)) return false;
        value = money.Paise;
        return true;
    }
}

public sealed partial class SalaryStructureDialogViewModel : SavingDialogViewModel
{
    private readonly StaffMember _staff;

    public ObservableCollection<StructureRow> Earnings { get; } = new();
    public ObservableCollection<StructureRow> Deductions { get; } = new();
    public SalaryPaymentMode[] PaymentModes { get; } = Enum.GetValues<SalaryPaymentMode>().Distinct().ToArray();

    [ObservableProperty] private string preview = "";
    [ObservableProperty] private SalaryPaymentMode paymentMode;
    [ObservableProperty] private string? bankName;
    [ObservableProperty] private string? bankAccount;
    [ObservableProperty] private string? ifsc;
    [ObservableProperty] private string? pan;
    [ObservableProperty] private string? uan;

    public SalaryStructureDialogViewModel(StaffMember staff, IReadOnlyList<StructureLine> structure, PayDetails pay)
    {
        _staff = staff;
        foreach (var l in structure)
            (l.Kind == ComponentKind.Earning ? Earnings : Deductions).Add(new StructureRow(l, UpdatePreview));
        PaymentMode = pay.PaymentMode;
        BankName = pay.BankName;
        BankAccount = pay.BankAccount;
        Ifsc = pay.Ifsc;
        Pan = pay.Pan;
        Uan = pay.Uan;
        UpdatePreview();
    }

    public override string Title => $"Salary — {_staff.Name} ({_staff.EmployeeCode})";
    public override double DialogWidth => 860;
    public IEnumerable<StructureRow> AllRows => Earnings.Concat(Deductions);

    private void UpdatePreview()
    {
        if (AllRows.Any(r => r.IsInvalid)) { Preview = "Fix the highlighted values to see the monthly total."; return; }
        // The entered number goes into each line's Value, including for Amount rows, before the
        // lines are passed to the calculator.
        var lines = AllRows.Select(r => r.TryValue(out var v) ? r.Line with { Value = v } : r.Line).ToList();
        // This check covers both a missing basic line and a basic of 0; in either case no totals
        // are shown.
        if ((lines.FirstOrDefault(l => l.IsBasic)?.Value ?? 0) == 0)
        { Preview = "Enter the basic salary."; return; }
        // DaysInMonth is fixed at 30 so the preview shows a full, unprorated month.
        var result = PayrollCalculator.Calculate(new SlipInput { Structure = lines, DaysInMonth = 30 });
        Preview = $"Full month: gross {result.Gross} − deductions {result.TotalDeductions} = net {result.Net}";
    }

    /// <summary>
    /// Rows whose text does not parse map to 0. ToDictionary throws if two rows share a
    /// ComponentId.
    /// </summary>
    public Dictionary<int, long> Values() => AllRows.ToDictionary(r => r.Line.ComponentId,
        r => r.TryValue(out var v) ? v : 0);

    public PayDetails ToPayDetails() => new()
    {
        PaymentMode = PaymentMode,
        BankName = BankName ?? "",
        BankAccount = BankAccount ?? "",
        Ifsc = Ifsc ?? "",
        Pan = Pan ?? "",
        Uan = Uan ?? "",
    };

    protected override string? Validate()
    {
        var bad = AllRows.FirstOrDefault(r => r.IsInvalid);
        if (bad is not null)
            return bad.Name + ": enter " + (bad.Line.Calc == ComponentCalc.Amount ? "an amount in rupees" : "a percentage from 0 to 100") + ".";
        // A bank account is required only for Bank mode when the basic value is above 0. This
        // check expects a basic row to exist, because First throws when there is none.
        if (PaymentMode == SalaryPaymentMode.Bank
            && Values().GetValueOrDefault(AllRows.First(r => r.Line.IsBasic).Line.ComponentId) > 0
            && string.IsNullOrWhiteSpace(BankAccount))
            return "Enter the bank account number, or choose Cash or Cheque as the payment mode.";
        return null;
    }
}
