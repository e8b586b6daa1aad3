// A stand-in for QuestPDF, which NuGet does not serve here: our own layout code drawing through
// SkiaSharp. This file holds the library-wide settings.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>A document is generated only once a licence type is set.</summary>
    public static LicenseType? License { get; set; }

    /// <summary>
    /// No fonts are bundled here: text always uses the machine's fonts, with the fallbacks in Fonts.
    /// </summary>
    public static bool UseSystemFonts { get; set; } = true;
}
