/*
 * Maps exact key-plus-modifier pairs to the class name of the view model to open; MainWindow
 * passes that name to the shortcut command.
 */
using System.Windows.Input;

namespace SchoolMS.App.Views;

public static class ShortcutMap
{
    private static readonly Dictionary<(Key, ModifierKeys), string> Map = new()
    {
        [(Key.N, ModifierKeys.Control)] = nameof(ViewModels.Students.StudentEditorViewModel),
        [(Key.F4, ModifierKeys.None)]   = nameof(ViewModels.Students.StudentsViewModel),
        [(Key.F2, ModifierKeys.None)]   = nameof(ViewModels.Fees.CollectFeeViewModel),
        [(Key.F5, ModifierKeys.None)]   = nameof(ViewModels.Fees.ReceiptsViewModel),
    };

    /// <summary>
    /// Ctrl+N matches, but Ctrl+Shift+N does not. On a miss this returns false and page is null
    /// despite its non-nullable type.
    /// </summary>
    public static bool TryGetPage(Key key, ModifierKeys modifiers, out string page)
        => Map.TryGetValue((key, modifiers), out page!);
}
