using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SchoolMS.Core.Reporting;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Binds a <see cref="ReportTable"/> to a <see cref="DataGrid"/> at RUNTIME — the column count and order are
/// decided by the data (the report builder), so this can never be compile-time XAML. Every column
/// is plain text with an uppercase header; a totals row, when present, is appended last and flagged.
/// </summary>
public static class ReportGrid
{
    public static readonly DependencyProperty TableProperty =
        DependencyProperty.RegisterAttached("Table", typeof(ReportTable), typeof(ReportGrid),
            new PropertyMetadata(null, OnChanged));

    public static ReportTable? GetTable(DependencyObject d) => (ReportTable?)d.GetValue(TableProperty);
    public static void SetTable(DependencyObject d, ReportTable? value) => d.SetValue(TableProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        // Columns are rebuilt from scratch on every new table; a null table also clears the rows.
        grid.Columns.Clear();
        if (e.NewValue is not ReportTable table)
        {
            grid.ItemsSource = null;
            return;
        }

        for (int i = 0; i < table.Columns.Count; i++)
        {
            ReportColumn column = table.Columns[i];
            bool right = column.Align == ColumnAlign.Right;
            DataGridTextColumn col = new()
            {
                Header = column.Header.ToUpperInvariant(),  // mockup: uppercase tracked-caps headers
                Binding = new System.Windows.Data.Binding($"Cells[{i}]"),
                Width = new DataGridLength(column.Width, DataGridLengthUnitType.Star),
                MinWidth = right ? Math.Max(70, column.Header.Length * 9 + 28) : Math.Max(50, column.Width * 55),
                ElementStyle = (Style)grid.FindResource(right ? "CellRight" : "CellText"),
                CanUserSort = false,
            };
            if (right)
            {
                col.HeaderStyle = (Style)grid.FindResource("RightHeader");
                // "₹ 1,86,600" needs room — the style's padding squeezes content before star sizing yields any.
                IEnumerable<string[]> totalsRows = table.Totals is { } totalsRow ? new[] { totalsRow } : Array.Empty<string[]>();
                // The length check skips rows shorter than the column count instead of throwing an
                // index error.
                if (table.Rows.Concat(totalsRows).Any(r => i < r.Length && r[i].Contains('₹')))
                    col.MinWidth = Math.Max(col.MinWidth, 118);
            }
            grid.Columns.Add(col);
        }

        var rows = table.Rows
            .Select(r => new ReportRowView(r, false))
            .ToList();
        // Totals go last so the row flagged IsTotal always sits at the bottom of the grid.
        if (table.Totals is { } totals) rows.Add(new ReportRowView(totals, true));
        grid.ItemsSource = rows;
    }
}

public sealed record ReportRowView(string[] Cells, bool IsTotal);
