using SchoolMS.Core;
using SchoolMS.Core.Common;

namespace SchoolMS.Tests.Core;

public class MoneyFormatsTests
{
    [Fact]
    public void Money_keeps_paise_refuses_fractions_and_prints_lakh_grouping()
    {
        // Money counts whole paise: 12.34 is 1,234.
        Assert.Equal(new Money(1_234), Money.FromRupees(12.34m));
        // A third decimal place throws rather than rounding.
        Assert.Throws<ArgumentException>(() => Money.FromRupees(12.345m));
        // Addition is checked, so overflow throws instead of wrapping.
        Assert.Throws<OverflowException>(() => new Money(long.MaxValue) + new Money(1));
        Assert.Equal("₹12,345.67", new Money(1_234_567).ToString());
        // 10,000,000,000 paise is ten crore rupees, with pairs after the last three digits.
        Assert.Equal("₹10,00,00,000.00", new Money(10_000_000_000).ToString());
    }

    [Fact]
    public void Formats_validate_indian_numbers_and_parse_day_first_dates()
    {
        Assert.True(Formats.IsValidMobile("9876543210"));
        // A country-code prefix is refused; only the bare ten digits pass.
        Assert.False(Formats.IsValidMobile("+919876543210"));
        Assert.True(Formats.IsValidAadhaar("234567890123"));
        Assert.False(Formats.IsValidAadhaar("123456789012"));
        Assert.True(Formats.IsValidPincode("110001"));
        Assert.False(Formats.IsValidPincode("011001"));
        // Spaces are ignored and only the last four digits show.
        Assert.Equal("XXXX-XXXX-9012", Formats.MaskAadhaar("2345 5678 9012"));
        // Input that isn't a full number masks to an empty string.
        Assert.Equal("", Formats.MaskAadhaar("12345"));

        // Day first: 05/04 is 5 April.
        Assert.True(Formats.TryParseDate("05/04/2021", out var d));
        Assert.Equal(new DateOnly(2021, 4, 5), d);
        Assert.True(Formats.TryParseDate("5 May 2021", out d));
        Assert.Equal("05-May-2021", d.ToDisplay());
        Assert.False(Formats.TryParseDate("2021/13/40", out _));
    }
}
