/*
 * Holds one class with its fee cells and an annual total; the total is recomputed on each read,
 * but listeners only hear of changes when Refresh is called, since the row does not watch its
 * cells.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.Core;
using SchoolMS.Core.Academic;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>One grid row — a class with an amount cell per fee head.</summary>
public sealed class ClassFeeRow : ObservableObject
{
    public ClassFeeRow(SchoolClass schoolClass)
    {
        Class = schoolClass;
        Cells = new ObservableCollection<AmountCell>();
    }

    public SchoolClass Class { get; }
    public ObservableCollection<AmountCell> Cells { get; }

    /// <summary>
    /// Skips invalid cells and adds each cell's amount times its periods per year, so ₹1,500 with
    /// 12 periods adds ₹18,000.
    /// </summary>
    public Money AnnualTotal => Cells.Where(c => !c.IsInvalid)
        .Aggregate(Money.Zero, (s, c) => s + new Money(c.Amount.Paise * c.PeriodsPerYear));

    public void Refresh() => OnPropertyChanged(nameof(AnnualTotal));
}
