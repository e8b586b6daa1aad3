// A stand-in for QuestPDF, which NuGet does not serve here: our own layout code drawing through
// SkiaSharp. This file holds the element tree that the fluent calls build: each element measures
// itself for a width, draws itself into a rectangle (in points), and splits itself at a height
// when its content flows on to the next page.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal abstract class Element
{
    protected const float Eps = 0.01f;

    /// <summary>The size that the content takes when it may use at most the given width.</summary>
    public abstract SKSize Measure(float width);

    public abstract void Draw(SKCanvas canvas, SKRect area);

    /// <summary>Hands the text style inherited from the page and the containers down the tree.</summary>
    public virtual void Prepare(TextStyle style) { }

    /// <summary>True when the element takes the spare height of the column it stands in.</summary>
    public virtual bool Extends => false;

    /// <summary>
    /// Splits the content at a height: the part that fits, and the part that moves on to the next
    /// page (null when nothing is left). With force the page is still empty, so something must be
    /// placed; content that fits no page is placed whole and clipped by the page.
    /// </summary>
    public virtual (Element? Head, Element? Tail) Split(float width, float height, bool force)
        => Whole(width, height, force);

    protected (Element?, Element?) Whole(float width, float height, bool force)
        => force || Measure(width).Height <= height + Eps ? (this, null) : (null, this);
}

internal sealed class Empty : Element
{
    public override SKSize Measure(float width) => SKSize.Empty;
    public override void Draw(SKCanvas canvas, SKRect area) { }
}

/// <summary>An element with one child: the slots that descriptors hand out, and the decorations.</summary>
internal class Wrapper : Element, IContainer
{
    public Element Child = new Empty();

    public override SKSize Measure(float width) => Child.Measure(width);
    public override void Draw(SKCanvas canvas, SKRect area) => Child.Draw(canvas, area);
    public override void Prepare(TextStyle style) => Child.Prepare(style);
    public override bool Extends => Child.Extends;
    public override (Element?, Element?) Split(float width, float height, bool force)
        => Wrap(Child.Split(width, height, force));

    /// <summary>Puts this decoration around both parts of a split child.</summary>
    protected (Element?, Element?) Wrap((Element? Head, Element? Tail) parts)
        => (parts.Head is null ? null : With(parts.Head), parts.Tail is null ? null : With(parts.Tail));

    private Wrapper With(Element child)
    {
        var copy = (Wrapper)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class TableCell : Wrapper, ITableCellContainer
{
    public int Span = 1;
}

internal sealed class Padding(float left, float top, float right, float bottom) : Wrapper
{
    public override SKSize Measure(float width)
    {
        var inner = Child.Measure(Math.Max(0, width - left - right));
        return new(inner.Width + left + right, inner.Height + top + bottom);
    }

    public override void Draw(SKCanvas canvas, SKRect a) => Child.Draw(canvas, SKRect.Create(
        a.Left + left, a.Top + top, Math.Max(0, a.Width - left - right), Math.Max(0, a.Height - top - bottom)));

    public override (Element?, Element?) Split(float width, float height, bool force)
        => Wrap(Child.Split(Math.Max(0, width - left - right), Math.Max(0, height - top - bottom), force));
}

/// <summary>Edges drawn inside the area over the child; they take no room of their own.</summary>
internal sealed class Border(float left, float top, float right, float bottom) : Wrapper
{
    public SKColor Color = SKColors.Black;

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        Child.Draw(canvas, a);
        using var paint = new SKPaint { Color = Color, IsAntialias = true };
        if (top > 0) canvas.DrawRect(a.Left, a.Top, a.Width, top, paint);
        if (bottom > 0) canvas.DrawRect(a.Left, a.Bottom - bottom, a.Width, bottom, paint);
        if (left > 0) canvas.DrawRect(a.Left, a.Top, left, a.Height, paint);
        if (right > 0) canvas.DrawRect(a.Right - right, a.Top, right, a.Height, paint);
    }
}

internal sealed class Background(SKColor color) : Wrapper
{
    public override void Draw(SKCanvas canvas, SKRect area)
    {
        using var paint = new SKPaint { Color = color };
        canvas.DrawRect(area, paint);
        Child.Draw(canvas, area);
    }
}

/// <summary>
/// Draws the child at its own size inside the area: x and y are the share of the spare room put
/// before it (0 start, 0.5 centre, 1 end); a null axis stays filled.
/// </summary>
internal sealed class Align(float? x, float? y) : Wrapper
{
    /// <summary>Text placed straight into the alignment lines up its own lines the same way.</summary>
    public TextAlign Lines => x switch { 0.5f => TextAlign.Center, 1f => TextAlign.Right, _ => TextAlign.Left };

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        var size = Child.Measure(a.Width);
        float w = x is null ? a.Width : Math.Min(size.Width, a.Width);
        float h = y is null ? a.Height : Math.Min(size.Height, a.Height);
        Child.Draw(canvas, SKRect.Create(a.Left + (a.Width - w) * (x ?? 0), a.Top + (a.Height - h) * (y ?? 0), w, h));
    }
}

