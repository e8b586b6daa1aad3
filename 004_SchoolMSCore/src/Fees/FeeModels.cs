using System;
using System.Collections.Generic;

namespace SchoolMS.Core.Fees;

public static class FeeText
{
    /// <summary>
    /// Readable label for a frequency, for display only.
    /// </summary>
    public static string Describe(this FeeFrequency frequency) => frequency switch
    {
        FeeFrequency.OneTime => "One-time",
        FeeFrequency.Monthly => "Monthly",
        FeeFrequency.Quarterly => "Quarterly",
        FeeFrequency.HalfYearly => "Half-yearly",
        FeeFrequency.Yearly => "Yearly",
        _ => frequency.ToString(),
    };

    public static string Describe(this PaymentMode mode) => mode switch
    {
        PaymentMode.Upi => "UPI",
        PaymentMode.BankTransfer => "Bank transfer",
        _ => mode.ToString(),
    };
}

/// <summary>One kind of fee the school levies.</summary>
public sealed class FeeHead
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public FeeFrequency Frequency { get; set; }

    /// <summary>An optional head is charged only when assigned to the student.</summary>
    public bool IsOptional { get; set; }

    public bool IsActive { get; set; } = true;
    public int DisplayOrder { get; set; }

    public override string ToString() => Name;
}

/// <summary>The charge for a head within a class.</summary>
public sealed record FeeStructureEntry(int ClassId, int FeeHeadId, Money Amount);

/// <summary>The slice of a charge that is waived, such as a scholarship.</summary>
public sealed record Concession(int FeeHeadId, ConcessionKind Kind, long Value, string Reason)
{
    /// <summary>What the concession amounts to against a gross charge.</summary>
    public Money Apply(Money gross)
    {
        // Percent is clamped to 0..100 and rounded half away from zero on paise, so 12% of 1,005
        // paise gives 120.6, which rounds to 121 paise; any other kind is a flat paise amount,
        // with negatives treated as zero.
        var off = Kind switch
        {
            ConcessionKind.Percent => new Money((long)Math.Round(
                (decimal)(gross.Paise * Math.Clamp(Value, 0L, 100L)) / 100m,
                MidpointRounding.AwayFromZero)),
            _ => new Money(Math.Max(0L, Value)),
        };
        // The waiver never exceeds the gross charge, so Net in InstallmentDue stays at or above
        // zero.
        return off > gross ? gross : off;
    }

    /// <summary>
    /// Percent shows the raw Value even when Apply clamps it, so 150% is displayed while 100% is
    /// applied.
    /// </summary>
    public string Describe() => Kind == ConcessionKind.Percent ? $"{Value}%" : new Money(Value).ToString();
}

/// <summary>How late an instalment is charged.</summary>
public sealed record FinePolicy(FineType Type, Money Amount, Money MaxPerPeriod, int GraceDays = 0)
{
    /// <summary>
    /// Shared instance for heads that charge no late fine; zero amount, zero cap and no grace days.
    /// </summary>
    public static FinePolicy None { get; } = new(FineType.None, Money.Zero, Money.Zero);
}

/// <summary>One billing period a head is charged in.</summary>
public sealed record FeePeriod(string Key, string Label, DateOnly DueDate);

/// <summary>One instalment the ledger owes.</summary>
public sealed record InstallmentDue(
    int FeeHeadId,
    string FeeHeadName,
    int HeadOrder,
    FeePeriod Period,
    Money Gross,
    Money Concession,
    Money Paid)
{
    public Money Net => Gross - Concession;
    /// <summary>
    /// Overpayment does not produce a negative balance; anything paid beyond Net is ignored here.
    /// </summary>
    public Money Balance => Paid >= Net ? Money.Zero : Net - Paid;
    public bool IsPaid => Balance == Money.Zero;
    /// <summary>
    /// An instalment is overdue only from the day after its due date, and a paid one never is.
    /// </summary>
    public bool IsOverdue(DateOnly asOf) => !IsPaid && asOf > Period.DueDate;
}

/// <summary>
/// Everything the ledger engines need about one student, handed over as plain data.
/// </summary>
public sealed class StudentFeeContext
{
    public required DateOnly SessionStart { get; init; }
    public required DateOnly SessionEnd { get; init; }
    public required int DueDay { get; init; }

    /// <summary>The heads on offer in the session.</summary>
    public required IReadOnlyList<FeeHead> Heads { get; init; }

    /// <summary>The amounts for the student's class and session.</summary>
    public required IReadOnlyDictionary<int, Money> ClassAmounts { get; init; }

    /// <summary>The optional heads assigned to this student in this session.</summary>
    public required IReadOnlySet<int> AssignedOptionalHeads { get; init; }

    /// <summary>fee head id → concession.</summary>
    public required IReadOnlyDictionary<int, Concession> Concessions { get; init; }

    /// <summary>(fee head id, period key) → amount paid.</summary>
    public required IReadOnlyDictionary<(int FeeHeadId, string PeriodKey), Money> Paid { get; init; }
}

/// <summary>One slice of a payment, for the receipt.</summary>
public sealed record ReceiptLine(
    int FeeHeadId,
    string FeeHeadName,
    string PeriodKey,
    string PeriodLabel,
    Money Amount);
