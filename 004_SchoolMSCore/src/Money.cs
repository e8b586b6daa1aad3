/*
 * Amounts are held as a whole count of paise in a long. Rupee values are accepted only when they
 * convert exactly to paise. Sums, differences and comparisons all work on the paise count, and
 * display converts back to rupees.
 */
using System.Globalization;

namespace SchoolMS.Core;

/// <summary>
/// Fees and salaries are always money.
/// Storing a decimal invites rounding bugs — this stores *paise* instead.
/// </summary>
public readonly record struct Money(long Paise) : IComparable<Money>
{
    public static Money Zero => new(0);
    public decimal Rupees => Paise / 100m;

    public static Money FromRupees(decimal rupees)
    {
        // For example, 12.345 rupees becomes 1234.5 paise, which is fractional, so it is rejected;
        // 12.34 becomes exactly 1234.
        var paise = rupees * 100m;
        if (paise != decimal.Truncate(paise))
            throw new ArgumentException("Amount cannot have more than two decimal places.", nameof(rupees));
        return new Money((long)paise);
    }

    /// <summary>
    /// Because the addition is checked, an overflowing sum throws OverflowException instead of
    /// wrapping to a negative amount.
    /// </summary>
    public static Money operator +(Money a, Money b) => new(checked(a.Paise + b.Paise));
    public static Money operator -(Money a, Money b) => new(checked(a.Paise - b.Paise));
    public static bool operator <(Money a, Money b) => a.Paise < b.Paise;
    public static bool operator >(Money a, Money b) => a.Paise > b.Paise;
    public static bool operator <=(Money a, Money b) => a.Paise <= b.Paise;
    public static bool operator >=(Money a, Money b) => a.Paise >= b.Paise;
    public int CompareTo(Money other) => Paise.CompareTo(other.Paise);

    // Indian digit grouping — lakhs and crores.
    private static readonly CultureInfo IndianCulture = CultureInfo.GetCultureInfo("en-IN");
    /// <summary>
    /// For example, 12345678 paise is 123456.78 rupees and shows as "₹1,23,456.78".
    /// </summary>
    public override string ToString() => "₹" + Rupees.ToString("N2", IndianCulture);
}