/// <summary>A fixed width, a fixed height or a least height; kept whole on one page.</summary>
internal sealed class Constrain(float? width, float? height, float minHeight) : Wrapper
{
    public override SKSize Measure(float w)
    {
        var inner = Child.Measure(Math.Min(width ?? w, w));
        return new(width is { } fixedWidth ? Math.Min(fixedWidth, w) : inner.Width, height ?? Math.Max(minHeight, inner.Height));
    }

    public override void Draw(SKCanvas canvas, SKRect a)
        => Child.Draw(canvas, SKRect.Create(a.Left, a.Top, Math.Min(width ?? a.Width, a.Width), height ?? a.Height));

    public override (Element?, Element?) Split(float w, float h, bool force) => Whole(w, h, force);
}

internal sealed class Extend : Wrapper
{
    public override bool Extends => true;
}

/// <summary>The child keeps its natural (unwrapped) size and is turned about the area's centre.</summary>
internal sealed class Rotate(float degrees) : Wrapper
{
    private SKSize Natural(float width)
    {
        var size = Child.Measure(float.PositiveInfinity);
        return float.IsInfinity(size.Width) ? Child.Measure(width) : size;
    }

    public override SKSize Measure(float width)
    {
        var size = Natural(width);
        var radians = degrees * Math.PI / 180;
        float cos = (float)Math.Abs(Math.Cos(radians)), sin = (float)Math.Abs(Math.Sin(radians));
        return new(Math.Min(width, size.Width * cos + size.Height * sin), size.Width * sin + size.Height * cos);
    }

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        var size = Natural(a.Width);
        canvas.Save();
        canvas.Translate(a.MidX, a.MidY);
        canvas.RotateDegrees(degrees);
        Child.Draw(canvas, SKRect.Create(-size.Width / 2, -size.Height / 2, size.Width, size.Height));
        canvas.Restore();
    }

    public override (Element?, Element?) Split(float w, float h, bool force) => Whole(w, h, force);
}

/// <summary>Changes the inherited text style for everything inside.</summary>
internal sealed class Styled(Func<TextStyle, TextStyle> style) : Wrapper
{
    public override void Prepare(TextStyle inherited) => Child.Prepare(style(inherited));
}

/// <summary>Layers drawn over each other in order; the primary one gives the size.</summary>
internal sealed class Layers : Element
{
    public readonly List<Wrapper> All = [];
    public Wrapper? Primary;

    public override SKSize Measure(float width) => Primary!.Measure(width);
    public override void Draw(SKCanvas canvas, SKRect area) => All.ForEach(layer => layer.Draw(canvas, area));
    public override void Prepare(TextStyle style) => All.ForEach(layer => layer.Prepare(style));
}

/// <summary>Items stacked downwards; a page break falls between items or inside the item it reaches.</summary>
internal sealed class Column : Element
{
    public List<Element> Items = [];
    public float Spacing;

    public override SKSize Measure(float width)
    {
        float w = 0, h = Spacing * Math.Max(0, Items.Count - 1);
        foreach (var item in Items)
        {
            var size = item.Measure(width);
            w = Math.Max(w, size.Width);
            h += size.Height;
        }
        return new(w, h);
    }

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        var heights = Items.Select(i => i.Measure(a.Width).Height).ToList();
        var spare = a.Height - heights.Sum() - Spacing * Math.Max(0, Items.Count - 1);
        var extending = Items.Count(i => i.Extends);
        var y = a.Top;
        for (var i = 0; i < Items.Count; i++)
        {
            var h = heights[i] + (Items[i].Extends && spare > 0 ? spare / extending : 0);
            Items[i].Draw(canvas, SKRect.Create(a.Left, y, a.Width, h));
            y += h + Spacing;
        }
    }

    public override void Prepare(TextStyle style) => Items.ForEach(i => i.Prepare(style));

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        float y = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var top = i == 0 ? 0 : y + Spacing;
            var h = Items[i].Measure(width).Height;
            if (top + h <= height + Eps)
            {
                y = top + h;
                continue;
            }
            var (head, tail) = Items[i].Split(width, Math.Max(0, height - top), force && i == 0);
            if (head is null && i == 0) return (null, this);
            var placed = Items.Take(i).Concat(head is null ? [] : [head]);
            var rest = (tail is null ? [] : new[] { tail }).Concat(Items.Skip(i + 1)).ToList();
            return (With(placed), rest.Count > 0 ? With(rest) : null);
        }
        return (this, null);
    }

    private Column With(IEnumerable<Element> items) => new() { Items = items.ToList(), Spacing = Spacing };
}

