namespace SchoolMS.Core.Payroll;

/// <summary>Whether a salary component is added to or taken from pay. (Part 5.16.2)</summary>
public enum ComponentKind { Earning, Deduction, Allowance = Earning }

/// <summary>How a salary component is worked out. (Part 5.16.1 — Tally's "Calculation Type".)</summary>
public enum ComponentCalc
{
    /// <summary>A flat amount per month.</summary>
    Fixed,
    /// <summary>A share of the basic (e.g. HRA 20% of Basic).</summary>
    PercentOfBasic,
    /// <summary>A share of the month's total earnings (e.g. profession tax on gross).</summary>
    PercentOfGross,
    Amount = Fixed, FixedAmount = Fixed, OfBasic = PercentOfBasic, OfGross = PercentOfGross,
}

/// <summary>Bank, cash or cheque; stored by name. (Part 5.16.3)</summary>
public enum SalaryPaymentMode { Bank, Cash, Cheque, BankTransfer = Bank }

/// <summary>A payroll month's state. (Part 5.16.5)</summary>
public enum PayrollStatus { Draft, Finalized, Paid }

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

/// <summary>The result of working a staff's pay for one month.</summary>
/// <param name="PaidDays">Days of month minus LOP.</param>
public sealed record SlipResult(
    IReadOnlyList<PayLine> Earnings,
    IReadOnlyList<PayLine> Deductions,
    Money Gross,
    Money TotalDeductions,
    Money Net,
    decimal PaidDays);

/// <summary>
/// Pure pay calculator — no database, no UI.
/// </summary>
public static class PayrollCalculator
{
    public const string OtherEarningsName = "Other earnings";
    public const string OtherDeductionsName = "Other deductions";
    public const string AdvanceName = "Advance recovery";

    /// <summary>Works the month: LOP-prorated earnings, the deductions off each, and net pay.</summary>
    public static SlipResult Calculate(SlipInput input)
    {
        // A zero month would divide by zero in the proration factor below.
        if (input.DaysInMonth <= 0)
            throw new ArgumentException("Days in month must be positive.", nameof(input));

        // Clamping keeps the factor between 0 and 1, so LOP beyond the month never makes pay
        // negative.
        var lop = Math.Clamp(input.LopDays, 0m, input.DaysInMonth);
        var attendedDays = input.DaysInMonth - lop;
        // Proration is by CALENDAR days, not working days.
        var factor = attendedDays / input.DaysInMonth;

        var basicLine = input.Structure.FirstOrDefault(l => l.IsBasic);
        // Without a basic line every percent-of-basic component works to zero. Example: 30,000
        // basic, 3 LOP in a 30-day month gives 27,000.
        var basic = basicLine is null ? Money.Zero : Round(basicLine.Amount.Rupees * factor);

        var earnings = new List<PayLine>();
        foreach (var l in input.Structure.Where(l => l.Kind == ComponentKind.Earning))
        {
            // The basic line reuses the prorated basic so it is not prorated twice, and
            // percent-of-basic earnings follow it without their own proration.
            var worked = l.IsBasic ? basic : l.Calc switch
            {
                ComponentCalc.Fixed => Round(l.Amount.Rupees * factor),
                ComponentCalc.PercentOfBasic => Round(basic.Rupees * l.Percent / 100),
                _ => throw new InvalidOperationException($"{l.Name}: an earning cannot be a percentage of gross."),
            };
            // The cap applies after proration, so a capped earning is only cut once the worked
            // amount exceeds it.
            if (worked.Paise > 0) earnings.Add(new PayLine(l.Name, ComponentKind.Earning, Capped(worked, l.Cap)));
        }
        if (input.OtherEarnings.Paise > 0)
            earnings.Add(new PayLine(OtherEarningsName, ComponentKind.Earning, input.OtherEarnings));

        // Gross is summed after the caps and the other-earnings line, so percent-of-gross
        // deductions see the same figure the slip prints.
        var gross = Sum(earnings);   // percentage-of-gross deductions run on the WORKED gross

        var deductions = new List<PayLine>();
        foreach (var l in input.Structure.Where(l => l.Kind == ComponentKind.Deduction))
        {
            // Fixed deductions are not prorated for LOP, unlike fixed earnings. Example: 200 at 2%
            // of a 25,000 gross is 500, then capped.
            Money amount = l.Calc switch
            {
                ComponentCalc.Fixed => l.Amount,
                ComponentCalc.PercentOfBasic => Round(basic.Rupees * l.Percent / 100),
                _ => Round(gross.Rupees * l.Percent / 100),
            };
            amount = Capped(amount, l.Cap);
            // Zero lines are dropped, so a deduction capped at zero never appears on the slip.
            if (amount.Paise > 0) deductions.Add(new PayLine(l.Name, ComponentKind.Deduction, amount));
        }
        if (input.OtherDeductions.Paise > 0)
            deductions.Add(new PayLine(OtherDeductionsName, ComponentKind.Deduction, input.OtherDeductions));
        if (input.AdvanceRecovery.Paise > 0)
            deductions.Add(new PayLine(AdvanceName, ComponentKind.Deduction, input.AdvanceRecovery));

        var totalDeductions = Sum(deductions);
        // Net is not floored, so deductions and advance recovery larger than gross give a negative
        // net.
        return new SlipResult(earnings, deductions, gross, totalDeductions, gross - totalDeductions, attendedDays);
    }

    /// <summary>Loss of pay, in days, from an attendance month's Absentee and Half Day counts.</summary>
    public static decimal LopFromAttendance(int absent, int halfDays) => absent + halfDays * 0.5m;

    /// <summary>Whole days of a month falling outside a joining–leaving span. (M4)</summary>
    public static int DaysOutsideService(int year, int month, DateOnly joined, DateOnly? left)
    {
        // Days before joining or after leaving count as outside. Example: joining on the 11th of a
        // 30-day month gives 10.
        var first = new DateOnly(year, month, 1);
        var last = first.AddMonths(1).AddDays(-1);
        var from = joined > first ? joined : first;
        var to = left is { } l && l < last ? l : last;
        // A span lying wholly outside the month counts every day of it as outside.
        var worked = to < from ? 0 : to.DayNumber - from.DayNumber + 1;
        return DateTime.DaysInMonth(year, month) - worked;
    }

    /// <summary>Half-up to whole rupees.</summary>
    private static Money Round(decimal rupees) => Money.FromRupees(Math.Round(rupees, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// A null cap leaves the amount unchanged; a cap only lowers it.
    /// </summary>
    private static Money Capped(Money amount, Money? cap) => cap is { } c && amount > c ? c : amount;

    private static Money Sum(IEnumerable<PayLine> lines) => lines.Aggregate(Money.Zero, (s, l) => s + l.Amount);
}
