/*
 * Holds the inputs for recording a staff advance: the recipient, the date, the amount, the monthly
 * recovery and remarks. The amount texts are parsed on demand, and Validate returns the first
 * problem message in field order, or null once every required value is filled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.Core;
using SchoolMS.Core.Staff;

namespace SchoolMS.App.ViewModels.Payroll;

public sealed partial class AdvanceDialogViewModel : SavingDialogViewModel
{
    public AdvanceDialogViewModel(IReadOnlyList<StaffMember> staff)
    {
        Staff = staff;
        // Defaults the date to today, so usually only the staff member and the amounts need
        // entering.
        GivenOn = DateTime.Today;
    }

    public override string Title => "Give an advance";

    public IReadOnlyList<StaffMember> Staff { get; }

    [ObservableProperty] private StaffMember? selectedStaff;
    [ObservableProperty] private DateTime? givenOn;
    [ObservableProperty] private string amountText = "";
    [ObservableProperty] private string monthlyText = "";
    [ObservableProperty] private string remarks = "";

    /// <summary>
    /// Text that does not parse reads as zero, which Validate then reports as a missing amount
    /// rather than as a format error.
    /// </summary>
    public Money Amount => AmountParser.TryParse(AmountText, out var m) ? m : Money.Zero;

    public Money Monthly => AmountParser.TryParse(MonthlyText, out var m) ? m : Money.Zero;

    protected override string? Validate()
    {
        if (SelectedStaff is null) return "Choose the staff member.";
        if (!GivenOn.HasValue) return "Choose the date.";
        if (Amount.Paise <= 0) return "Enter the advance amount.";
        if (Monthly.Paise <= 0) return "Enter how much to recover each month.";
        return null;
    }
}
