using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Teacher-workflow keys on the Attendance grid (spec: P/A/L/H): press <b>P</b> bulk-marks the selected students present,
/// <b>A</b> absent, <b>L</b> leave, <b>H</b> half-day. Skipped while a text box has focus, so the key still
/// types into the note box. Runs the same command the toolbar stamp buttons use.
/// </summary>
public static class AttendanceKeys
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(AttendanceKeys),
            new PropertyMetadata(null, OnChanged));

    public static ICommand? GetCommand(DependencyObject d) => (ICommand?)d.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject d, ICommand? value) => d.SetValue(CommandProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // Removing before adding prevents duplicate handlers; a null command leaves the element
        // unhooked.
        element.PreviewKeyDown -= OnKeyDown;
        if (e.NewValue is not null) element.PreviewKeyDown += OnKeyDown;
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Typing a note characters must not also stamp a status — ignore keys that arrive via the editor box.
        if (e.OriginalSource is TextBox || Keyboard.Modifiers != ModifierKeys.None) return;
        // The status text is passed to the command unchanged, so these strings must match what the
        // command expects.
        string? status = e.Key switch
        {
            Key.P => "Present",
            Key.A => "Absent",
            Key.L => "Leave",
            Key.H => "HalfDay",
            _ => null,
        };
        if (status is null) return;
        ICommand? command = GetCommand((DependencyObject)sender);
        // When the command is absent or refuses, the key is not marked handled and keeps its
        // normal behaviour, such as type-ahead in the grid.
        if (command is null || !command.CanExecute(status)) return;
        command.Execute(status);
        e.Handled = true;
    }
}
