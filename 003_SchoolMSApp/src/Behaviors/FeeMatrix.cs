using System.Collections;
using System.Globalization;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SchoolMS.App.ViewModels.Fees;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Builds <c>Fee_Structure.png</c>'s class × fee-head matrix at RUNTIME (argued in architecture.md §6.14): the
/// head count varies per school, so the columns cannot be compile-time XAML. One editable cell per head
/// per class, an "Annual total" column that sums whatever the Frequency selector currently amounts each
/// head to (§6.14.3), and red validation per the §6.14.5 table.
/// </summary>
public static class FeeMatrix
{
    public static readonly DependencyProperty HeadsProperty =
        DependencyProperty.RegisterAttached("Heads", typeof(IEnumerable), typeof(FeeMatrix),
            new PropertyMetadata(null, OnChanged));

    public static IEnumerable? GetHeads(DependencyObject d) => (IEnumerable?)d.GetValue(HeadsProperty);
    public static void SetHeads(DependencyObject d, IEnumerable? value) => d.SetValue(HeadsProperty, value);

    private const string CellTemplate = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
            <TextBox x:Name="Box" Text="{Binding Cells[INDEX].Text, UpdateSourceTrigger=PropertyChanged}" TextAlignment="Right"
                     MinHeight="30" Height="30" Margin="0,0,4,0" Tag="—" AutomationProperties.Name="HEADER" />
            <DataTemplate.Triggers>
                <DataTrigger Binding="{Binding Cells[INDEX].IsInvalid}" Value="True">
                    <Setter TargetName="Box" Property="BorderBrush" Value="{DynamicResource DangerBrush}" />
                    <Setter TargetName="Box" Property="Background" Value="{DynamicResource DangerSoftBrush}" />
                </DataTrigger>
            </DataTemplate.Triggers>
        </DataTemplate>
        """;

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        // Columns are rebuilt each time the heads collection is replaced; a null value leaves the
        // grid with no columns.
        grid.Columns.Clear();
        // In-place changes to the same collection do not call this method, so columns only refresh
        // when a new collection is assigned.
        if (e.NewValue is not IEnumerable heads) return;

        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "CLASS",
            Binding = new System.Windows.Data.Binding("Class.Name"),
            Width = new DataGridLength(130),
            ElementStyle = (Style)grid.FindResource("CellStrong"),
        });

        // i numbers the head columns from zero and must match the index into each row's Cells
        // list, so the order of the heads has to equal the order of the cells.
        int i = 0;
        // Cast throws if any element is not a HeadColumn.
        foreach (HeadColumn column in heads.Cast<HeadColumn>())
        {
            StackPanel header = new();
            header.Children.Add(new TextBlock { Text = column.Head.Name.ToUpperInvariant(), TextTrimming = TextTrimming.CharacterEllipsis });
            header.Children.Add(new TextBlock { Text = column.FrequencyText, FontWeight = FontWeights.Normal, Opacity = 0.75 });

            // Worked example: the third head gives i = 2, so the template binds Cells[2].Text and
            // Cells[2].IsInvalid.
            string template = CellTemplate
                .Replace("INDEX", i.ToString(CultureInfo.InvariantCulture))
                .Replace("HEADER", SecurityElement.Escape(column.Head.Name));

            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = header,
                // Fixed width (not a * column) so a head count past the viewport simply extends the row —
                // the panel scrolls horizontally instead of squeezing every column down to match (the "All Classes"
                // grass-green view was an artefact of N star columns each taking 1/N of the available width).
                Width = new DataGridLength(128),
                CellTemplate = (DataTemplate)XamlReader.Parse(template),
            });
            i++;
        }

        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "ANNUAL TOTAL",
            Binding = new System.Windows.Data.Binding("AnnualTotal"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 120,
            ElementStyle = (Style)grid.FindResource("CellRight"),
            HeaderStyle = (Style)grid.FindResource("RightHeader"),   // numeric column → right-aligned header
        });

        // Only the first column (Class) is frozen, so the count stays 1 whatever the number of
        // heads.
        grid.FrozenColumnCount = 1;   // Class stays pinned while the fee-head columns scroll
    }
}
