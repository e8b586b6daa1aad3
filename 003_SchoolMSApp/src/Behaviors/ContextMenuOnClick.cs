using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Opens the <see cref="Button.ContextMenu"/> anchored above the button when the button is clicked
/// (instead of the context menu's default right-click behaviour). Use: <c>behaviors:ContextMenuOnClick.IsEnabled="True"</c>.
/// </summary>
public static class ContextMenuOnClick
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ContextMenuOnClick),
            new PropertyMetadata(false, OnChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button button) return;
        // Removing before adding keeps at most one handler, and false leaves none, so the menu no
        // longer opens.
        button.Click -= OnClick;
        if ((bool)e.NewValue) button.Click += OnClick;
    }

    private static void OnClick(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        // A button without a menu ignores the click.
        if (button.ContextMenu is null) return;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = PlacementMode.Top;
        ((FrameworkElement)button.ContextMenu).DataContext = button.DataContext;
        button.ContextMenu.IsOpen = true;
    }
}
