using QuestPDF.Infrastructure;

namespace SchoolMS.Reports;

/// <summary>
/// One-time QuestPDF configuration: acknowledges the Community license
/// and enables system fonts.
/// </summary>
public static class PdfSetup
{
    /// <summary>
    /// It is 0 until the first call and 1 from then on. It is an int so Interlocked can swap it
    /// atomically.
    /// </summary>
    private static int _initialized;

    /// <summary>
    /// Font fallback chain: Latin body copy first, then Devanagari.
    /// </summary>
    public static readonly string[] Fonts = ["Segoe UI", "Nirmala UI"];

    public static void EnsureInitialized()
    {
        // Exchange returns the old value, so only the first caller ever gets past this line.
        if (Interlocked.Exchange(ref _initialized, 1) == 1) return;

        // QuestPDF refuses to generate documents until a license type is set.
        QuestPDF.Settings.License = LicenseType.Community;

        // Use fonts Windows already ships — no bundled TTFs to manage.
        QuestPDF.Settings.UseSystemFonts = true;
    }
}
