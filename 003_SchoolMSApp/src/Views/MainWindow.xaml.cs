/*
 * Binds the shell view model as the window's data context and turns key presses into shell
 * commands. Keys are handled in PreviewKeyDown only while the main screen is current and no lock
 * or dialog is showing. Ctrl+L, Alt+Left, Browser Back, Ctrl+K and F3 are fixed here; every other
 * combination is looked up in ShortcutMap and passed to the shortcut command as a page name.
 */
using System.Windows;
using System.Windows.Input;
using SchoolMS.App.ViewModels.Shell;

namespace SchoolMS.App.Views;

public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;

    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        DataContext = shell;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_shell.CurrentScreen is not MainViewModel main) return;
        if (_shell.Lock != null || _shell.Ui.HasDialog) return;

        // Alt combinations arrive as Key.System with the real key in SystemKey; without this,
        // Alt+Left would never match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Equality means exactly that modifier, so Ctrl+Shift+L does not lock and Alt+Shift+Left
        // does not go back.
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        var alt = Keyboard.Modifiers == ModifierKeys.Alt;

        switch (key)
        {
            // Ctrl+L: lock the app.
            case Key.L when ctrl:
                main.LockCommand.Execute(null);
                break;
            // Alt+Left / Browser Back: navigate back.
            case Key.Left when alt:
            case Key.BrowserBack:
                main.GoBackCommand.Execute(null);
                break;
            // Ctrl+K / F3: focus the global search box.
            case Key.K when ctrl:
            case Key.F3:
                var searchBox = FindSearchBox();
                if (searchBox is not null)
                    Keyboard.Focus(searchBox);
                break;
            default:
                if (ShortcutMap.TryGetPage(key, Keyboard.Modifiers, out var page))
                    main.ShortcutCommand.Execute(page);
                else
                    return;
                break;
        }
        // Marking the event handled stops the key from being processed further by the focused
        // control.
        e.Handled = true;
    }

    /// <summary>Locate the global search box by walking the visual tree.</summary>
    private IInputElement? FindSearchBox()
    {
        return FindChild(this, "GlobalSearchBox") as IInputElement;
    }

    /// <summary>
    /// Depth-first search over visual children that returns the first element with that Name, or
    /// null if it is not in the visual tree yet.
    /// </summary>
    private static FrameworkElement? FindChild(DependencyObject parent, string name)
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement fe && fe.Name == name)
                return fe;
            var result = FindChild(child, name);
            if (result is not null) return result;
        }
        return null;
    }
}
