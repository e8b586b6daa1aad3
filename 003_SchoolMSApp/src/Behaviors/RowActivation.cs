using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Double-click or Enter on a <see cref="DataGrid"/> row runs a command with that row's item — the
/// keyboard-first "open this record" expected of admin grids (spec: double-click to open). Buttons
/// (Edit / Del.) still own their own clicks; this only catches row activation.
/// </summary>
public static class RowActivation
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(RowActivation),
            new PropertyMetadata(null, OnChanged));

    public static ICommand? GetCommand(DependencyObject d) => (ICommand?)d.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject d, ICommand? value) => d.SetValue(CommandProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        // Unhooking both events first keeps at most one subscription each; a null command detaches
        // them.
        grid.MouseDoubleClick -= OnDoubleClick;
        grid.PreviewKeyDown -= OnKeyDown;
        if (e.NewValue is not null)
        {
            grid.MouseDoubleClick += OnDoubleClick;
            grid.PreviewKeyDown += OnKeyDown;
        }
    }

    private static void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on a header or empty area find no row and are ignored.
        if (e.OriginalSource is DependencyObject source && FindRow(source) is { } row)
            Execute((DataGrid)sender, row.Item);
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers are not checked here, so Shift+Enter or Ctrl+Enter also activates the selected
        // row.
        if (e.Key != Key.Enter || sender is not DataGrid grid) return;
        object? item = grid.SelectedItem;
        // With nothing selected Enter is left to the grid's own handling.
        if (item is null) return;
        Execute(grid, item);
        e.Handled = true;   // swallow Enter so the grid doesn't also handle it itself
    }

    private static void Execute(DataGrid grid, object? item)
    {
        ICommand? command = GetCommand(grid);
        if (command is not null && command.CanExecute(item))
            command.Execute(item);
    }

    private static DataGridRow? FindRow(DependencyObject d)
    {
        // Climbs the visual tree from the clicked element; null means the click was outside any
        // row.
        while (d is not null && d is not DataGridRow)
            d = VisualTreeHelper.GetParent(d);
        return d as DataGridRow;
    }
}
