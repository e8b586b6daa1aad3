using System.Globalization;
using System.Text.RegularExpressions;

namespace SchoolMS.Core.Common;

/// <summary>Presentation and validation helpers shared by every page.</summary>
public static partial class Formats
{
    public static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>A date as dd-MMM-yyyy, the way admission forms are filled.</summary>
    public const string Date = "dd-MMM-yyyy";

    public static string ToDisplay(this DateOnly date) => date.ToString(Date, Invariant);
    public static string ToDisplay(this DateOnly? date) => date?.ToString(Date, Invariant) ?? "";

    /// <summary>The last four digits of an Aadhaar number, separated the way cards are printed.</summary>
    public static string MaskAadhaar(string? aadhaar)
    {
        // Spaces and dashes are stripped first, so "1234 5678 9012" and "1234-5678-9012" both mask
        // to "XXXX-XXXX-9012"; any count but twelve digits gives blank.
        var digits = new string((aadhaar ?? "").Where(char.IsDigit).ToArray());
        return digits.Length == 12 ? $"XXXX-XXXX-{digits[8..]}" : "";
    }

    /// <summary>A ten-digit mobile number starting with 6, 7, 8 or 9.</summary>
    public static bool IsValidMobile(string? mobile)
        => !string.IsNullOrEmpty(mobile) && MobileRegex().IsMatch(mobile);

    /// <summary>Twelve digits, the first not zero or one.</summary>
    public static bool IsValidAadhaar(string? aadhaar)
        => !string.IsNullOrEmpty(aadhaar) && AadhaarRegex().IsMatch(aadhaar);

    /// <summary>Six digits, first not zero.</summary>
    public static bool IsValidPincode(string? pincode)
        => !string.IsNullOrEmpty(pincode) && PincodeRegex().IsMatch(pincode);

    /// <summary>
    /// Parse a date the way schools write one: dd-MM-yyyy, dd/MM/yyyy, "5 May 2021".
    /// Dates written as numbers are read day-first, the Indian convention.
    /// </summary>
    public static bool TryParseDate(string? text, out DateOnly date)
    {
        // Day-first patterns come before "yyyy-M-d"; single-digit day and month are accepted.
        // Two-digit years are expanded by the invariant calendar's two-digit-year rule.
        var formats = new[] { "d-M-yyyy", "d/M/yyyy", "d.M.yyyy", "yyyy-M-d", "d-MMM-yyyy", "d MMM yyyy", "d-M-yy", "d/M/yy" };
        return DateOnly.TryParseExact(text?.Trim(), formats, Invariant, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Anchored at both ends, so a leading +91 or 0, spaces or dashes make the number invalid.
    /// </summary>
    [GeneratedRegex(@"^[6-9]\d{9}$")]
    private static partial Regex MobileRegex();

    [GeneratedRegex(@"^[2-9]\d{11}$")]
    private static partial Regex AadhaarRegex();

    [GeneratedRegex(@"^[1-9]\d{5}$")]
    private static partial Regex PincodeRegex();
}
