/*
 * Holds one grade band as bindable strings so a form can edit its threshold, grade and remark as
 * raw text; the constructor fills them from a GradeBand.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core;
using SchoolMS.Core.Exams;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Exams;

/// <summary>One editable grade-band row: a threshold, a grade and a remark, as
/// the user types them.</summary>
public sealed partial class GradeBandRow : ObservableObject
{
    public GradeBandRow(GradeBand band)
    {
        // The invariant "0.##" format gives a '.' separator in any locale and at most two
        // decimals, so 80 shows as "80".
        MinPercent = band.MinPercent.ToString("0.##", CultureInfo.InvariantCulture);
        Grade = band.Grade;
        Remark = band.Remark;
    }

    [ObservableProperty]
    public partial string MinPercent { get; set; }

    [ObservableProperty]
    public partial string Grade { get; set; }

    [ObservableProperty] public partial string? Remark { get; set; }
}
