// A stand-in for QuestPDF, which NuGet does not serve here: our own layout code drawing through
// SkiaSharp. This file holds the fluent calls on a container: each puts one element into the
// container and returns the place for what comes inside it.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    /// <summary>
    /// The new element replaces any child the container already had, with no error. Real QuestPDF
    /// throws a DocumentComposeException when a container is given a second child.
    /// </summary>
    private static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Wrapper)container).Child = element;
        return element;
    }

    private static IContainer Pad(IContainer c, float left, float top, float right, float bottom, Unit unit)
    {
        var k = 1f.ToPoints(unit);
        return Put(c, new Padding(left * k, top * k, right * k, bottom * k));
    }

    public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, value, value, value, value, unit);
    public static IContainer PaddingHorizontal(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, value, 0, value, 0, unit);
    public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, 0, value, 0, value, unit);
    public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, 0, value, 0, 0, unit);
    public static IContainer PaddingBottom(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, 0, 0, 0, value, unit);
    public static IContainer PaddingLeft(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, value, 0, 0, 0, unit);
    public static IContainer PaddingRight(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, 0, 0, value, 0, unit);

    public static IContainer Border(this IContainer c, float value, Unit unit = Unit.Point)
    {
        var v = value.ToPoints(unit);
        return Put(c, new Border(v, v, v, v));
    }

    public static IContainer BorderTop(this IContainer c, float value, Unit unit = Unit.Point) => Put(c, new Border(0, value.ToPoints(unit), 0, 0));
    public static IContainer BorderBottom(this IContainer c, float value, Unit unit = Unit.Point) => Put(c, new Border(0, 0, 0, value.ToPoints(unit)));

    /// <summary>Colours the border that the previous call made.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        var border = c as Border ?? Put(c, new Border(0, 0, 0, 0));
        border.Color = SKColor.Parse(color);
        return border;
    }

    public static IContainer Background(this IContainer c, string color) => Put(c, new Background(SKColor.Parse(color)));

    public static IContainer AlignLeft(this IContainer c) => Put(c, new Align(0, null));
    public static IContainer AlignCenter(this IContainer c) => Put(c, new Align(0.5f, null));
    public static IContainer AlignRight(this IContainer c) => Put(c, new Align(1, null));
    public static IContainer AlignMiddle(this IContainer c) => Put(c, new Align(null, 0.5f));
    public static IContainer AlignBottom(this IContainer c) => Put(c, new Align(null, 1));

    public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point) => Put(c, new Constrain(value.ToPoints(unit), null, 0));
    public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) => Put(c, new Constrain(null, value.ToPoints(unit), 0));
    public static IContainer MinHeight(this IContainer c, float value, Unit unit = Unit.Point) => Put(c, new Constrain(null, null, value.ToPoints(unit)));

    /// <summary>Takes the spare height of the column that the container stands in.</summary>
    public static IContainer ExtendVertical(this IContainer c) => Put(c, new Extend());

    /// <summary>Turns the content about its centre; negative degrees turn it anticlockwise.</summary>
    public static IContainer Rotate(this IContainer c, float degrees) => Put(c, new Rotate(degrees));

    public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) => Put(c, new Styled(style));

    public static void Element(this IContainer c, Action<IContainer> build) => build(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> build) => build(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> build)
    {
        var column = new ColumnDescriptor();
        build(column);
        Put(c, column.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> build)
    {
        var row = new RowDescriptor();
        build(row);
        Put(c, row.Row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> build)
    {
        var table = new TableDescriptor();
        build(table);
        Put(c, table.Build());
    }

    public static void Layers(this IContainer c, Action<LayersDescriptor> build)
    {
        var layers = new LayersDescriptor();
        build(layers);
        Put(c, layers.Layers);
    }

    private static TextDescriptor NewText(IContainer c)
        => new() { Block = { Align = c is Align align ? align.Lines : TextAlign.Left } };

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var descriptor = NewText(c);
        Put(c, descriptor.Block);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> build)
    {
        var descriptor = NewText(c);
        build(descriptor);
        Put(c, descriptor.Block);
    }

    /// <summary>A PNG or JPEG (any format that Skia decodes), scaled to the width unless FitArea is called.</summary>
    public static ImageDescriptor Image(this IContainer c, byte[] data)
        => new(Put(c, new Picture(SKImage.FromEncodedData(data) ?? throw new ArgumentException("The image could not be decoded.", nameof(data)))));

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness, Unit unit = Unit.Point)
        => new(Put(c, new Line(thickness.ToPoints(unit))));

    /// <summary>The cell spreads over this many columns.</summary>
    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
    {
        ((TableCell)cell).Span = (int)columns;
        return cell;
    }
}