/// <summary>Items side by side, each as tall as the row; kept whole on one page.</summary>
internal sealed class Row : Element
{
    public readonly List<(Element Item, float Size, bool Relative)> Items = [];
    public float Spacing;

    /// <summary>Constant parts keep their size; relative parts share what is left by their weights.</summary>
    public static float[] Share(IEnumerable<(float Size, bool Relative)> parts, float width)
    {
        var list = parts.ToList();
        var relative = list.Where(p => p.Relative).Sum(p => p.Size);
        var unit = relative > 0 ? Math.Max(0, width - list.Where(p => !p.Relative).Sum(p => p.Size)) / relative : 0;
        return list.Select(p => p.Relative ? p.Size * unit : p.Size).ToArray();
    }

    private float Gaps => Spacing * Math.Max(0, Items.Count - 1);

    private float[] Widths(float width) => Share(Items.Select(i => (i.Size, i.Relative)), width - Gaps);

    public override SKSize Measure(float width)
    {
        var widths = Widths(width);
        var h = Items.Select((item, i) => item.Item.Measure(widths[i]).Height).DefaultIfEmpty().Max();
        return new(Items.Any(i => i.Relative) ? width : Math.Min(width, widths.Sum() + Gaps), h);
    }

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        var widths = Widths(a.Width);
        var x = a.Left;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(canvas, SKRect.Create(x, a.Top, widths[i], a.Height));
            x += widths[i] + Spacing;
        }
    }

    public override void Prepare(TextStyle style) => Items.ForEach(i => i.Item.Prepare(style));
}

internal readonly record struct Placed(TableCell Cell, int Column);

/// <summary>
/// Rows of cells under shared column widths. A page break falls between rows, and the header rows
/// are drawn again at the top of every page.
/// </summary>
internal sealed class Table(List<(float Size, bool Relative)> columns, List<Placed[]> header, List<Placed[]> body) : Element
{
    private static float SpanWidth(Placed p, float[] widths) => widths.Skip(p.Column).Take(p.Cell.Span).Sum();

    private static float RowHeight(Placed[] row, float[] widths)
        => row.Select(p => p.Cell.Measure(SpanWidth(p, widths)).Height).DefaultIfEmpty().Max();

    public override SKSize Measure(float width)
    {
        var widths = Row.Share(columns, width);
        return new(width, header.Concat(body).Sum(r => RowHeight(r, widths)));
    }

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        var widths = Row.Share(columns, a.Width);
        var y = a.Top;
        foreach (var row in header.Concat(body))
        {
            var h = RowHeight(row, widths);
            foreach (var p in row)
                p.Cell.Draw(canvas, SKRect.Create(a.Left + widths.Take(p.Column).Sum(), y, SpanWidth(p, widths), h));
            y += h;
        }
    }

    public override void Prepare(TextStyle style)
    {
        foreach (var p in header.Concat(body).SelectMany(r => r)) p.Cell.Prepare(style);
    }

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        var widths = Row.Share(columns, width);
        var y = header.Sum(r => RowHeight(r, widths));
        var n = 0;
        while (n < body.Count && y + RowHeight(body[n], widths) <= height + Eps) y += RowHeight(body[n++], widths);
        if (n == body.Count && y <= height + Eps) return (this, null);
        if (n == 0)
        {
            if (!force) return (null, this);
            n = Math.Min(1, body.Count);
        }
        if (n >= body.Count) return (this, null);
        return (new Table(columns, header, body.Take(n).ToList()), new Table(columns, header, body.Skip(n).ToList()));
    }
}

/// <summary>A picture scaled to the width, or with FitArea fitted whole and centred in its area.</summary>
internal sealed class Picture(SKImage image) : Element
{
    public bool FitArea;

    public override SKSize Measure(float width) => new(width, width * image.Height / image.Width);

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        var scale = FitArea ? Math.Min(a.Width / image.Width, a.Height / image.Height) : a.Width / image.Width;
        float w = image.Width * scale, h = image.Height * scale;
        var target = FitArea ? SKRect.Create(a.MidX - w / 2, a.MidY - h / 2, w, h) : SKRect.Create(a.Left, a.Top, w, h);
        canvas.DrawImage(image, target, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
    }
}

internal sealed class Line(float thickness) : Element
{
    public SKColor Color = SKColors.Black;
    public float[]? Dash;

    public override SKSize Measure(float width) => new(width, thickness);

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        using var effect = Dash is null ? null : SKPathEffect.CreateDash(Dash, 0);
        using var paint = new SKPaint
        {
            Color = Color, StrokeWidth = thickness, Style = SKPaintStyle.Stroke, IsAntialias = true, PathEffect = effect,
        };
        var y = a.Top + thickness / 2;
        canvas.DrawLine(a.Left, y, a.Right, y, paint);
    }
}
