/*
 * Copies a fee head's fields into bound properties for editing, shows help text for the chosen
 * frequency, checks the name on save, and rebuilds a fee head from the edited values through
 * ToHead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Fees;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>Add or edit a fee head.</summary>
public sealed partial class FeeHeadDialogViewModel : DialogViewModel
{
    private readonly int _id;

    public FeeHeadDialogViewModel(FeeHead head)
    {
        // The id is never edited, so ToHead keeps the same identity; an id of 0 selects the Add
        // title.
        _id = head.Id;
        Name = head.Name;
        Frequency = head.Frequency;
        IsOptional = head.IsOptional;
        IsActive = head.IsActive;
    }

    public override string Title => _id == 0 ? "Add fee head" : "Edit fee head";
    /// <summary>
    /// Distinct drops repeats that Enum.GetValues returns when members share a numeric value.
    /// </summary>
    public FeeFrequency[] Frequencies { get; } = Enum.GetValues<FeeFrequency>().Distinct().ToArray();

    [ObservableProperty] private string _name;
    /// <summary>
    /// Changing Frequency also raises a change for FrequencyHelp, so the help text refreshes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FrequencyHelp))] private FeeFrequency _frequency;
    [ObservableProperty] private bool _isOptional;
    [ObservableProperty] private bool _isActive;

    public string FrequencyHelp => Frequency switch
    {
        FeeFrequency.Monthly => "Charged every month of the session (12 installments).",
        FeeFrequency.Quarterly => "Charged every 3 months (4 installments).",
        FeeFrequency.HalfYearly => "Charged twice a year.",
        FeeFrequency.Annual => "Charged once per session.",
        _ => "Charged once (e.g. admission fee). Usually marked optional and given to new admissions."
    };

    public FeeHead ToHead() => new()
    {
        Id = _id,
        Name = Name.Trim(),
        Frequency = Frequency,
        IsOptional = IsOptional,
        IsActive = IsActive,
    };

    [RelayCommand]
    private void Save()
    {
        // A blank or whitespace-only name sets the error and keeps the dialog open.
        if (string.IsNullOrWhiteSpace(Name)) { ErrorMessage = "Name is required."; return; }
        Close(true);
    }
}
