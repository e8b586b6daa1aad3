// A stand-in for QuestPDF, which NuGet does not serve here: our own layout code drawing through
// SkiaSharp. This file holds page sizes and named colours.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>A sheet size in points.</summary>
public sealed class PageSize(float width, float height)
{
    internal float Width => width;
    internal float Height => height;

    /// <summary>The same sheet turned so that its longer side runs across.</summary>
    public PageSize Landscape() => new(Math.Max(width, height), Math.Min(width, height));
}

public static class PageSizes
{
    public static readonly PageSize A4 = new(210f.ToPoints(Unit.Millimetre), 297f.ToPoints(Unit.Millimetre));
    public static readonly PageSize A5 = new(148f.ToPoints(Unit.Millimetre), 210f.ToPoints(Unit.Millimetre));
}

public static class Colors
{
    public const string White = "#FFFFFF";

    public static class Grey
    {
        public const string Medium = "#9E9E9E";
    }
}
