namespace SchoolMS.Core.Fees;

/// <summary>
/// How a fee head's year is broken into billing periods. <see cref="FeeFrequency.Yearly"/> covers
/// annual charges (e.g. the Development Fee); <see cref="FeeFrequency.OneTime"/> (admission) is billed
/// once, due in the session's first month.
/// </summary>
public static class FeeSchedule
{
    /// <summary>The billing periods for a frequency across a session.</summary>
    public static IReadOnlyList<FeePeriod> GetPeriods(
        FeeFrequency frequency, DateOnly sessionStart, DateOnly sessionEnd, int dueDay)
    {
        // Walk the session month by month.
        var months = new List<DateOnly>();
        // Starting from the first of the start month includes a session that begins mid-month; the
        // end month counts only if its first day is on or before the end date.
        for (var m = new DateOnly(sessionStart.Year, sessionStart.Month, 1); m <= sessionEnd; m = m.AddMonths(1))
            months.Add(m);
        // An end date before the start month gives no months and no periods.
        if (months.Count == 0) return Array.Empty<FeePeriod>();

        switch (frequency)
        {
            case FeeFrequency.Monthly:
                return months.Select(m => new FeePeriod(
                    m.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
                    m.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    Due(m, dueDay))).ToList();

            case FeeFrequency.Quarterly:
                // The last chunk may be shorter. Example: a 10-month session gives Q1–Q3 of three
                // months and Q4 of one.
                return Chunk(months, 3, "Q", dueDay);

            case FeeFrequency.HalfYearly:
                return Chunk(months, 6, "H", dueDay);

            case FeeFrequency.Yearly:
                // Annual fees are due with the session's first month.
                return new List<FeePeriod> { new FeePeriod("Y", "Annual", Due(months[0], dueDay)) };

            default: // OneTime — admission
                // Any frequency not handled above falls to a single period here.
                return new List<FeePeriod> { new FeePeriod("ONCE", "One-time", Due(months[0], dueDay)) };
        }
    }

    private static List<FeePeriod> Chunk(List<DateOnly> months, int size, string prefix, int dueDay)
    {
        var periods = new List<FeePeriod>();
        for (var i = 0; i < months.Count; i += size)
        {
            var first = months[i];
            // Clamped to the last month so a short final chunk does not index past the list.
            var last = months[Math.Min(i + size, months.Count) - 1];
            var label = $"{prefix}{i / size + 1} ({first.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture)}–{last.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture)})";
            // A chunk is due in its first month, as a monthly period would be.
            periods.Add(new FeePeriod($"{prefix}{i / size + 1}", label, Due(first, dueDay)));
        }
        return periods;
    }

    private static DateOnly Due(DateOnly month, int dueDay)
        => new(month.Year, month.Month, Math.Clamp(dueDay, 1, DateTime.DaysInMonth(month.Year, month.Month)));
}
