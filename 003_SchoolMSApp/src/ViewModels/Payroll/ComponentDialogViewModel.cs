/*
 * Edits one salary component in a dialog. The constructor copies the component's fields into
 * bindable properties, and Validate checks them when Save runs. ToComponent then builds a new
 * component from the edited values, keeping the original Id and IsBasic flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.Core;
using SchoolMS.Core.Payroll;

namespace SchoolMS.App.ViewModels.Payroll;

public sealed partial class ComponentDialogViewModel : SavingDialogViewModel
{
    private readonly SalaryComponent _component;
    /// <summary>
    /// Enum.GetValues lists every named member, so members that share a numeric value would appear
    /// more than once; Distinct keeps one entry per value for the picker.
    /// </summary>
    public ComponentKind[] Kinds { get; } = Enum.GetValues<ComponentKind>().Distinct().ToArray();
    public ComponentCalc[] Calcs { get; } = Enum.GetValues<ComponentCalc>().Distinct().ToArray();
    /// <summary>
    /// An Id of 0 marks a component that has not been saved yet.
    /// </summary>
    public override string Title => _component.Id == 0 ? "Add salary component" : "Edit " + _component.Name;
    public bool IsBasic => _component.IsBasic;

    [ObservableProperty] private string name = "";
    [ObservableProperty] private ComponentKind kind;
    [ObservableProperty] private ComponentCalc calc;
    [ObservableProperty] private string? capText;
    [ObservableProperty] private bool isActive;

    public ComponentDialogViewModel(SalaryComponent component)
    {
        _component = component;
        Name = component.Name;
        Kind = component.Kind;
        Calc = component.Calc;
        CapText = component.Cap is { } cap ? AmountParser.Format(cap) : "";
        IsActive = component.IsActive;
    }

    /// <summary>
    /// A cap text that does not parse, or that parses to zero paise or less, is stored as a null
    /// Cap. Entering 0 therefore means no monthly maximum.
    /// </summary>
    public SalaryComponent ToComponent() => new()
    {
        Id = _component.Id,
        Name = Name.Trim(),
        Kind = Kind,
        Calc = Calc,
        IsBasic = _component.IsBasic,
        IsActive = IsActive,
        Cap = AmountParser.TryParse(CapText, out var cap) && cap.Paise > 0 ? cap : null,
    };

    protected override string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) return "Enter a name.";
        if (!AmountParser.TryParse(CapText, out _))
            return "Enter the monthly maximum in rupees, or leave it empty.";
        if (Kind == ComponentKind.Earning && Calc == ComponentCalc.OfGross)
            return "An earning cannot be a percentage of gross.";
        return null;
    }
}
