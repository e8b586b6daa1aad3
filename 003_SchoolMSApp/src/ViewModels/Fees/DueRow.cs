/*
 * Wraps one outstanding installment as a selectable fee-collection row. It exposes read-only
 * display values taken from the due, plus two editable values: a selection flag and the amount to
 * pay as text. Changing either editable value calls the callback passed to the constructor, so the
 * owner can react to every edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.Core;
using SchoolMS.Core.Common;
using SchoolMS.Core.Fees;

namespace SchoolMS.App.ViewModels.Fees;

public sealed partial class DueRow : ObservableObject
{
    private readonly Action _changed;

    public DueRow(InstallmentDue due, DateOnly today, Action changed)
    {
        Due = due;
        // Must be set before PayText below, because assigning PayText runs OnPayTextChanged, which
        // invokes this callback.
        _changed = changed;
        IsOverdue = due.IsOverdue(today);
        PayText = AmountParser.Format(due.Balance);
    }

    public InstallmentDue Due { get; }
    public bool IsOverdue { get; }
    public string Period => Due.Period.Label;
    public string Head => Due.FeeHeadName;
    public string DueDate => Formats.ToDisplay(Due.Period.DueDate);
    public Money Balance => Due.Balance;
    public bool IsPartlyPaid => Due.Paid > Money.Zero;

    [ObservableProperty] private bool isSelected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInvalid))] private string payText = "";

    partial void OnIsSelectedChanged(bool value) => _changed();
    partial void OnPayTextChanged(string value) => _changed();

    public Money Pay => AmountParser.TryParse(PayText, out var m) ? m : Money.Zero;

    /// <summary>
    /// Invalid when the text does not parse, is zero or less, or exceeds the remaining balance; for
    /// example, a balance of 500 with text 600 is invalid, while Pay would still read 600.
    /// </summary>
    public bool IsInvalid => !AmountParser.TryParse(PayText, out var m) ||
        m <= Money.Zero || m > Due.Balance;
}
