using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.Core;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>One fee-head × class amount typed as rupees. The row's annual total counts it
/// once per period of the head (amount × periods per year).</summary>
public sealed partial class AmountCell : ObservableObject
{
    private readonly Action _changed;

    public AmountCell(int feeHeadId, int periodsPerYear, Money amount, Action changed)
    {
        FeeHeadId = feeHeadId;
        PeriodsPerYear = periodsPerYear;
        _changed = changed;
        // Zero amounts start as blank text, which still parses back to zero.
        Text = AmountParser.Format(amount);
    }

    public int FeeHeadId { get; }
    public int PeriodsPerYear { get; }

    [NotifyPropertyChangedFor(nameof(IsInvalid))]
    [ObservableProperty] private string _text = "";

    /// <summary>
    /// Both properties reparse Text on every read rather than caching a value.
    /// </summary>
    public bool IsInvalid => !AmountParser.TryParse(Text, out _);
    public Money Amount => AmountParser.TryParse(Text, out var money) ? money : Money.Zero;
    /// <summary>
    /// Fires on every keystroke so the owning row can recompute its total.
    /// </summary>
    partial void OnTextChanged(string value) => _changed();
}
