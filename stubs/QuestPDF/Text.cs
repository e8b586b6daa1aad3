// A stand-in for QuestPDF, which NuGet does not serve here: our own layout code drawing through
// SkiaSharp. This file lays out text: styled spans, font fallback, word wrapping, alignment and
// line clamping.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>The page being laid out or drawn; a document is generated on one thread.</summary>
internal static class PageState
{
    [ThreadStatic] public static int Number;
    [ThreadStatic] public static int Total;
}

/// <summary>Finds typefaces on this machine.</summary>
internal static class Fonts
{
    private static readonly ConcurrentDictionary<string, SKTypeface> Faces = new();
    private static readonly ConcurrentDictionary<(SKTypeface, float, int, bool), SKFont> Cache = new();

    private static SKFontStyle StyleOf(TextStyle s)
        => new(s.Weight, (int)SKFontStyleWidth.Normal, s.IsItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

    private static string Key(TextStyle s) => $"{string.Join(",", s.Families)}|{s.Weight}|{s.IsItalic}";

    /// <summary>The first family of the list that the machine has, else the machine's default family.</summary>
    public static SKTypeface Typeface(TextStyle s) => Faces.GetOrAdd(Key(s), _ =>
        s.Families.Append(SKTypeface.Default.FamilyName)
            .Select(family => SKFontManager.Default.MatchFamily(family, StyleOf(s)))
            .FirstOrDefault(t => t is not null) ?? SKTypeface.Default);

    /// <summary>
    /// The typeface that draws a character: the style's own, else another family of its list that
    /// has it, else any font of the machine that has it.
    /// </summary>
    public static SKTypeface For(SKTypeface primary, TextStyle s, int codepoint)
        => Font(primary, s).ContainsGlyph(codepoint) ? primary : Faces.GetOrAdd(Key(s) + "|" + codepoint, _ =>
            s.Families.Select(family => SKFontManager.Default.MatchFamily(family, StyleOf(s)))
                .FirstOrDefault(t => t is not null && Font(t, s).ContainsGlyph(codepoint))
            ?? SKFontManager.Default.MatchCharacter(null, StyleOf(s), null, codepoint)
            ?? primary);

    /// <summary>A font at the style's size; weight and slant the typeface lacks are synthesised.</summary>
    public static SKFont Font(SKTypeface face, TextStyle s) => Cache.GetOrAdd((face, s.Size, s.Weight, s.IsItalic), _ =>
        new SKFont(face, s.Size)
        {
            Embolden = s.Weight >= 600 && face.FontWeight < 600,
            SkewX = s.IsItalic && !face.IsItalic ? -0.2f : 0,
            Subpixel = true,
            LinearMetrics = true,
            Hinting = SKFontHinting.None,
        });
}

internal enum PieceKind { Word, Space, Break }

internal enum TextAlign { Left, Center, Right, Justify }

/// <summary>A run of text in one font and style.</summary>
internal sealed class Piece
{
    public readonly string Text;
    public readonly SKFont Font;
    public readonly TextStyle Style;
    public readonly PieceKind Kind;
    public readonly float Width;

    public Piece(string text, SKFont font, TextStyle style, PieceKind kind)
    {
        (Text, Font, Style, Kind) = (text, font, style, kind);
        Width = kind == PieceKind.Break ? 0
            : Style.Spacing == 0 ? font.MeasureText(text) : Letters.Sum(l => font.MeasureText(l) + Style.Spacing * Style.Size);
    }

    private IEnumerable<string> Letters => Text.EnumerateRunes().Select(r => r.ToString());

    public Piece With(string text) => new(text, Font, Style, Kind);

    public void Draw(SKCanvas canvas, float x, float baseline)
    {
        if (Kind != PieceKind.Word) return;
        using var paint = new SKPaint { Color = SKColor.Parse(Style.Color), IsAntialias = true };
        if (Style.Spacing == 0)
        {
            canvas.DrawText(Text, x, baseline, SKTextAlign.Left, Font, paint);
            return;
        }
        foreach (var letter in Letters)
        {
            canvas.DrawText(letter, x, baseline, SKTextAlign.Left, Font, paint);
            x += Font.MeasureText(letter) + Style.Spacing * Style.Size;
        }
    }
}

internal sealed class TextLine
{
    public readonly List<Piece> Pieces = [];
    /// <summary>The last line of a paragraph, which justification leaves alone.</summary>
    public bool Last;
    public float Height, Baseline;

    public float Width => Pieces.Sum(p => p.Width);
    public bool HasWord => Pieces.Any(p => p.Kind == PieceKind.Word);

    public TextLine Trim()
    {
        while (Pieces.Count > 0 && Pieces[^1].Kind == PieceKind.Space) Pieces.RemoveAt(Pieces.Count - 1);
        return this;
    }
}

/// <summary>One span of a paragraph: fixed text, or a page number read when the page is laid out.</summary>
internal sealed class SpanDef(string? text, Func<int>? pageNumber = null)
{
    public Func<TextStyle, TextStyle> Style = s => s;
    public bool IsPageNumber => pageNumber is not null;
    public string Text => pageNumber?.Invoke().ToString(CultureInfo.InvariantCulture) ?? text ?? "";
}

/// <summary>A paragraph of spans, wrapped at spaces (and inside a word wider than the line).</summary>
internal sealed class TextBlock : Element
{
    public readonly List<SpanDef> Spans = [];
    public Func<TextStyle, TextStyle> BlockStyle = s => s;
    public TextAlign Align;
    public int MaxLines = int.MaxValue;

    private TextStyle _style = TextStyle.Default;
    private readonly Dictionary<(float, string), List<TextLine>> _layouts = [];

    public override void Prepare(TextStyle style) => _style = BlockStyle(style);

