using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Focuses an element (and selects its text) once it has loaded — used for the student-search box on Students,
/// so opening the screen drops the caret straight in. Deferred to the dispatcher so it lands after layout/animation.
/// </summary>
public static class FocusOnLoad
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(FocusOnLoad),
            new PropertyMetadata(false, OnChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || !(bool)e.NewValue) return;
        // Input priority runs after Loaded but before any queued input, so the first keystroke
        // already lands in the box.
        element.Loaded += (_, _) => element.Dispatcher.BeginInvoke(new Action(() =>
        {
            element.Focus();
            Keyboard.Focus(element);
            // Selecting the whole text means typing replaces an earlier search instead of
            // appending to it.
            if (element is TextBox text) text.SelectAll();
        }), DispatcherPriority.Input);
    }
}
