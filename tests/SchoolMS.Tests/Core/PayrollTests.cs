using SchoolMS.Core;
using SchoolMS.Core.Payroll;

namespace SchoolMS.Tests.Core;

public class PayrollTests
{
    /// <summary>
    /// Percent values are hundredths of a percent, so 2_000 is 20%. Fixed values and caps are
    /// paise.
    /// </summary>
    private static StructureLine Line(string name, ComponentKind kind, ComponentCalc calc, long value, bool basic = false, long? cap = null)
        => new(0, name, kind, calc, cap is { } c ? new Money(c) : null, basic, value);

    private static readonly StructureLine[] Structure =
    [
        Line("Basic", ComponentKind.Earning, ComponentCalc.Fixed, 3_000_000, basic: true),
        Line("HRA", ComponentKind.Earning, ComponentCalc.PercentOfBasic, 2_000),
        Line("Conveyance", ComponentKind.Earning, ComponentCalc.Fixed, 300_000, cap: 250_000),
        Line("PF", ComponentKind.Deduction, ComponentCalc.PercentOfBasic, 1_200, cap: 180_000),
        Line("Prof. tax", ComponentKind.Deduction, ComponentCalc.PercentOfGross, 100),
        Line("Welfare", ComponentKind.Deduction, ComponentCalc.Fixed, 20_000),
    ];

    [Fact]
    public void Loss_of_pay_prorates_earnings_then_percent_components_and_caps_apply()
    {
        // Three loss-of-pay days in 30 leave 27/30 of each prorated earning.
        var slip = PayrollCalculator.Calculate(new SlipInput
        {
            Structure = Structure, DaysInMonth = 30, LopDays = 3, AdvanceRecovery = new Money(100_000),
        });

        // Basic 30,000 → 27,000; HRA 20% of worked basic; conveyance 2,700 capped at 2,500.
        Assert.Equal([2_700_000, 540_000, 250_000], slip.Earnings.Select(l => l.Amount.Paise));
        // 27,000 + 5,400 + 2,500 = 34,900.00.
        Assert.Equal(new Money(3_490_000), slip.Gross);
        // PF 12% of 27,000 = 3,240 capped at 1,800; tax 1% of gross = 349; welfare not prorated.
        Assert.Equal([180_000, 34_900, 20_000, 100_000], slip.Deductions.Select(l => l.Amount.Paise));
        // Advance recovery is appended as the last deduction.
        Assert.Equal(PayrollCalculator.AdvanceName, slip.Deductions[^1].Name);
        Assert.Equal(slip.Gross - slip.TotalDeductions, slip.Net);
        Assert.Equal(27m, slip.PaidDays);
    }

    [Fact]
    public void Loss_of_pay_is_clamped_and_bad_inputs_are_refused()
    {
        // Forty loss-of-pay days clamp to the whole month. Zero earnings drop out, and only the
        // fixed welfare remains, so net goes negative.
        var all = PayrollCalculator.Calculate(new SlipInput { Structure = Structure, DaysInMonth = 30, LopDays = 40 });
        Assert.Empty(all.Earnings);
        Assert.Equal(new Money(-20_000), all.Net);

        // Zero days in the month is refused before any division.
        Assert.Throws<ArgumentException>(() => PayrollCalculator.Calculate(new SlipInput { Structure = Structure, DaysInMonth = 0 }));
        // An earning cannot be a percent of gross, because gross is the sum of earnings.
        Assert.Throws<InvalidOperationException>(() => PayrollCalculator.Calculate(new SlipInput
        {
            Structure = [Line("Bonus", ComponentKind.Earning, ComponentCalc.PercentOfGross, 500)], DaysInMonth = 30,
        }));
    }

    [Fact]
    public void Attendance_and_service_dates_give_loss_of_pay_days()
    {
        // Three absences and one half day make 3.5 days.
        Assert.Equal(3.5m, PayrollCalculator.LopFromAttendance(3, 1));
        // Joining on 11 June leaves 1–10 June, ten days, outside service.
        Assert.Equal(10, PayrollCalculator.DaysOutsideService(2026, 6, new DateOnly(2026, 6, 11), null));
        // Leaving on 10 June leaves the last 20 days outside service.
        Assert.Equal(20, PayrollCalculator.DaysOutsideService(2026, 6, new DateOnly(2020, 1, 1), new DateOnly(2026, 6, 10)));
        // Joining after the month puts all 30 days outside service.
        Assert.Equal(30, PayrollCalculator.DaysOutsideService(2026, 6, new DateOnly(2026, 7, 1), null));
        Assert.Equal("May 2026", PayMonth.Display(PayMonth.Key(2026, 5)));
    }
}
