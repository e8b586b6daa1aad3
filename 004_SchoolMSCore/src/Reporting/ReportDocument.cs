namespace SchoolMS.Core.Reporting;

/// <summary>Column alignment for the table's data cells.</summary>
public enum ColumnAlign { Left, Right, Center }

/// <summary>One table column: header text, relative width weight, alignment.</summary>
public sealed record ReportColumn(string Header, float Width = 1, ColumnAlign Align = ColumnAlign.Left);

/// <summary>
/// A uniform report: a title, an optional subtitle, a columnar table (optionally with a
/// totals row), in portrait or landscape.
/// </summary>
public sealed class ReportTable
{
    public required string Title { get; init; }
    public string Subtitle { get; init; } = "";     // e.g. school name / period / generated-at line
    /// <summary>
    /// Widths are relative weights, so 2 next to two 1s gives that column half the table width.
    /// </summary>
    public required IReadOnlyList<ReportColumn> Columns { get; init; }
    /// <summary>
    /// Each row is a plain string array read in column order, one cell per column.
    /// </summary>
    public required IReadOnlyList<string[]> Rows { get; init; }
    public string[]? Totals { get; init; }          // optional bold totals row, same count as Columns
    public bool Landscape { get; init; }            // A4 landscape — for wide roster/ledger reports
}
