// A stand-in for QuestPDF, which NuGet does not serve here: our own layout code drawing through
// SkiaSharp. This file holds the descriptors that the fluent calls hand to the caller's lambdas.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal float Width = PageSizes.A4.Width, Height = PageSizes.A4.Height;
    /// <summary>One page as tall as its content, as on a paper roll.</summary>
    internal bool Continuous;
    internal float Left, Top, Right, Bottom;
    internal Func<TextStyle, TextStyle> Style = s => s;
    internal readonly Wrapper HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    public void Size(PageSize size) => (Width, Height, Continuous) = (size.Width, size.Height, false);
    public void ContinuousSize(float width, Unit unit = Unit.Point) => (Width, Continuous) = (width.ToPoints(unit), true);

    public void Margin(float value, Unit unit = Unit.Point)
    {
        MarginVertical(value, unit);
        MarginHorizontal(value, unit);
    }

    public void MarginVertical(float value, Unit unit = Unit.Point) => Top = Bottom = value.ToPoints(unit);
    public void MarginHorizontal(float value, Unit unit = Unit.Point) => Left = Right = value.ToPoints(unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style;

    /// <summary>Drawn at the top of every page.</summary>
    public IContainer Header() => HeaderSlot;
    /// <summary>Flows over as many pages as it needs between header and footer.</summary>
    public IContainer Content() => ContentSlot;
    /// <summary>Drawn at the bottom of every page.</summary>
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();

    public void Spacing(float value, Unit unit = Unit.Point) => Column.Spacing = value.ToPoints(unit);

    public IContainer Item()
    {
        var slot = new Wrapper();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    public void Spacing(float value, Unit unit = Unit.Point) => Row.Spacing = value.ToPoints(unit);

    /// <summary>Shares the width left by the constant items, in proportion to size.</summary>
    public IContainer RelativeItem(float size = 1) => Add(size, true);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(size.ToPoints(unit), false);

    private IContainer Add(float size, bool relative)
    {
        var slot = new Wrapper();
        Row.Items.Add((slot, size, relative));
        return slot;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<(float Size, bool Relative)> Columns = [];

    public void RelativeColumn(float size = 1) => Columns.Add((size, true));
    public void ConstantColumn(float size, Unit unit = Unit.Point) => Columns.Add((size.ToPoints(unit), false));
}

public sealed class TableHeaderDescriptor
{
    internal readonly List<TableCell> Cells = [];

    public ITableCellContainer Cell()
    {
        var cell = new TableCell();
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor
{
    private readonly TableColumnsDefinitionDescriptor _columns = new();
    private readonly TableHeaderDescriptor _header = new(), _body = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> define) => define(_columns);
    public void Header(Action<TableHeaderDescriptor> build) => build(_header);

    /// <summary>Cells fill the columns left to right; a cell that does not fit the row starts the next one.</summary>
    public ITableCellContainer Cell() => _body.Cell();

    internal Table Build() => new(_columns.Columns, Rows(_header.Cells), Rows(_body.Cells));

    private List<Placed[]> Rows(List<TableCell> cells)
    {
        var rows = new List<Placed[]>();
        var row = new List<Placed>();
        var column = 0;
        foreach (var cell in cells)
        {
            cell.Span = Math.Clamp(cell.Span, 1, _columns.Columns.Count);
            if (column + cell.Span > _columns.Columns.Count)
            {
                rows.Add([.. row]);
                row.Clear();
                column = 0;
            }
            row.Add(new Placed(cell, column));
            column += cell.Span;
        }
        if (row.Count > 0) rows.Add([.. row]);
        return rows;
    }
}

public sealed class LayersDescriptor
{
    internal readonly Layers Layers = new();

    /// <summary>The layer that gives the size; the others are drawn in the same area in order.</summary>
    public IContainer PrimaryLayer() => Layers.Primary = (Wrapper)Layer();

    public IContainer Layer()
    {
        var slot = new Wrapper();
        Layers.All.Add(slot);
        return slot;
    }
}

public sealed class ImageDescriptor
{
    private readonly Picture _picture;
    internal ImageDescriptor(Picture picture) => _picture = picture;

    /// <summary>Fits the whole image into the area, keeping its proportions, centred.</summary>
    public ImageDescriptor FitArea()
    {
        _picture.FitArea = true;
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly Line _line;
    internal LineDescriptor(Line line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Color = SKColor.Parse(color);
        return this;
    }

    /// <summary>Lengths of dash and gap, in points.</summary>
    public LineDescriptor LineDashPattern(float[] pattern)
    {
        _line.Dash = pattern;
        return this;
    }
}

public sealed class TextDescriptor
{
    internal readonly TextBlock Block = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Block.BlockStyle = style;
    public void Justify() => Block.Align = TextAlign.Justify;

    public TextSpanDescriptor Span(string? text) => Add(new SpanDef(text));
    public TextSpanDescriptor CurrentPageNumber() => Add(new SpanDef(null, () => PageState.Number));
    public TextSpanDescriptor TotalPages() => Add(new SpanDef(null, () => PageState.Total));

    private TextSpanDescriptor Add(SpanDef span)
    {
        Block.Spans.Add(span);
        return new TextSpanDescriptor(Block, span);
    }
}

/// <summary>Styles one span; AlignRight and ClampLines act on the whole paragraph.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextBlock _block;
    private readonly SpanDef _span;

    internal TextSpanDescriptor(TextBlock block, SpanDef span) => (_block, _span) = (block, span);

    private TextSpanDescriptor Style(Func<TextStyle, TextStyle> change)
    {
        var before = _span.Style;
        _span.Style = s => change(before(s));
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => Style(s => s.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => Style(s => s.FontColor(color));
    public TextSpanDescriptor Bold() => Style(s => s with { Weight = 700 });
    public TextSpanDescriptor SemiBold() => Style(s => s with { Weight = 600 });
    public TextSpanDescriptor Italic() => Style(s => s with { IsItalic = true });
    /// <summary>Extra room after each letter, as a fraction of the font size.</summary>
    public TextSpanDescriptor LetterSpacing(float spacing) => Style(s => s with { Spacing = spacing });

    /// <summary>Keeps at most this many lines; cut text ends with an ellipsis.</summary>
    public TextSpanDescriptor ClampLines(int lines)
    {
        _block.MaxLines = lines;
        return this;
    }

    public TextSpanDescriptor AlignRight()
    {
        _block.Align = TextAlign.Right;
        return this;
    }
}
