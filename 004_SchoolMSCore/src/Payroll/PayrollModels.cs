using SchoolMS.Core.Audit;
using SchoolMS.Core.Text;

namespace SchoolMS.Core.Payroll;

/// <summary>A salary component: what it is, how it's computed, whether it hits basic.</summary>
public sealed class SalaryComponent
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public ComponentKind Kind { get; set; }
    public ComponentCalc Calc { get; set; }
    public Money? Cap { get; set; }
    public bool IsBasic { get; set; }
    public bool IsActive { get; set; } = true;
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Any Calc other than Fixed counts as a percent, so a new enum value is treated as percent
    /// unless this changes.
    /// </summary>
    public bool IsPercent => Calc != ComponentCalc.Fixed;
    public string Description => Describe();

    public override string ToString() => Name;               // combo-friendly

    public string Describe()
    {
        // Fixed and any unlisted Calc fall through to the amount label; only earnings are shown as
        // prorated.
        var basis = Calc switch
        {
            ComponentCalc.PercentOfBasic => "% of basic",
            ComponentCalc.PercentOfGross => "% of gross",
            _ => Kind == ComponentKind.Earning ? "Amount (prorated)" : "Amount"
        };
        // A null Cap adds nothing, giving just the basis, e.g. "% of basic".
        var cap = Cap is { } c ? $", max {c}" : "";
        return $"{basis}{cap}";
    }
}

/// <summary>One component line of an assigned structure, already defaulted from the component.</summary>
public sealed record StructureLine(
    int ComponentId, string Name, ComponentKind Kind, ComponentCalc Calc,
    Money? Cap, bool IsBasic, long Value)
{
    /// <summary>Basis points for percent components (1500 = 15.00%).</summary>
    public decimal Percent => Value / 100m;

    /// <summary>Amount line — paise.</summary>
    public Money Amount => new(Value);
}

/// <summary>One line of a computed slip — the gross earnings / total deductions breakdown.</summary>
public sealed record PayLine(string Name, ComponentKind Kind, Money Amount);

/// <summary>Inputs to a slip computation.</summary>
public sealed class SlipInput
{
    public required IReadOnlyList<StructureLine> Structure { get; init; }
    /// <summary>
    /// This is required because DaysInMonth is the day count the month is measured against.
    /// </summary>
    public required int DaysInMonth { get; init; }
    /// <summary>
    /// This is a decimal, so fractional days such as 0.5 can be entered.
    /// </summary>
    public decimal LopDays { get; init; }
    public Money OtherEarnings { get; init; }
    public Money OtherDeductions { get; init; }
    public Money AdvanceRecovery { get; init; }
}
