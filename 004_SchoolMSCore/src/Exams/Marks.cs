using System.Globalization;

namespace SchoolMS.Core.Exams;

/// <summary>
/// Marks in tenths. 74.5 is 745; 74.55 does not exist. Integer arithmetic end to end — the whole
/// point of this type, since float means 37 + 37.8 = 74.800000000000011.
/// </summary>
public readonly record struct Marks(int Tenths) : IComparable<Marks>
{
    public static Marks Zero => new(0);
    public decimal Value => Tenths / 10m;

    /// <summary>
    /// Midpoint goes away from zero, so 74.55 becomes 745, i.e. 74.6.
    /// </summary>
    public static Marks FromDecimal(decimal value) => new((int)Math.Round(value * 10, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Parses a whole or one-place entry, e.g. "74", "74.5". A second decimal is rejected rather
    /// than rounded — 33.25 stops the data entry, it does not quietly become 33.2 or 33.3.
    /// </summary>
    public static bool TryParse(string text, out Marks marks)
    {
        marks = Zero;
        // Negative marks and text that is not a number fail, and marks stays at Zero.
        if (!decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value < 0)
            return false;
        // Comparing with the value rounded to one place is what turns away 33.25; trailing zeros
        // such as 74.50 still pass.
        if (decimal.Round(value, 1) != value) return false;
        marks = FromDecimal(value);
        return true;
    }

    /// <summary>
    /// Integer addition, so 370 + 378 is exactly 748, which is 74.8.
    /// </summary>
    public static Marks operator +(Marks a, Marks b) => new(a.Tenths + b.Tenths);
    public static bool operator <(Marks a, Marks b) => a.Tenths < b.Tenths;
    public static bool operator >(Marks a, Marks b) => a.Tenths > b.Tenths;
    public static bool operator <=(Marks a, Marks b) => a.Tenths <= b.Tenths;
    public static bool operator >=(Marks a, Marks b) => a.Tenths >= b.Tenths;
    public int CompareTo(Marks other) => Tenths.CompareTo(other.Tenths);

    /// <summary>
    /// "0.#" prints 74 for 740 and 74.5 for 745, with no trailing ".0".
    /// </summary>
    public override string ToString() => Value.ToString("0.#", CultureInfo.InvariantCulture);
}

/// <summary>
/// One student's entry on one paper. Absent counts as nought.
/// </summary>
public sealed record MarkEntry(Marks? Obtained, bool IsAbsent)
{
    /// <summary>What this counts as in the total and the percentage: absent is nought.</summary>
    public Marks Counted => IsAbsent ? Marks.Zero : Obtained ?? Marks.Zero;

    /// <summary>What the card prints in the marks column.</summary>
    public string Display => IsAbsent ? "AB" : Obtained?.ToString() ?? "";
}
