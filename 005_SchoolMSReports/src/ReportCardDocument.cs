/*
 * Builds a PDF of report cards with QuestPDF, one A4 page per pupil. Compose loops over the cards
 * and hands each page's content to ComposeCard, which stacks the school header, session banner,
 * pupil details, marks table, summary figures, attendance and remarks, signature lines and a
 * grading legend. Pair and Box are small helpers that add label/value cells. The school profile
 * and grade scale are set once in the constructor and shared by every card.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Exams;
using SchoolMS.Core.Common;
using QuestPDF.Infrastructure;

namespace SchoolMS.Reports;

public sealed class ReportCardDocument : IDocument
{
    private readonly IReadOnlyList<ReportCardData> _cards;
    private readonly SchoolProfile _school;
    private readonly GradeScale _scale;

    private const string Muted = "#475569";
    private const string Line = "#CBD5E1";

    public ReportCardDocument(IReadOnlyList<ReportCardData> cards,
        SchoolProfile school, GradeScale scale)
    {
        // Runs before any page is composed, because each page's default text style reads
        // PdfSetup.Fonts.
        PdfSetup.EnsureInitialized();
        _cards = cards;
        _school = school;
        _scale = scale;
    }

    public DocumentMetadata GetMetadata() => new()
    {
        Title = "Report cards",
        Author = _school.Name,
        Creator = "SchoolMS"
    };

    public void Compose(IDocumentContainer container)
    {
        // Each card opens its own page block, so every pupil starts on a fresh page. If a card's
        // content runs long, it flows onto further pages that carry the same footer.
        foreach (var card in _cards)
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(12, Unit.Millimetre);
                page.DefaultTextStyle(t => t.FontFamily(PdfSetup.Fonts).FontSize(9.5f)
                    .FontColor("#0F172A"));

                page.Content().Element(c => ComposeCard(c, card));
                page.Footer().AlignCenter().Text("This report card is computer generated.")
                    .FontSize(7.5f).FontColor("#94A3B8");
            });
        }
    }

    private void ComposeCard(IContainer container, ReportCardData card)
    {
        var r = card.Result;
        container.Column(col =>
        {
            col.Spacing(8);

            col.Item().Row(row =>
            {
                if (_school.Logo is { Length: > 0 } logo)
                    row.ConstantItem(54).Height(54).Image(logo).FitArea();

                // Repeats the logo test so the text is indented only when the logo cell was
                // actually added.
                row.RelativeItem().PaddingLeft(_school.Logo is { Length: > 0 } ? 10 : 0)
                    .AlignMiddle().Column(c =>
                {
                    c.Item().Text(_school.Name).Bold().FontSize(16);
                    if (!string.IsNullOrWhiteSpace(_school.FullAddress))
                        c.Item().Text(_school.FullAddress).FontSize(8.5f).FontColor(Muted);
                    // This line appears only when an affiliation number is present. Board is
                    // printed as it stands, even when empty.
                    if (!string.IsNullOrWhiteSpace(_school.AffiliationNo))
                        c.Item().Text($"{_school.Board} Affiliation No. {_school.AffiliationNo}")
                            .FontSize(8.5f).FontColor(Muted);
                });
            });

            col.Item().Background("#1E3A8A").PaddingVertical(5).AlignCenter()
                .Text($"REPORT CARD — SESSION {card.SessionName}")
                .Bold().FontColor(Colors.White).LetterSpacing(0.05f);

            // Pupil details, with the photo floated at the right of the block.
            col.Item().Row(row =>
            {
                row.RelativeItem().Table(t =>
                {
                    // The four columns hold two label/value pairs side by side. Each Pair call
                    // adds two cells, so two calls fill one row, and the eight calls below make
                    // four rows in this order.
                    t.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(78);
                        cols.RelativeColumn();
                        cols.ConstantColumn(70);
                        cols.RelativeColumn();
                    });
                    Pair("Student", r.Student.Name, bold: true, t);
                    Pair("Class", card.ClassSection, bold: true, t);
                    Pair("Admission no.", r.Student.AdmissionNo, bold: false, t);
                    Pair("Roll no.", r.Student.RollNo?.ToString() ?? "—", bold: false, t);
                    Pair("Father", card.FatherName, bold: false, t);
                    Pair("Mother", card.MotherName, bold: false, t);
                    Pair("Date of birth", Formats.ToDisplay(card.DateOfBirth), bold: false, t);
                    Pair("Session", card.SessionName, bold: false, t);
                });

                // The photo cell is added only for a non-empty image; without it, the details
                // table takes the full width.
                if (card.Photo is { Length: > 0 } photo)
                    row.ConstantItem(62).Height(76).PaddingLeft(8)
                        .Border(0.5f).BorderColor(Line)
                        .Image(photo).FitArea();
            });

            col.Item().PaddingTop(4).Table(t =>
            {
                // The column count must match the cells added per header and per subject row: 1 +
                // exams + 2. With 3 exams that is 6 columns, and the subject column is weighted
                // 2.2 to make it wider.
                t.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(2.2f);
                    foreach (var _ in card.Exams) cols.RelativeColumn(1f);
                    cols.RelativeColumn(1.1f);
                    cols.RelativeColumn(0.7f);
                });

                // These static helpers are passed to Element to style header and body cells alike.
                static IContainer Head(IContainer c) => c
                    .Background("#E2E8F0").BorderBottom(0.75f).BorderColor("#0F172A")
                    .Padding(4).DefaultTextStyle(t => t.Bold().FontSize(8.5f));
                static IContainer Body(IContainer c) => c
                    .BorderBottom(0.5f).BorderColor(Line).PaddingVertical(4).PaddingHorizontal(4);

                t.Header(h =>
                {
                    h.Cell().Element(Head).Text("Subject");
                    foreach (var exam in card.Exams)
                        h.Cell().Element(Head).AlignCenter().Text(exam.Name);
                    h.Cell().Element(Head).AlignCenter().Text("Total");
                    h.Cell().Element(Head).AlignCenter().Text("Grade");
                });

                foreach (var s in r.Subjects)
                {
                    t.Cell().Element(Body).Text(s.Subject.Name).SemiBold();
                    foreach (var exam in card.Exams)
                    {
                        // A missing mark for this exam gives null and shows a dash. The "/ max"
                        // suffix appears only when a paper exists for the (exam, subject) pair, so
                        // a display of "45" with a 50-mark paper reads "45 / 50", and with no
                        // paper just "45".
                        var m = s.ByExam.GetValueOrDefault(exam.Id);
                        var max = card.Papers.TryGetValue((exam.Id, s.Subject.Id), out var p)
                            ? $" / {p.MaxMarks}" : "";
                        t.Cell().Element(Body).AlignCenter()
                            .Text(m is null ? "—" : m.Display + max);
                    }
                    var total = t.Cell().Element(Body).AlignCenter()
                        .Text($"{s.Obtained} / {s.Max}");
                    // Red is applied only to a complete subject that failed, so a subject with
                    // marks still missing is not flagged.
                    if (!s.Passed && s.Complete) total.FontColor("#B91C1C");
                    t.Cell().Element(Body).AlignCenter().Text(s.Grade).Bold();
                }
            });

            col.Item().PaddingTop(2).Background("#F1F5F9").Padding(8).Row(row =>
            {
                Box(row, "Total marks", $"{r.Obtained} / {r.Max}");
                // The "0.##" format drops trailing zeros: 78.5 shows as "78.5%" and 80 as "80%".
                Box(row, "Percentage", $"{r.Percent:0.##}%");
                Box(row, "Grade", r.Grade);
                // With rank 3 and ClassSize 40 this shows "3 of 40"; a null rank shows a dash.
                Box(row, "Rank", r.Rank is { } rank ? $"{rank} of {card.ClassSize}" : "—");
                Box(row, "Result", r.ResultText);
            });

            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("Attendance").Bold();
                    var a = card.Attendance;
                    // A null summary or zero marked days shows "Not recorded". Half days count as
                    // half: Present 150, HalfDay 3 and MarkedDays 160 give "151.5 of 160 days".
                    c.Item().Text(a is { MarkedDays: not 0 }
                        ? $"{a.Present + a.HalfDay * 0.5m:0.#} of {a.MarkedDays} days ({a.Percent:0.#}%)"
                        : "Not recorded").FontColor(Muted);
                });
                // The remarks column takes twice the width of the attendance column.
                row.RelativeItem(2).Column(c =>
                {
                    c.Item().Text("Class teacher's remarks").Bold();
                    // MinHeight keeps at least 28 points of space, and blank remarks become a
                    // single space so the cell is still drawn.
                    c.Item().MinHeight(28).Text(string.IsNullOrWhiteSpace(card.Remarks)
                        ? " " : card.Remarks)
                        .FontColor(Muted);
                });
            });

            col.Item().PaddingTop(30).Row(row =>
            {
                // Three equal columns, each with a line above its caption.
                foreach (var who in new[] { "Class teacher", "Principal", "Parent / guardian" })
                    row.RelativeItem().PaddingHorizontal(10).Column(c =>
                    {
                        c.Item().LineHorizontal(0.75f).LineColor(Muted);
                        c.Item().AlignCenter().Text(who).FontSize(8.5f).FontColor(Muted);
                    });
            });

            col.Item().PaddingTop(10).Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7.5f).FontColor(Muted));
                t.Span("Grading: ").SemiBold();
                // The legend expects bands ordered from the highest MinPercent down. The first
                // band tops out at 100, and each later band ends 0.01 below the previous band's
                // minimum: bands A at 90 and B at 75 give "A 90–100%" and "B 75–89.99%". An empty
                // scale leaves only "Grading: ".
                var bands = _scale.Bands.ToList();
                for (var i = 0; i < bands.Count; i++)
                {
                    var upper = i == 0 ? 100m : bands[i - 1].MinPercent - 0.01m;
                    t.Span($"{bands[i].Grade} {bands[i].MinPercent:0.##}–{upper:0.##}%");
                    if (i < bands.Count - 1) t.Span("  ·  ");
                }
            });
        });
    }

    /// <summary>
    /// Only the value cell is bolded; the label always stays small and muted.
    /// </summary>
    private static void Pair(string label, string value, bool bold, TableDescriptor t)
    {
        t.Cell().PaddingVertical(2).Text(label).FontSize(8.5f).FontColor(Muted);
        var v = t.Cell().PaddingVertical(2).Text(value);
        if (bold) v.Bold();
    }

    /// <summary>
    /// Each call adds another equal-width column, so the five summary calls split the row into
    /// fifths.
    /// </summary>
    private static void Box(RowDescriptor row, string label, string value) =>
        row.RelativeItem().Column(c =>
        {
            c.Item().Text(label).FontSize(8).FontColor(Muted);
            c.Item().Text(value).Bold().FontSize(12);
        });
}
