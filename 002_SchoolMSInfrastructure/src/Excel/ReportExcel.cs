/*
 * Writes a ReportTable to a one-sheet .xlsx file: school name, title and subtitle in rows 1–3,
 * headers in row 5, data from row 6, and an optional bold totals row straight after. Right-aligned
 * cells that parse as numbers are stored as real numbers, so Excel can sum and format them.
 */
using ClosedXML.Excel;
using SchoolMS.Core.Reporting;

namespace SchoolMS.Infrastructure.Excel;

public static class ReportExcel
{
    public static void Export(string path, ReportTable report, string schoolName)
    {
        using var wb = new XLWorkbook();
        // Excel caps sheet names at 31 characters and rejects some symbols, so only letters,
        // digits and spaces are kept, cut to 31, with "Report" when nothing is left.
        var safeTitle = new string(report.Title.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());
        var sheet = wb.Worksheets.Add(safeTitle.Length == 0 ? "Report" : safeTitle[..Math.Min(safeTitle.Length, 31)]);

        sheet.Cell(1, 1).SetValue(schoolName).Style.Font.SetBold().Font.SetFontSize(13);
        sheet.Cell(2, 1).SetValue(report.Title).Style.Font.SetBold();
        sheet.Cell(3, 1).SetValue(report.Subtitle);

        for (var i = 0; i < report.Columns.Count; i++)
        {
            var cell = sheet.Cell(5, i + 1);
            cell.SetValue(report.Columns[i].Header);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        }

        var row = 6;
        foreach (var values in report.Rows)
        {
            WriteRow(sheet, row++, values, report.Columns);
        }

        if (report.Totals is { } totals)
        {
            WriteRow(sheet, row, totals, report.Columns);
            sheet.Row(row).Style.Font.Bold = true;
            sheet.Row(row).Style.Border.TopBorder = XLBorderStyleValues.Thin;
        }

        // Widths are measured from the header down to row 505 at most; row is not advanced after
        // the totals row, so that row is included.
        sheet.Columns(1, report.Columns.Count).AdjustToContents(5, Math.Min(row, 505));
        sheet.SheetView.FreezeRows(5);
        wb.SaveAs(path);
    }

    private static void WriteRow(IXLWorksheet sheet, int row, string[] values, IReadOnlyList<ReportColumn> columns)
    {
        // Stops at the shorter of columns and values, so extra values are dropped and missing ones
        // leave cells blank.
        for (var i = 0; i < columns.Count && i < values.Length; i++)
        {
            var cell = sheet.Cell(row, i + 1);
            var text = values[i];
            // Example: "₹1,250.50" in a right-aligned column becomes 1250.50 with format #,##0.00,
            // and "1,200" becomes 1200 with #,##0. Text that fails to parse stays text.
            var numeric = text.Replace("₹", "").Replace(",", "").Trim();
            if (columns[i].Align == ColumnAlign.Right
                && decimal.TryParse(numeric, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                cell.SetValue(number);
                cell.Style.NumberFormat.Format = text.Contains('.') ? "#,##0.00" : "#,##0";
            }
            else
            {
                cell.SetValue(text);
            }
        }
    }
}
