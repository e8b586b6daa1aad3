using SchoolMS.Core;
using SchoolMS.Core.Fees;

namespace SchoolMS.Tests.Core;

public class FeeTests
{
    /// <summary>
    /// Every context covers April 2026 to March 2027.
    /// </summary>
    private static readonly DateOnly Start = new(2026, 4, 1), End = new(2027, 3, 31);

    /// <summary>
    /// Amounts are paise: tuition 1,000.00 a month, optional transport 600.00 a quarter, annual
    /// 5,000.00, due on the 10th.
    /// </summary>
    private static StudentFeeContext Context(
        IReadOnlyDictionary<int, Concession>? concessions = null,
        IReadOnlyDictionary<(int, string), Money>? paid = null,
        IReadOnlySet<int>? optional = null) => new()
    {
        SessionStart = Start,
        SessionEnd = End,
        DueDay = 10,
        Heads =
        [
            new FeeHead { Id = 1, Name = "Tuition", Frequency = FeeFrequency.Monthly, DisplayOrder = 1 },
            new FeeHead { Id = 2, Name = "Transport", Frequency = FeeFrequency.Quarterly, IsOptional = true, DisplayOrder = 2 },
            new FeeHead { Id = 3, Name = "Annual", Frequency = FeeFrequency.Annual, DisplayOrder = 3 },
        ],
        ClassAmounts = new Dictionary<int, Money> { [1] = new(100_000), [2] = new(60_000), [3] = new(500_000) },
        AssignedOptionalHeads = optional ?? new HashSet<int>(),
        Concessions = concessions ?? new Dictionary<int, Concession>(),
        Paid = paid ?? new Dictionary<(int, string), Money>(),
    };

    [Fact]
    public void Schedule_breaks_a_session_into_periods_due_on_the_due_day()
    {
        // A due day of 31 is cut to the month's length: 30 April, 28 February 2027.
        var monthly = FeeSchedule.GetPeriods(FeeFrequency.Monthly, Start, End, 31);
        Assert.Equal(12, monthly.Count);
        Assert.Equal(("2026-04", new DateOnly(2026, 4, 30)), (monthly[0].Key, monthly[0].DueDate));
        Assert.Equal(new DateOnly(2027, 2, 28), monthly[10].DueDate);

        // A session ending in January still gives four quarters, and the last is clipped to
        // January only.
        var quarters = FeeSchedule.GetPeriods(FeeFrequency.Quarterly, Start, new DateOnly(2027, 1, 31), 10);
        Assert.Equal(["Q1", "Q2", "Q3", "Q4"], quarters.Select(p => p.Key));
        Assert.Equal("Q4 (Jan–Jan)", quarters[3].Label);

        Assert.Equal("Y", Assert.Single(FeeSchedule.GetPeriods(FeeFrequency.Yearly, Start, End, 10)).Key);
        Assert.Equal(["H1", "H2"], FeeSchedule.GetPeriods(FeeFrequency.Term, Start, End, 10).Select(p => p.Key));
        Assert.Equal("ONCE", Assert.Single(FeeSchedule.GetPeriods(FeeFrequency.OneTime, Start, End, 10)).Key);
        // An end before the start gives no periods rather than an error.
        Assert.Empty(FeeSchedule.GetPeriods(FeeFrequency.Monthly, End, Start, 10));
    }

    [Fact]
    public void Dues_skip_unassigned_optional_heads_and_net_out_concessions_and_payments()
    {
        // A 25% concession on tuition leaves 750.00 a month, which the April payment clears
        // exactly.
        var dues = FeeCalculator.ComputeDues(Context(
            concessions: new Dictionary<int, Concession> { [1] = new(1, ConcessionKind.Percentage, 25, "Sibling") },
            paid: new Dictionary<(int, string), Money> { [(1, "2026-04")] = new(75_000), [(9, "2026-05")] = new(1_000) }));

        // Transport is optional and not assigned, so it has no dues.
        Assert.DoesNotContain(dues, d => d.FeeHeadId == 2);
        // Twelve tuition months, one annual due, and a row for the payment against head 9.
        Assert.Equal(12 + 1 + 1, dues.Count);
        var april = dues.Single(d => d.FeeHeadId == 1 && d.Period.Key == "2026-04");
        Assert.Equal((new Money(25_000), true), (april.Concession, april.IsPaid));
        // A payment against a head not in Heads still shows as a row, with zero balance.
        var orphan = dues.Single(d => d.FeeHeadId == 9);
        Assert.Equal(("Removed fee head", Money.Zero), (orphan.FeeHeadName, orphan.Balance));
        // 11 unpaid months of 750.00 and the annual 5,000.00.
        Assert.Equal(new Money(11 * 75_000 + 500_000), FeeCalculator.TotalBalance(dues));
        // On 11 May the annual fee and May's 750.00 are past due, and April is paid.
        Assert.Equal(new Money(500_000 + 75_000), FeeCalculator.OverdueBalance(dues, new DateOnly(2026, 5, 11)));

        var withTransport = FeeCalculator.ComputeDues(Context(optional: new HashSet<int> { 2 }));
        Assert.Equal(4, withTransport.Count(d => d.FeeHeadId == 2));
    }

