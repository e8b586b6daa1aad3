/*
 * Renders a report table as a PDF document, with the school's name and address, a print timestamp
 * and the report title in the header, the rows in a bordered table, and a row count and page
 * numbering in the footer. The constructor calls the shared PDF setup before storing its inputs.
 * GetMetadata labels the file, and Compose lays out one page template that repeats as the table
 * flows over further pages. Each column's width and alignment are applied to every header, data
 * and totals cell.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Reporting;

namespace SchoolMS.Reports;

public sealed class TableReportDocument : IDocument
{
    private readonly ReportTable _report;
    private readonly SchoolProfile _school;

    public TableReportDocument(ReportTable report, SchoolProfile school)
    {
        PdfSetup.EnsureInitialized();
        _report = report;
        _school = school;
    }

    public DocumentMetadata GetMetadata() => new()
    {
        Title = _report.Title,
        Author = _school.Name,
        Creator = "SchoolMS"
    };

    public void Compose(IDocumentContainer container) => container.Page(page =>
    {
        // The report's Landscape flag selects rotated A4; otherwise portrait A4.
        page.Size(_report.Landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
        page.Margin(12, Unit.Millimetre);
        page.DefaultTextStyle(t => t.FontFamily(PdfSetup.Fonts).FontSize(8.5f).FontColor("#0F172A"));

        page.Header().PaddingBottom(8).Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(_school.Name).Bold().FontSize(13);
                    if (!string.IsNullOrWhiteSpace(_school.FullAddress))
                    {
                        c.Item().Text(_school.FullAddress).FontSize(7.5f).FontColor("#475569");
                    }
                });
                // The timestamp uses the local clock when the document is composed. The fixed
                // 160-point box leaves the rest of the row to the school name.
                row.ConstantItem(160).AlignRight().Text(
                    $"Printed {DateTime.Now:dd-MMM-yyyy hh:mm tt}")
                    .FontSize(7.5f).FontColor("#475569");
            });
            col.Item().PaddingTop(6).Text(_report.Title).Bold().FontSize(12);
            if (!string.IsNullOrWhiteSpace(_report.Subtitle))
            {
                col.Item().Text(_report.Subtitle).FontSize(8.5f).FontColor("#475569");
            }
        });

        page.Content().Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                foreach (var column in _report.Columns)
                {
                    // Widths are relative shares, so widths 2, 1, 1 give the first column half the
                    // table.
                    c.RelativeColumn(column.Width);
                }
            });
            // The table header repeats at the top of each page the table spans.
            t.Header(h =>
            {
                foreach (var column in _report.Columns)
                {
                    Align(h.Cell().Background("#F1F5F9")
                            .BorderBottom(0.75f).BorderColor("#0F172A").Padding(4),
                        column.Align)
                        .Text(column.Header).Bold().FontSize(8);
                }
            });
            foreach (var row in _report.Rows)
            {
                // Cells are counted by columns, not row length. With 3 columns, a 2-value row gets
                // an empty third cell and extra values are dropped, so the grid stays aligned.
                for (var i = 0; i < _report.Columns.Count; i++)
                {
                    Align(t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(4),
                            _report.Columns[i].Align)
                        .Text(i < row.Length ? row[i] : "");
                }
            }
            // The totals row is optional. When it is null, the table ends after the data rows.
            if (_report.Totals is { } totals)
            {
                for (var i = 0; i < _report.Columns.Count; i++)
                {
                    Align(t.Cell().BorderTop(0.75f).BorderColor("#0F172A").Padding(4),
                            _report.Columns[i].Align)
                        .Text(i < totals.Length ? totals[i] : "").Bold();
                }
            }
        });

        page.Footer().Row(row =>
        {
            // This counts data rows only; the totals row is excluded.
            row.RelativeItem().Text($"{_report.Rows.Count} rows")
                .FontSize(7.5f).FontColor("#94A3B8");
            row.RelativeItem().AlignRight().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7.5f).FontColor("#94A3B8"));
                t.Span("Page ");
                t.CurrentPageNumber();
                t.Span(" of ");
                t.TotalPages();
            });
        });
    });

    /// <summary>
    /// Any value other than Right or Center falls back to left alignment.
    /// </summary>
    private static IContainer Align(IContainer c, ColumnAlign align) => align switch
    {
        ColumnAlign.Right => c.AlignRight(),
        ColumnAlign.Center => c.AlignCenter(),
        _ => c.AlignLeft()
    };
}
