using SchoolMS.Core.Academic;

namespace SchoolMS.Tests.Core;

public class AcademicTests
{
    [Fact]
    public void A_suggested_session_is_the_april_to_march_year_a_date_falls_in()
    {
        Assert.Equal(("2026-27", new DateOnly(2026, 4, 1), new DateOnly(2027, 3, 31)), AcademicSession.SuggestFor(new DateOnly(2026, 4, 1)));
        // 31 March still belongs to the session that began the April before.
        Assert.Equal(("2025-26", new DateOnly(2025, 4, 1), new DateOnly(2026, 3, 31)), AcademicSession.SuggestFor(new DateOnly(2026, 3, 31)));
        // The second part of the name is the next year's last two digits, so 2100 gives "00".
        Assert.Equal("2099-00", AcademicSession.SuggestFor(new DateOnly(2099, 12, 1)).Name);
    }
}
