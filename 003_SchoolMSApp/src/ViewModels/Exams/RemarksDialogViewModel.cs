/*
 * Holds one editable row per enrollment for a class's term comments. Each row's id, name and
 * formatted percent are fixed at construction, and only its remarks text is observable. Save
 * closes the dialog with true, and the edited rows stay available through Rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;

namespace SchoolMS.App.ViewModels.Exams;

/// <summary>One enrollment's result to write a comment about.</summary>
public sealed partial class RemarkRow(int enrollmentId, string name, decimal percent, string remarks)
    : ObservableObject
{
    public int EnrollmentId { get; } = enrollmentId;
    public string Name { get; } = name;
    /// <summary>
    /// The 0.# format keeps at most one decimal place, so 87.26 shows as "87.3%" and 90 shows as
    /// "90%".
    /// </summary>
    public string PercentText { get; } = $"{percent:0.#}%";
    [ObservableProperty] private string remarks = remarks;
}

/// <summary>Edits the term comments behind a class's report cards.</summary>
public sealed partial class RemarksDialogViewModel : DialogViewModel
{
    private readonly string _classSection;

    public RemarksDialogViewModel(IReadOnlyList<RemarkRow> rows, string classSection)
    {
        Rows = rows;
        _classSection = classSection;
    }

    public override string Title => "Report card remarks — " + _classSection;
    public override double DialogWidth => 760;
    public IReadOnlyList<RemarkRow> Rows { get; }

    [RelayCommand]
    private void Save() => Close(true);
}
