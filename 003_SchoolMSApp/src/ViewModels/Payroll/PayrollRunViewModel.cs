/*
 * SlipRow keeps one payroll slip's editable figures as text and, on each edit, checks them and
 * recalculates gross, deductions and net through PayrollCalculator. It then calls the callback it
 * was given so the owner can react. Load replaces the slip and resets every box, the dirty flag
 * and the problem without running that edit path. MonthOption pairs a key with the label a list
 * shows.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.Core;
using SchoolMS.Core.Payroll;

namespace SchoolMS.App.ViewModels.Payroll;

public sealed record MonthOption(string Key, string Label)
{
    /// <summary>
    /// Returning Label lets a combo box or list show the label without a display template.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One person on the monthly payroll, and the figures the office changes for them.</summary>
public sealed partial class SlipRow : ObservableObject
{
    private readonly Action _changed;
    /// <summary>
    /// Set only while Load assigns the boxes, so those assignments are not taken as edits that mark
    /// the row dirty and call the owner.
    /// </summary>
    private bool _loading;

    public SlipRow(PayrollSlip slip, Action changed) { _changed = changed; Load(slip); }

    public PayrollSlip Slip { get; private set; } = null!;

    public string Name => Slip.Staff.Name;
    public string Code => Slip.Staff.EmployeeCode;
    public string Designation => Slip.Staff.Designation;
    /// Attendance and the joining date put this in; the office overrides it if it must.
    public string LopHint => Slip.SuggestedLopDays == 0 ? "" : $"From attendance and joining: {Slip.SuggestedLopDays:0.#}";

    /// Text boxes rather than numbers, so a half, a blank, or a word reads naturally.
    [ObservableProperty] private string lopText = "";
    [ObservableProperty] private string otherEarningsText = "";
    [ObservableProperty] private string otherDeductionsText = "";
    [ObservableProperty] private string advanceText = "";
    [ObservableProperty] private string remarks = "";

    [ObservableProperty] private bool isDirty;
    [ObservableProperty] private string? problem; // a reason it will not save
    [ObservableProperty] private Money gross;
    [ObservableProperty] private Money deductions;
    [ObservableProperty] private Money net;

    public bool IsInvalid => Problem is not null;

    public void Load(PayrollSlip slip)
    {
        _loading = true;
        Slip = slip;
        // A zero shows as a blank box, and "0.#" writes 2 as "2" and 1.5 as "1.5".
        LopText = slip.LopDays == 0 ? "" : slip.LopDays.ToString("0.#", CultureInfo.InvariantCulture);
        OtherEarningsText = AmountParser.Format(slip.OtherEarnings);
        OtherDeductionsText = AmountParser.Format(slip.OtherDeductions);
        AdvanceText = AmountParser.Format(slip.AdvanceRecovery);
        Remarks = slip.Remarks;
        (Gross, Deductions, Net) = (slip.Gross, slip.TotalDeductions, slip.Net);
        Problem = null;
        IsDirty = false;
        _loading = false;
        // Slip has a plain private setter, so the view hears of it and of the properties read from
        // it only through these manual notifications.
        OnPropertyChanged(nameof(Slip));
        OnPropertyChanged(nameof(IsInvalid));
        OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(Code));
        OnPropertyChanged(nameof(Designation)); OnPropertyChanged(nameof(LopHint));
    }

    private void Edited()
    {
        if (_loading) return;
        IsDirty = true;

        // The out values are meaningful only when no problem comes back; on a problem the last
        // good totals stay on screen.
        Problem = TryRead(out var lop, out var oe, out var od, out var ad);
        if (Problem is null)
        {
            var recalc = PayrollCalculator.Calculate(new SlipInput
            {
                Structure = Slip.Structure,
                DaysInMonth = Slip.DaysInMonth,
                LopDays = lop,
                OtherEarnings = oe,
                OtherDeductions = od,
                AdvanceRecovery = ad,
            });
            (Gross, Deductions, Net) = (recalc.Gross, recalc.TotalDeductions, recalc.Net);
            // The totals are still shown, but the row is marked invalid so it will not save.
            if (recalc.Net.Paise < 0) Problem = "Deductions are more than the pay";
        }
        OnPropertyChanged(nameof(IsInvalid));
        // The owner is told even when the row is invalid and when only Remarks changed.
        _changed();
    }

    /// Reads the boxes, or says which one is wrong.
    public string? TryRead(out decimal lop, out Money otherEarnings, out Money otherDeductions, out Money advance)
    {
        lop = 0; otherEarnings = otherDeductions = advance = Money.Zero;
        var l = LopText.Trim();
        // A blank box means no loss of pay. For 1.5, doubling gives 3, which equals its floor, so
        // it passes; 1.25 gives 2.5 against 2 and is refused.
        if (l.Length > 0 && (!decimal.TryParse(l, NumberStyles.Number, CultureInfo.InvariantCulture, out lop) ||
                             lop < 0 || lop > Slip.DaysInMonth || lop * 2 != Math.Floor(lop * 2)))
            return $"Loss of pay: 0 to {Slip.DaysInMonth} days, in half days";
        if (!AmountParser.TryParse(OtherEarningsText, out otherEarnings)) return "Other earnings: enter an amount";
        if (!AmountParser.TryParse(OtherDeductionsText, out otherDeductions)) return "Other deductions: enter an amount";
        if (!AmountParser.TryParse(AdvanceText, out advance)) return "Advance: enter an amount";
        return null;
    }

    partial void OnLopTextChanged(string value) => Edited();
    partial void OnOtherEarningsTextChanged(string value) => Edited();
    partial void OnOtherDeductionsTextChanged(string value) => Edited();
    partial void OnAdvanceTextChanged(string value) => Edited();
    partial void OnRemarksChanged(string value) => Edited();
}
