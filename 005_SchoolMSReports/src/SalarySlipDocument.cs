/*
 * Renders payroll slips into a PDF through QuestPDF, two slips to each portrait A4 page. Compose
 * splits the slip list into pairs and opens one page per pair, stacking the first slip, then a
 * divider and the second slip when there is one. Slip draws a single slip: the school header, the
 * employee table, the earnings and deductions tables, the net pay band and the signature footer.
 * It hands each pay table to Lines. The constructor stores the slips and the school profile that
 * these later calls read.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Common;
using SchoolMS.Core.Payroll;

namespace SchoolMS.Reports;

/// <summary>Printable salary slip(s) — two per A4 page.</summary>
public sealed class SalarySlipDocument : IDocument
{
    /// <summary>
    /// Accent colours the borders, headings and net amount, Muted colours the labels, and Line
    /// colours the row borders inside the pay tables.
    /// </summary>
    private const string Accent = "#1E3A8A";
    private const string Muted = "#475569";
    private const string Line = "#CBD5E1";

    private readonly IReadOnlyList<PayrollSlip> _slips;
    private readonly SchoolProfile _school;

    public SalarySlipDocument(IReadOnlyList<PayrollSlip> slips, SchoolProfile school)
    {
        // Runs the shared PDF setup when the document is constructed, before Compose reads
        // PdfSetup.Fonts.
        PdfSetup.EnsureInitialized();
        _slips = slips;
        _school = school;
    }

    public DocumentMetadata GetMetadata() => new DocumentMetadata
    {
        Title = "Salary slips",
        Author = _school.Name,
        Creator = "SchoolMS",
    };

    public void Compose(IDocumentContainer container)
    {
        // Two slips on a page (portrait), separated by a thin divider line.
        foreach (var pair in _slips.Chunk(2))
        {
            // Chunk(2) turns five slips into pages holding 2, 2 and 1 slips. An empty list
            // produces no page at all.
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(10, Unit.Millimetre);
                page.DefaultTextStyle(t => t.FontFamily(PdfSetup.Fonts).FontSize(9).FontColor("#0F172A"));

                page.Content().Column(col =>
                {
                    // Each slip box is fixed at 133 mm. A4 is 297 mm high, and 10 mm margins leave
                    // 277 mm, so two slips use 266 mm and the 8 mm divider padding plus its line
                    // fits in the rest.
                    col.Item().Height(133, Unit.Millimetre).Element(c => Slip(c, pair[0]));
                    // A trailing odd slip gets no divider and leaves the lower half of its page
                    // blank.
                    if (pair.Length > 1)
                    {
                        col.Item().PaddingVertical(4, Unit.Millimetre).LineHorizontal(0.5f, Unit.Point).LineColor("#94A3B8");
                        col.Item().Height(133, Unit.Millimetre).Element(c => Slip(c, pair[1]));
                    }
                });
            });
        }
    }

    private void Slip(IContainer container, PayrollSlip slip)
    {
        container
            .Border(0.8f).BorderColor(Accent)
            .Padding(12, Unit.Point)
            .Column(col =>
            {
                col.Spacing(7, Unit.Point);

                col.Item().Row(row =>
                {
                    // The logo is drawn only when it is present and non-empty, in a 42-point
                    // square scaled to fit.
                    if (_school.Logo is { Length: > 0 } logo)
                    {
                        row.ConstantItem(42, Unit.Point).Height(42, Unit.Point).Image(logo).FitArea();
                    }

                    // This repeats the logo test so the school name sits flush left when there is
                    // no logo.
                    row.RelativeItem().PaddingLeft(_school.Logo is { Length: > 0 } ? 8 : 0, Unit.Point)
                        .AlignMiddle().Column(c =>
                        {
                            c.Item().Text(_school.Name).Bold().FontSize(14).FontColor(Accent);
                            if (!string.IsNullOrWhiteSpace(_school.FullAddress))
                            {
                                c.Item().Text(_school.FullAddress).FontSize(8).FontColor(Muted);
                            }
                        });

                    row.ConstantItem(150, Unit.Point).AlignRight().AlignMiddle().Column(c =>
                    {
                        c.Item().AlignRight().Text("SALARY SLIP").Bold().FontSize(11).LetterSpacing(0.06f).FontColor(Accent);
                        c.Item().AlignRight().Text(PayMonth.Display(slip.Month)).SemiBold().FontSize(10);
                    });
                });

                col.Item().LineHorizontal(0.75f, Unit.Point).LineColor(Accent);

                // employee block
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(78, Unit.Point);
                        c.RelativeColumn();
                        c.ConstantColumn(78, Unit.Point);
                        c.RelativeColumn();
                    });

                    // Br adds two cells per call, and the table has four columns, so each row
                    // holds two label–value pairs. The ten calls therefore fill five rows, with
                    // Employee beside Employee code and so on.
                    var s = slip.Staff;
                    Br("Employee", s.Name);
                    Br("Employee code", s.EmployeeCode);
                    Br("Designation", s.Designation);
                    Br("Department", s.Department);
                    Br("Date of joining", s.JoinDate.ToDisplay());
                    Br("PAN", s.Pay.Pan);
                    // Any payment mode other than bank transfer or cheque prints as "Cash". The
                    // paid date is appended only when PaidOn has a value.
                    Br("Paid by",
                        (s.Pay.PaymentMode switch { SalaryPaymentMode.BankTransfer => "Bank transfer", SalaryPaymentMode.Cheque => "Cheque", _ => "Cash" })
                        + (slip.PaidOn is { } d ? $" on {d.ToDisplay()}" : ""));
                    Br("UAN", s.Pay.Uan);
                    // Blank parts are dropped before joining. If all three are blank, the empty
                    // result makes Br print a dash.
                    Br("Bank", string.Join(" · ", new[] { s.Pay.BankName, s.Pay.BankAccount, s.Pay.Ifsc }.Where(x => !string.IsNullOrWhiteSpace(x))));
                    // The "0.#" format shows a decimal only when one is needed, for example "29.5
                    // paid · 0 loss of pay".
                    Br("Days", $"{slip.DaysInMonth} in month · {slip.PaidDays:0.#} paid · {slip.LopDays:0.#} loss of pay");

                    void Br(string label, string value)
                    {
                        t.Cell().PaddingVertical(1.5f, Unit.Point).Text(label).FontColor(Muted).FontSize(8);
                        // Null or whitespace values print as an em dash, so no cell is left empty.
                        t.Cell().PaddingVertical(1.5f, Unit.Point).Text(string.IsNullOrWhiteSpace(value) ? "—" : value).SemiBold();
                    }
                });

                // earnings vs deductions
                col.Item().PaddingTop(2).Row(row =>
                {
                    // The totals passed here come from the slip's Gross and TotalDeductions and
                    // are not summed from the lines.
                    row.RelativeItem().Element(c => Lines(c, "Earnings", slip.Earnings, "Gross earnings", slip.Gross));
                    row.ConstantItem(10);
                    row.RelativeItem().Element(c => Lines(c, "Deductions", slip.Deductions, "Total deductions", slip.TotalDeductions));
                });

                // net pay
                col.Item().Background("#EEF2FF").Padding(8, Unit.Point).Row(row =>
                {
                    row.RelativeItem().AlignMiddle().Column(c =>
                    {
                        c.Item().Text("Net pay").FontSize(8).FontColor(Muted);
                        // The amount in words sits under the label, and the numeric amount is
                        // drawn right-aligned beside it.
                        c.Item().Text(AmountInWords.Rupees(slip.Net)).FontSize(8.5f).Italic();
                    });
                    row.ConstantItem(140, Unit.Point).AlignRight().AlignMiddle()
                        .Text(slip.Net.ToString()).Bold().FontSize(15).FontColor(Accent);
                });

                if (!string.IsNullOrWhiteSpace(slip.Remarks))
                {
                    col.Item().Text(t =>
                    {
                        t.Span("Remarks: ").FontColor(Muted);
                        t.Span(slip.Remarks);
                    });
                }

                // ExtendVertical takes up whatever height is left in the fixed 133 mm box, which
                // pushes the footer and signature line to the bottom of the slip.
                col.Item().ExtendVertical().AlignBottom().Row(row =>
                {
                    row.RelativeItem().AlignBottom()
                        .Text("This is a computer-generated salary slip.").FontSize(7).FontColor("#94A3B8");
                    row.ConstantItem(140, Unit.Point).AlignBottom().Column(c =>
                    {
                        c.Item().LineHorizontal(0.6f, Unit.Point).LineColor(Muted);
                        c.Item().AlignCenter().Text("Authorised signatory").FontSize(7.5f).FontColor(Muted);
                    });
                });
            });
    }

    /// <summary>
    /// Builds a two-column table with names in the flexible column and amounts right-aligned in an
    /// 80-point column. It has a shaded header, one bordered row per pay line, and a bold total row
    /// under a heavier top rule. The total is displayed as given.
    /// </summary>
    private static void Lines(IContainer container, string title, IReadOnlyList<PayLine> lines, string totalLabel, Money total)
    {
        container.Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                c.RelativeColumn();
                c.ConstantColumn(80, Unit.Point);
            });

            t.Header(h =>
            {
                h.Cell().Background("#E2E8F0").Padding(4, Unit.Point).Text(title).Bold().FontSize(8.5f);
                h.Cell().Background("#E2E8F0").Padding(4, Unit.Point).AlignRight().Text("Amount").Bold().FontSize(8.5f);
            });

            // With no lines, a single "None" cell spanning both columns fills the space between
            // the header and the total row.
            if (lines.Count == 0)
            {
                t.Cell().ColumnSpan(2).BorderBottom(0.5f, Unit.Point).BorderColor(Line).Padding(4, Unit.Point).Text("None").FontColor(Muted);
            }

            foreach (var l in lines)
            {
                t.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(Line).Padding(4, Unit.Point).Text(l.Name);
                t.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(Line).Padding(4, Unit.Point).AlignRight().Text(l.Amount.ToString());
            }

            t.Cell().BorderTop(0.75f, Unit.Point).BorderColor("#0F172A").Padding(4, Unit.Point).Text(totalLabel).Bold();
            t.Cell().BorderTop(0.75f, Unit.Point).BorderColor("#0F172A").Padding(4, Unit.Point).AlignRight().Text(total.ToString()).Bold();
        });
    }
}
