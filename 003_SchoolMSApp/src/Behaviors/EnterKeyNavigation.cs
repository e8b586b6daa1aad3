using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Makes <b>Enter</b> behave like <b>Tab</b> across a form (per the new-student-profile spec's principle:
/// Tab and Enter move forward, and Enter never performs a save on its own). Apply to a form container
/// (e.g. <c>&lt;Grid behaviors:EnterKeyNavigation.IsEnabled="True"&gt;</c>).
///
/// <para>Excluded — which keep their normal Enter behaviour: key presses in a <b>multiline</b> text box (so it can take a
/// newline) and in a <b>combo box while its dropdown is open</b> (Enter commits the highlighted item). A <b>command button</b> is
/// left to handle its own <c>IsDefault</c> Enter. Plain <b>single-line text boxes, closed combo boxes, combo box items,
/// date pickers, checkboxes and radio buttons</b> move focus with <see cref="UIElement.MoveFocus(TraversalRequest)"/>
/// (the <i>"next control"</i> the spec asks for). Use the command button for any keyboard submit.</para>
/// </summary>
public static class EnterKeyNavigation
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(EnterKeyNavigation),
            new PropertyMetadata(false, OnChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // Setting true twice adds the handler twice, so each Enter would move focus two fields;
        // the false branch removes only one copy.
        if ((bool)e.NewValue) element.PreviewKeyDown += OnPreviewKeyDown;
        else element.PreviewKeyDown -= OnPreviewKeyDown;
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter, Ctrl+Enter and similar combinations pass through untouched, so any gesture
        // bound to them still fires.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        if (e.OriginalSource is TextBox { AcceptsReturn: true }) return;     // multiline box takes a newline
        // Enter commits the highlighted item. With the dropdown open, the key comes from the combo box, the
        // highlighted item, or the edit box of an editable combo box.
        var combo = e.OriginalSource as ComboBox ?? (e.OriginalSource as FrameworkElement)?.TemplatedParent as ComboBox
            ?? ItemsControl.ItemsControlFromItemContainer(e.OriginalSource as DependencyObject) as ComboBox;
        if (combo is { IsDropDownOpen: true }) return;
        // Move only from the form's plain fields (text boxes, closed combo boxes, check/radio buttons, date
        // pickers). Not from a command button — it binds Enter via IsDefault — so Enter still triggers it.
        if (e.OriginalSource is not (TextBox or ComboBox or ComboBoxItem or DatePicker or CheckBox or RadioButton))
            return;
        // Enter is consumed only when focus actually moved; on the last focusable field it falls
        // through to the normal handling.
        if (e.OriginalSource is UIElement source && source.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)))
            e.Handled = true;
    }
}
