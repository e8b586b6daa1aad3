using SchoolMS.Core;
using SchoolMS.Core.Certificates;
using SchoolMS.Core.Common;

namespace SchoolMS.Tests.Core;

public class WordsTests
{
    [Fact]
    public void Amounts_read_in_the_indian_system_with_paise_and_sign()
    {
        // 15,920,550 paise is 1,59,205.50 rupees, with no "and" inside the rupee part.
        Assert.Equal("Rupees One Lakh Fifty Nine Thousand Two Hundred Five and Fifty Paise Only", AmountInWords.Rupees(new Money(15_920_550)));
        // Under a rupee reads as Zero rupees.
        Assert.Equal("Rupees Zero and Five Paise Only", AmountInWords.Rupees(new Money(5)));
        // The sign comes first, and a zero paise part is left out.
        Assert.Equal("Minus Rupees Twelve Only", AmountInWords.Rupees(new Money(-1_200)));
        // Crore is the top unit, so 10^9 is a hundred crore.
        Assert.Equal("One Hundred Crore", AmountInWords.Number(1_000_000_000));
    }

    [Fact]
    public void Dates_read_as_ordinal_day_month_and_cardinal_year()
        => Assert.Equal("Thirty First May Two Thousand Twelve", DateInWords.Format(new DateOnly(2012, 5, 31)));

    [Fact]
    public void Certificate_wording_follows_the_stored_gender_and_never_guesses()
    {
        Assert.Equal(("son", "his"), (CertificateWording.Relation("Male"), CertificateWording.Possessive("Male")));
        Assert.Equal(("daughter", "her"), (CertificateWording.Relation("Female"), CertificateWording.Possessive("Female")));
        // A missing or other gender gives neutral wording.
        Assert.Equal(("ward", "their"), (CertificateWording.Relation(""), CertificateWording.Possessive("Other")));
    }

    [Fact]
    public void Certificate_fee_items_round_trip_and_bad_lines_drop()
    {
        // Tab separates name from amount, so a tab inside a name becomes a space.
        var text = CertificateFields.EncodeFeeItems([("Tuition\tfee", new Money(150_050)), ("Bus", new Money(10))]);
        // Lines with no tab or an unreadable amount are dropped.
        Assert.Equal([("Tuition fee", new Money(150_050)), ("Bus", new Money(10))], CertificateFields.DecodeFeeItems(text + "\nbroken\nx\tnope"));
        // Certificate numbers pad to four digits.
        Assert.Equal("TC/0007", CertificateTypes.FormatNumber(CertificateType.TransferCertificate, 7));
        Assert.Equal(4, CertificateTypes.All.Length);
        // An unknown type has no fields.
        Assert.Empty(CertificateFields.For((CertificateType)99));
    }
}
