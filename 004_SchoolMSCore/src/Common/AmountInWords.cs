/*
 * Spells a Money amount in words with Indian grouping. Rupees splits paise into whole rupees and
 * remaining paise and spells each with Number. Number peels off crore, lakh, thousand and hundred
 * in turn.
 */
namespace SchoolMS.Core.Common;

/// <summary>Renders a sum of money in the Indian style: "Rupees One Lakh Fifty Nine Thousand and ... Only".</summary>
public static class AmountInWords
{
    private static readonly string[] Ones =
    [
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
        "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    ];

    private static readonly string[] Tens =
        ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    public static string Rupees(Money amount)
    {
        // The sign is set aside here and restored as "Minus" at the end, so the words are built
        // from the absolute value.
        var paise = Math.Abs(amount.Paise);
        var rupees = paise / 100;
        var paisa = paise % 100;

        var text = rupees == 0 ? "Zero" : Number(rupees);
        var result = $"Rupees {text}";
        if (paisa > 0) result += $" and {Number(paisa)} Paise";

        return (amount.Paise < 0 ? "Minus " : "") + result + " Only";
    }

    /// <summary>An Indian-system number: crore, lakh, thousand, hundred.</summary>
    public static string Number(long n)
    {
        if (n == 0) return "Zero";

        var parts = new List<string>();
        void Unit(long value, string unit)
        {
            if (value > 0) parts.Add(BelowHundred(value) + unit);
        }

        var crore = n / 10_000_000;
        // Crore recurses, so larger counts spell out fully: 1,500,000,000 gives "One Hundred Fifty
        // Crore".
        if (crore > 0) parts.Add(Number(crore) + " Crore");
        n %= 10_000_000;
        // Each group from lakh down is below a hundred, so BelowHundred covers it.
        Unit(n / 100_000, " Lakh");
        n %= 100_000;
        Unit(n / 1_000, " Thousand");
        n %= 1_000;
        Unit(n / 100, " Hundred");
        n %= 100;

        if (n > 0) parts.Add(BelowHundred(n));

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Forty-five gives Tens[4] plus Ones[5], "Forty Five".
    /// </summary>
    private static string BelowHundred(long n)
        => n < 20 ? Ones[n] : Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
}
