using SchoolMS.Core.Common;

namespace SchoolMS.Core.Certificates;

/// <summary>
/// A birth date written out in words for the transfer certificate, reusing the same vocabulary
/// as <see cref="AmountInWords"/> so the year reads cardinally.
/// </summary>
public static class DateInWords
{
    /// <summary>
    /// Index zero is empty so that a day number indexes this array directly; DateOnly.Day runs 1 to
    /// 31, within range.
    /// </summary>
    private static readonly string[] Ordinals =
    {
        "", "First", "Second", "Third", "Fourth", "Fifth", "Sixth", "Seventh", "Eighth", "Ninth",
        "Tenth", "Eleventh", "Twelfth", "Thirteenth", "Fourteenth", "Fifteenth", "Sixteenth", "Seventeenth",
        "Eighteenth", "Nineteenth", "Twentieth", "Twenty First", "Twenty Second", "Twenty Third", "Twenty Fourth",
        "Twenty Fifth", "Twenty Sixth", "Twenty Seventh", "Twenty Eighth", "Twenty Ninth", "Thirtieth", "Thirty First"
    };

    /// <summary>
    /// Month names come from the invariant culture so the text stays English whatever culture the
    /// machine runs under; for example a date in 2012 ends in the year as AmountInWords writes the
    /// number 2012.
    /// </summary>
    public static string Format(DateOnly date) =>
        $"{Ordinals[date.Day]} {date.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture)} {AmountInWords.Number(date.Year)}";
}