    public override SKSize Measure(float width)
    {
        var lines = Layout(width);
        return new(lines.Max(l => l.Width), lines.Sum(l => l.Height));
    }

    public override void Draw(SKCanvas canvas, SKRect a)
    {
        var y = a.Top;
        foreach (var line in Layout(a.Width))
        {
            var spare = a.Width - line.Width;
            var gaps = line.Pieces.Count(p => p.Kind == PieceKind.Space);
            var x = a.Left + spare * (Align == TextAlign.Right ? 1 : Align == TextAlign.Center ? 0.5f : 0);
            var gap = Align == TextAlign.Justify && !line.Last && gaps > 0 && spare > 0 ? spare / gaps : 0;
            foreach (var piece in line.Pieces)
            {
                piece.Draw(canvas, x, y + line.Baseline);
                x += piece.Width + (piece.Kind == PieceKind.Space ? gap : 0);
            }
            y += line.Height;
        }
    }

    private List<TextLine> Layout(float width)
    {
        var key = (width, string.Concat(Spans.Where(s => s.IsPageNumber).Select(s => s.Text + "|")));
        if (_layouts.TryGetValue(key, out var cached)) return cached;

        var lines = Break(Spans.SelectMany(s => Pieces(s.Text, s.Style(_style))).ToList(), width);
        if (lines.Count > MaxLines)
        {
            lines.RemoveRange(MaxLines, lines.Count - MaxLines);
            Ellipsis(lines[^1], width);
        }
        lines[^1].Last = true;

        var first = Spans.Count > 0 ? Spans[0].Style(_style) : _style;
        foreach (var line in lines)
        {
            // An empty line still takes the height of its paragraph's font.
            if (line.Pieces.Count == 0) line.Pieces.Add(new Piece("", Fonts.Font(Fonts.Typeface(first), first), first, PieceKind.Word));
            float ascent = 0, descent = 0;
            foreach (var piece in line.Pieces)
            {
                ascent = Math.Max(ascent, -piece.Font.Metrics.Ascent);
                descent = Math.Max(descent, piece.Font.Metrics.Descent);
                line.Height = Math.Max(line.Height, piece.Font.Spacing * piece.Style.LineHeightFactor);
            }
            line.Baseline = (line.Height - ascent - descent) / 2 + ascent;
        }
        return _layouts[key] = lines;
    }

    /// <summary>Cuts text into words, spaces and line breaks, each in the typeface that has its letters.</summary>
    private static IEnumerable<Piece> Pieces(string text, TextStyle style)
    {
        var primary = Fonts.Typeface(style);
        var run = new StringBuilder();
        var face = primary;
        var kind = PieceKind.Word;
        foreach (var rune in text.EnumerateRunes())
        {
            if (rune.Value == '\r') continue;
            var k = rune.Value == '\n' ? PieceKind.Break : rune.Value == ' ' ? PieceKind.Space : PieceKind.Word;
            var f = k == PieceKind.Word ? Fonts.For(primary, style, rune.Value) : primary;
            if (run.Length > 0 && (k != kind || f != face || k == PieceKind.Break))
            {
                yield return new Piece(run.ToString(), Fonts.Font(face, style), style, kind);
                run.Clear();
            }
            run.Append(rune.ToString());
            (kind, face) = (k, f);
        }
        if (run.Length > 0) yield return new Piece(run.ToString(), Fonts.Font(face, style), style, kind);
    }

    private static List<TextLine> Break(List<Piece> pieces, float width)
    {
        var lines = new List<TextLine>();
        var line = new TextLine();
        for (var i = 0; i < pieces.Count;)
        {
            var piece = pieces[i];
            if (piece.Kind == PieceKind.Break)
            {
                line.Last = true;
                lines.Add(line.Trim());
                line = new TextLine();
                i++;
                continue;
            }
            if (piece.Kind == PieceKind.Space)
            {
                // Spaces that a wrap left at the start of a line are dropped.
                if (line.Pieces.Count > 0 || lines.Count == 0) line.Pieces.Add(piece);
                i++;
                continue;
            }
            // A word may be made of pieces of several spans or fonts; it breaks only at spaces.
            var end = i;
            float word = 0;
            for (; end < pieces.Count && pieces[end].Kind == PieceKind.Word; end++) word += pieces[end].Width;
            if (line.HasWord && line.Width + word > width + Eps)
            {
                lines.Add(line.Trim());
                line = new TextLine();
            }
            for (; i < end; i++)
            {
                if (word <= width + Eps)
                {
                    line.Pieces.Add(pieces[i]);
                    continue;
                }
                // A word wider than the whole line breaks between letters.
                foreach (var rune in pieces[i].Text.EnumerateRunes())
                {
                    var letter = pieces[i].With(rune.ToString());
                    if (line.HasWord && line.Width + letter.Width > width + Eps)
                    {
                        lines.Add(line.Trim());
                        line = new TextLine();
                    }
                    line.Pieces.Add(letter);
                }
            }
        }
        lines.Add(line.Trim());
        return lines;
    }

    /// <summary>Shortens the last kept line until it fits with an ellipsis after it.</summary>
    private static void Ellipsis(TextLine line, float width)
    {
        if (line.Trim().Pieces.Count == 0) return;
        var dots = line.Pieces[^1].With("…");
        while (line.Pieces.Count > 0 && line.Width + dots.Width > width + Eps)
        {
            var last = line.Pieces[^1];
            line.Pieces.RemoveAt(line.Pieces.Count - 1);
            var cut = last.Text.Length - (char.IsLowSurrogate(last.Text[^1]) ? 2 : 1);
            if (cut > 0) line.Pieces.Add(last.With(last.Text[..cut]));
            line.Trim();
        }
        line.Pieces.Add(dots);
    }
}