    [Fact]
    public void Concessions_clamp_percent_round_half_up_and_never_exceed_the_charge()
    {
        // 12% of 1,005 paise is 120.6, which rounds to 121.
        Assert.Equal(new Money(121), new Concession(1, ConcessionKind.Percent, 12, "").Apply(new Money(1_005)));
        // A percentage above 100 removes the whole charge, while Describe still shows the stored
        // 150%.
        Assert.Equal(new Money(1_000), new Concession(1, ConcessionKind.Percent, 150, "").Apply(new Money(1_000)));
        Assert.Equal(new Money(500), new Concession(1, ConcessionKind.FlatPerInstallment, 5_000, "").Apply(new Money(500)));
        // A negative flat concession gives nothing off rather than adding to the charge.
        Assert.Equal(Money.Zero, new Concession(1, ConcessionKind.FlatPerInstallment, -5, "").Apply(new Money(500)));
        Assert.Equal("150%", new Concession(1, ConcessionKind.Percent, 150, "").Describe());
    }

    [Fact]
    public void Fines_count_late_periods_once_after_grace_and_respect_the_cap()
    {
        var period = new FeePeriod("2026-04", "Apr 2026", new DateOnly(2026, 4, 10));
        var two = new[]
        {
            new InstallmentDue(1, "Tuition", 1, period, new Money(1_000), Money.Zero, Money.Zero),
            new InstallmentDue(2, "Lab", 2, period, new Money(1_000), Money.Zero, Money.Zero),
        };
        // Paid ten days after the 10 April due date.
        var paidOn = new DateOnly(2026, 4, 20);

        // Both installments share one period, so the fixed fine is charged once, 50.00 and not
        // 100.00.
        Assert.Equal(new Money(5_000), FeeCalculator.SuggestFine(new FinePolicy(FineType.FixedPerPeriod, new Money(5_000), Money.Zero), two, paidOn));
        // Ten days late, less five days' grace, at 1.00 a day.
        Assert.Equal(new Money(500), FeeCalculator.SuggestFine(new FinePolicy(FineType.PerDayLate, new Money(100), Money.Zero, 5), two, paidOn));
        // With no grace, ten days at 1.00 is 10.00, cut to the 3.00 cap. A zero cap means no cap.
        Assert.Equal(new Money(300), FeeCalculator.SuggestFine(new FinePolicy(FineType.PerDayLate, new Money(100), new Money(300)), two, paidOn));
        // A grace of ten days covers the whole delay.
        Assert.Equal(Money.Zero, FeeCalculator.SuggestFine(new FinePolicy(FineType.PerDayLate, new Money(100), Money.Zero, 10), two, paidOn));
        Assert.Equal(Money.Zero, FeeCalculator.SuggestFine(FinePolicy.None, two, paidOn));
    }

    [Fact]
    public void A_receipt_totals_lines_plus_fine_less_discount_and_numbers_with_its_prefix()
    {
        var receipt = new NewReceipt
        {
            StudentId = 1, SessionId = 1, Date = new DateOnly(2026, 4, 1), Mode = PaymentMode.NetBanking,
            Fine = new Money(5_000), Discount = new Money(10_000),
            Lines = [new ReceiptLine(1, "Tuition", "2026-04", "Apr 2026", new Money(150_000))],
        };
        // 1,500.00 plus 50.00 fine less 100.00 discount is 1,450.00.
        Assert.Equal(new Money(145_000), receipt.Total);
        // The number is zero-padded to six digits after the prefix.
        Assert.Equal("BR/000142", new Receipt { ReceiptNo = 142 }.Number("BR/"));
        Assert.Equal("Bank transfer", receipt.Mode.Describe());
    }
}
