using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SchoolMS.App.Behaviors;

/// <summary>
/// Two-way binding for <see cref="PasswordBox.Password"/>, which is not bindable.
/// <para>WPF does not expose the property as a dependency property, so it cannot take a binding;
/// this attached property gives you <c>behaviors:PasswordBinding.Password="{Binding Password}"</c>.</para>
/// <para><b>Convention:</b> never put a login password (or any other secret) on a field typed
/// <see cref="System.Security.SecureString"/> — MVVM needs a <see cref="string"/>, and
/// <see cref="System.Security.SecureString"/> buys no protection once it reaches our code
/// (https://github.com/dotnet/platform-compat/blob/master/docs/DE0001.md).</para>
/// </summary>
public static class PasswordBinding
{
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.RegisterAttached("Password", typeof(string), typeof(PasswordBinding),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPasswordChanged, Subscribe));

    /// <summary>
    /// Private flag set while the box pushes its own text outward, so the change callback does not
    /// write the same value back into the box.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordBinding));

    public static string? GetPassword(DependencyObject d) => (string?)d.GetValue(PasswordProperty);
    public static void SetPassword(DependencyObject d, string? value) => d.SetValue(PasswordProperty, value);

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        // Removing before adding keeps exactly one subscription however often the bound value
        // changes, and stops the Password assignment below from re-entering through the event.
        box.PasswordChanged -= OnBoxPasswordChanged;
        // Writing Password resets the caret, so the box is assigned only when the value really
        // differs; null from the source clears the box.
        if (!(bool)d.GetValue(IsUpdatingProperty) && box.Password != (string?)e.NewValue)
            box.Password = (string?)e.NewValue ?? "";
        box.PasswordChanged += OnBoxPasswordChanged;
    }

    /// <summary>
    /// Coercion runs each time the binding sets a value, even one equal to the default null, which
    /// raises no change; so the box is subscribed when the bound password starts as null too.
    /// </summary>
    private static object? Subscribe(DependencyObject d, object? value)
    {
        if (d is PasswordBox box)
        {
            box.PasswordChanged -= OnBoxPasswordChanged;
            box.PasswordChanged += OnBoxPasswordChanged;
        }
        return value;
    }

    private static void OnBoxPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        box.SetValue(IsUpdatingProperty, true);
        // SetCurrentValue keeps a one-way or two-way binding on the property instead of replacing
        // it with a local value.
        box.SetCurrentValue(PasswordProperty, box.Password);
        // Pushes to the source at once, whatever the binding's update trigger is.
        BindingOperations.GetBindingExpression(box, PasswordProperty)?.UpdateSource();
        box.SetValue(IsUpdatingProperty, false);
    }
}
