// A stand-in for QuestPDF, which NuGet does not serve here: our own layout code drawing through
// SkiaSharp. This file holds the document contracts, units and the text style.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public interface IDocument
{
    DocumentMetadata GetMetadata();
    void Compose(IDocumentContainer container);
}

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>A place in the layout; each fluent call on it puts one element there.</summary>
public interface IContainer { }

public interface ITableCellContainer : IContainer { }

public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Creator { get; set; }
}

public enum Unit { Point, Millimetre, Centimetre, Inch }

public enum LicenseType { Community }

/// <summary>Pages are rendered as PNG.</summary>
public enum ImageFormat { Png }

public sealed class ImageGenerationSettings
{
    public int RasterDpi { get; set; } = 144;
    public ImageFormat ImageFormat { get; set; }
}

internal static class Units
{
    /// <summary>Lengths are laid out in points, 1/72 inch.</summary>
    public static float ToPoints(this float value, Unit unit) => value * unit switch
    {
        Unit.Millimetre => 72 / 25.4f,
        Unit.Centimetre => 72 / 2.54f,
        Unit.Inch => 72,
        _ => 1,
    };
}

/// <summary>
/// An immutable text style. A style function receives the style inherited from the page and the
/// containers above, so it only names what it changes.
/// </summary>
public sealed record TextStyle
{
    internal static readonly TextStyle Default = new();

    internal string[] Families { get; init; } = [];
    internal float Size { get; init; } = 12;
    internal string Color { get; init; } = "#000000";
    internal int Weight { get; init; } = 400;
    internal bool IsItalic { get; init; }
    internal float LineHeightFactor { get; init; } = 1;
    /// <summary>Extra room after each letter, as a fraction of the font size.</summary>
    internal float Spacing { get; init; }

    /// <summary>The first family that the machine has is used; see Fonts.</summary>
    public TextStyle FontFamily(params string[] families) => this with { Families = families };
    public TextStyle FontSize(float size) => this with { Size = size };
    public TextStyle FontColor(string color) => this with { Color = color };
    public TextStyle Bold() => this with { Weight = 700 };
    /// <summary>A multiple of the font's own line spacing.</summary>
    public TextStyle LineHeight(float factor) => this with { LineHeightFactor = factor };
}
