/*
 * Lays out a fee receipt as a QuestPDF document from a receipt, the school profile and the receipt
 * settings. Compose picks one of three page layouts from the configured format: a single A5 copy,
 * an 80 mm continuous thermal strip, or an A4 sheet with school and parent copies. The A5 and A4
 * layouts share ComposeCopy, and every layout uses ComposeItems. ComposeItems builds the fee table
 * from GroupedLines and adds subtotal, fine, discount and total rows. Amounts are printed with
 * Indian digit grouping, and the receipt number always uses the configured prefix.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Common;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Settings;

namespace SchoolMS.Reports;

public sealed class ReceiptDocument : IDocument
{
    private readonly Receipt _receipt;
    private readonly SchoolProfile _school;
    /// <summary>
    /// Receipt layout, number prefix and footer text are read from the settings once, in the
    /// constructor, and reused by every layout.
    /// </summary>
    private readonly ReceiptFormat _format;
    private readonly string _prefix;
    private readonly string _footer;

    /// <summary>
    /// Hex colours for body text, muted labels and light table row borders.
    /// </summary>
    private const string TextColor = "#0F172A";
    private const string MutedColor = "#475569";
    private const string LineColor = "#CBD5E1";

    public ReceiptDocument(Receipt receipt, SchoolProfile school, AppSettings settings)
    {
        // Runs before any page is composed; every page style below uses PdfSetup.Fonts.
        PdfSetup.EnsureInitialized();
        _receipt = receipt;
        _school = school;
        _format = settings.ReceiptFormat;
        _prefix = settings.ReceiptPrefix;
        _footer = settings.ReceiptFooter;
    }

    /// <summary>
    /// The title uses the same prefixed receipt number that is printed on the receipt.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"Fee receipt {_receipt.Number(_prefix)}",
        Author = _school.Name,
        Creator = "SchoolMS",
    };

    /// <summary>
    /// The page layout is chosen by the configured receipt format; any value other than A5 or
    /// Thermal80mm falls through to the two-copy A4 sheet.
    /// </summary>
    public void Compose(IDocumentContainer container)
    {
        switch (_format)
        {
            case ReceiptFormat.A5:
                container.Page(page =>
                {
                    page.Size(PageSizes.A5);
                    page.Margin(10, Unit.Millimetre);
                    page.DefaultTextStyle(t => t.FontFamily(PdfSetup.Fonts).FontSize(9).FontColor(TextColor));
                    page.Content().Element(c => ComposeCopy(c, "Receipt"));
                });
                break;

            case ReceiptFormat.Thermal80mm:
                container.Page(page =>
                {
                    // Width is fixed at 80 mm and the height grows with the content, so a thermal
                    // receipt comes out as one strip rather than several pages.
                    page.ContinuousSize(80, Unit.Millimetre);
                    page.Margin(4, Unit.Millimetre);
                    page.DefaultTextStyle(t => t.FontFamily(PdfSetup.Fonts).FontSize(8).FontColor(TextColor));
                    page.Content().Element(c => ComposeThermal(c));
                });
                break;

            default:
                // Two identical copies on one sheet, divided by a dashed line.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(10, Unit.Millimetre);
                    page.DefaultTextStyle(t => t.FontFamily(PdfSetup.Fonts).FontSize(9).FontColor(TextColor));
                    page.Content().Column(col =>
                    {
                        // Each copy is held to 130 mm. Two copies, the 4 mm padding above and
                        // below the divider, and the 10 mm margins come to about 288 mm, which
                        // fits the 297 mm A4 height.
                        col.Item().Height(130, Unit.Millimetre).Element(c => ComposeCopy(c, "School copy"));
                        col.Item().PaddingVertical(4, Unit.Millimetre).LineHorizontal(0.75f)
                            .LineDashPattern([4f, 3f])
                            .LineColor(Colors.Grey.Medium);
                        col.Item().Height(130, Unit.Millimetre).Element(c => ComposeCopy(c, "Parent copy"));
                    });
                });
                break;
        }
    }

    private void ComposeCopy(IContainer container, string copyLabel)
    {
        // Layers keep the receipt content in the primary layer, and the cancellation mark is drawn
        // above it without moving that content.
        container.Layers(layers =>
        {
            layers.PrimaryLayer().Column(col =>
            {
                col.Spacing(6);
                col.Item().Element(ComposeSchoolHeader);

                col.Item().LineHorizontal(1).LineColor(TextColor);

                col.Item().Row(row =>
                {
                    row.RelativeItem()
                        .Text("FEE RECEIPT").Bold().FontSize(12).LetterSpacing(0.05f);
                    row.RelativeItem().AlignRight()
                        .Text(copyLabel).FontSize(8).FontColor(MutedColor);
                });

                // Four columns hold two label/value pairs per row, so the eight InfoCell calls
                // fill four rows in call order.
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(58);
                        c.RelativeColumn();
                        c.ConstantColumn(58);
                        c.RelativeColumn();
                    });

                    InfoCell(t, "Receipt no.", _receipt.Number(_prefix), bold: true);
                    InfoCell(t, "Date", Formats.ToDisplay(_receipt.ReceiptDate));
                    InfoCell(t, "Student", _receipt.StudentName, bold: true);
                    InfoCell(t, "Adm. no.", _receipt.AdmissionNo);
                    InfoCell(t, "Father", _receipt.FatherName);
                    InfoCell(t, "Class", _receipt.ClassSection);
                    InfoCell(t, "Session", _receipt.SessionName);
                    InfoCell(t, "Payment", PaymentText());
                });

                // The non-compact table adds a serial-number column and a wider amount column.
                col.Item().Element(c => ComposeItems(c, compact: false));

                col.Item().Text(AmountInWords.Rupees(_receipt.Total)).Italic().FontSize(8.5f);

                col.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem()
                    .Column(c =>
                    {
                        // The Remarks line appears only when remarks are present; the footer and
                        // the received-by line are always shown.
                        if (!string.IsNullOrWhiteSpace(_receipt.Remarks))
                            c.Item().Text("Remarks: " + _receipt.Remarks).FontSize(8).FontColor(MutedColor);
                        c.Item().Text(_footer).FontSize(7.5f).FontColor(MutedColor);
                        c.Item().Text("Received by " + _receipt.CreatedByName)
                            .FontSize(7.5f).FontColor(MutedColor);
                    });

                    // A fixed 140-point column sits at the bottom of the row, and 18 points of
                    // padding leave room to sign above the line.
                    row.ConstantItem(140).AlignBottom().Column(c =>
                    {
                        c.Item().PaddingTop(18)
                            .LineHorizontal(0.75f).LineColor(MutedColor);
                        c.Item().AlignCenter().Text("Authorised signature")
                            .FontSize(7.5f).FontColor(MutedColor);
                    });
                });
            });

            if (_receipt.IsCancelled)
            {
                // The text is rotated 20 degrees, and the eight-digit colour carries an alpha
                // byte, so content below stays readable through the watermark.
                layers.Layer().AlignCenter().AlignMiddle().Rotate(-20)
                .Text("CANCELLED").Bold().FontSize(48).LetterSpacing(0.1f)
                .FontColor("#55DC2626");
            }
        });
    }

    private void ComposeSchoolHeader(IContainer container)
    {
        container.Row(row =>
        {
            // The logo is drawn only for a non-null, non-empty byte array. The same test below
            // drops the left padding, so without a logo the name starts at the edge.
            if (_school.Logo is { Length: > 0 } logo)
            {
                row.ConstantItem(46).Height(46)
                .Image(logo).FitArea();
            }

            row.RelativeItem().PaddingLeft(_school.Logo is { Length: > 0 } ? 10 : 0)
            .Column(c =>
            {
                c.Item().Text(_school.Name).Bold().FontSize(14);
                if (!string.IsNullOrWhiteSpace(_school.FullAddress))
                    c.Item().Text(_school.FullAddress).FontSize(8).FontColor(MutedColor);
                // Blank parts become null and are filtered out before the join. For example, phone
                // and email set with no affiliation gives "Phone …  ·  email". When all three are
                // blank the result is empty and the line is skipped.
                var contact = string.Join("  ·  ",
                    new[]
                    {
                        string.IsNullOrWhiteSpace(_school.Phone) ? null : "Phone " + _school.Phone,
                        string.IsNullOrWhiteSpace(_school.Email) ? null : _school.Email,
                        string.IsNullOrWhiteSpace(_school.AffiliationNo)
                            ? null : _school.Board + " Affiliation " + _school.AffiliationNo,
                    }.Where(s => s is not null));
                if (contact.Length > 0)
                    c.Item().Text(contact).FontSize(8).FontColor(MutedColor);
            });
        });
    }

    /// <summary>
    /// Adds exactly two cells, a muted label and its value. The table fills cells left to right, so
    /// the order of calls decides where each pair lands.
    /// </summary>
    private static void InfoCell(TableDescriptor table, string label, string value, bool bold = false)
    {
        table.Cell().PaddingVertical(1.5f).Text(label).FontSize(8).FontColor(MutedColor);
        var text = table.Cell().PaddingVertical(1.5f).Text(value);
        if (bold) text.Bold();
    }

    /// <summary>Collapses heads that appear more than once into a single row with a combined period.</summary>
    private IEnumerable<(string Head, Money Amount)> GroupedLines() =>
        _receipt.Lines.GroupBy(l => l.FeeHeadName).Select(g =>
            (Head: g.Count() == 1 ? g.Key + " — " + g.First().PeriodLabel
                                  : g.Key + " — " + string.Join(", ", g.Select(x => x.PeriodLabel)),
             Amount: g.Aggregate(Money.Zero, (s, l) => s + l.Amount)));

    /// <summary>
    /// The compact form is used by the thermal layout and drops the serial column. Rows come from
    /// GroupedLines, which merges lines with the same fee head and sums them. For example, tuition
    /// lines of 1000 each for two periods become one row "Tuition — Apr, May" showing 2,000.00.
    /// </summary>
    private void ComposeItems(IContainer container, bool compact)
    {
        container.Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                if (!compact) c.ConstantColumn(24);
                c.RelativeColumn();
                c.ConstantColumn(compact ? 60 : 85);
            });

            t.Header(h =>
            {
                if (!compact) h.Cell().Element(HeaderCell).Text("#");
                h.Cell().Element(HeaderCell).Text("Particulars");
                h.Cell().Element(HeaderCell).AlignRight().Text("Amount (₹)");
            });

            // The counter only advances in the non-compact form, because the increment sits inside
            // the condition.
            int i = 1;
            foreach (var (head, amount) in GroupedLines())
            {
                if (!compact)
                    t.Cell().Element(BodyCell).Text((i++).ToString(Formats.Invariant));
                t.Cell().Element(BodyCell).Text(head);
                t.Cell().Element(BodyCell).AlignRight().Text(Amount(amount));
            }

            // A subtotal row is printed only when a fine or discount makes it differ in meaning
            // from the total; otherwise only the total row follows the items.
            if (_receipt.Fine > Money.Zero || _receipt.Discount > Money.Zero)
                Summary("Subtotal", _receipt.LinesTotal, strong: false);
            if (_receipt.Fine > Money.Zero)
                Summary("Late fine", _receipt.Fine, strong: false);
            if (_receipt.Discount > Money.Zero)
                Summary("Less: discount", new Money(-_receipt.Discount.Paise), strong: false);

            Summary("Total paid", _receipt.Total, strong: true);

            // Local helper that adds rows to the table t above. The label spans every column
            // except the amount column: two in the full form (serial and particulars), one in
            // compact. Only the strong row is bolded and enlarged.
            void Summary(string label, Money amount, bool strong = false)
            {
                t.Cell().ColumnSpan(compact ? 1u : 2u)
                    .PaddingVertical(2)
                    .AlignRight().Text(label).Bold();
                var cell = t.Cell().PaddingVertical(2).AlignRight().Text(Amount(amount));
                if (strong) cell.Bold().FontSize(compact ? 10 : 11);
            }
        });
    }

    /// <summary>
    /// Narrow single-column layout with centred header lines and dashed separators. Here
    /// cancellation is shown in the title text instead of a watermark layer.
    /// </summary>
    private void ComposeThermal(IContainer container)
    {
        container.Column(col =>
        {
            col.Spacing(3);

            col.Item().AlignCenter().Text(_school.Name).Bold().FontSize(11);
            if (!string.IsNullOrWhiteSpace(_school.FullAddress))
                col.Item().AlignCenter().Text(_school.FullAddress).FontSize(7);
            if (!string.IsNullOrWhiteSpace(_school.Phone))
                col.Item().AlignCenter().Text("Ph. " + _school.Phone).FontSize(7);

            col.Item().PaddingVertical(2).LineHorizontal(0.5f)
            .LineDashPattern([3, 2]);

            // The cancelled state is marked here, since this layout has no watermark layer.
            col.Item().AlignCenter().Text(_receipt.IsCancelled ? "FEE RECEIPT — CANCELLED" : "FEE RECEIPT").Bold();
            col.Item().Text("No: " + _receipt.Number(_prefix) + "    Date: " + Formats.ToDisplay(_receipt.ReceiptDate));
            col.Item().Text("Student: " + _receipt.StudentName).Bold();
            col.Item().Text("Adm: " + _receipt.AdmissionNo + "    Class: " + _receipt.ClassSection);
            col.Item().Text("Father: " + _receipt.FatherName);

            col.Item().PaddingVertical(2).LineHorizontal(0.5f)
            .LineDashPattern([3, 2]);

            col.Item().Element(c => ComposeItems(c, compact: true));

            col.Item().Text(AmountInWords.Rupees(_receipt.Total)).Italic().FontSize(7);
            col.Item().Text("Paid by " + PaymentText()).FontSize(7);

            col.Item().PaddingVertical(2).LineHorizontal(0.5f)
            .LineDashPattern([3, 2]);

            col.Item().AlignCenter().Text(_footer).FontSize(6.5f);
            col.Item().AlignCenter().Text("Received by " + _receipt.CreatedByName).FontSize(6.5f);
        });
    }

    /// <summary>
    /// Payment mode description, with the reference added in parentheses only when it is non-blank.
    /// </summary>
    private string PaymentText() =>
    string.IsNullOrWhiteSpace(_receipt.Reference)
        ? FeeText.Describe(_receipt.PaymentMode)
        : FeeText.Describe(_receipt.PaymentMode) + " (" + _receipt.Reference + ")";

    /// <summary>
    /// en-IN uses 3 then 2 digit groups, so 123456.5 rupees prints as "1,23,456.50".
    /// </summary>
    private static string Amount(Money m) =>
        m.Rupees.ToString("#,##,##0.00", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// Header cells get a darker, thicker bottom border and bold 8-point text, applied through the
    /// default text style.
    /// </summary>
    private static IContainer HeaderCell(IContainer c) =>
    c.BorderBottom(0.75f).BorderColor(TextColor)
    .PaddingVertical(3)
    .DefaultTextStyle(t => t.Bold().FontSize(8));

    /// <summary>
    /// Body rows get a thinner border in the light line colour.
    /// </summary>
    private static IContainer BodyCell(IContainer c) =>
    c.BorderBottom(0.5f).BorderColor(LineColor)
        .PaddingVertical(3);
}
