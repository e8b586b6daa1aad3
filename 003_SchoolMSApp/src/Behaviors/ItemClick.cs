/*
 * Runs a bound command on a single left click over a ListBox item. Setting Command hooks the
 * list's preview mouse-up, and the handler climbs the visual tree from the clicked element to its
 * ListBoxItem, then passes that item's DataContext to the command if CanExecute allows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Click-to-activate for items in a <see cref="ListBox"/> (a single click acts, not the WPF double-click that
/// a desktop user doesn't expect). Attach to a <c>ListBox</c>:
/// <c>behaviors:ItemClick.Command="{Binding ItemCommand}"</c>.
/// </summary>
public static class ItemClick
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(ItemClick),
            new PropertyMetadata(null, OnChanged));

    public static ICommand? GetCommand(DependencyObject d) => (ICommand?)d.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject d, ICommand? value) => d.SetValue(CommandProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListBox list) return;
        // Removing before adding keeps at most one handler when the command changes, and a null
        // command leaves none attached.
        list.PreviewMouseLeftButtonUp -= OnClick;
        if (e.NewValue is not null) list.PreviewMouseLeftButtonUp += OnClick;
    }

    private static void OnClick(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        // The walk stops at the nearest ListBoxItem ancestor, or at null when the click landed
        // outside any item, such as empty list space.
        while (source is not null and not ListBoxItem)
            source = VisualTreeHelper.GetParent(source);

        // A null DataContext means no command runs.
        if (source is ListBoxItem { DataContext: { } item })
        {
            ICommand? command = GetCommand((ListBox)sender);
            if (command?.CanExecute(item) == true)
                command.Execute(item);
        }
    }
}
