/*
 * Two dialog view models that take all of their wording and styling flags in the constructor and
 * keep them as get-only properties. Each one exposes a Confirm command that calls Close(true). The
 * prompt version also holds one editable text value, and its Confirm stays disabled while that
 * text is blank.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;

namespace SchoolMS.App.ViewModels.Dialogs;

/// <summary>A yes/no question shown by <see cref="ConfirmDialog"/>.</summary>
public sealed partial class ConfirmDialogViewModel : DialogViewModel
{
    public ConfirmDialogViewModel(string title, string message, string confirmText, bool danger,
        bool showCancel = true)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        IsDanger = danger;
        ShowCancel = showCancel;
    }

    public override string Title { get; }
    public string Message { get; }
    public string ConfirmText { get; }
    public bool IsDanger { get; }
    public bool ShowCancel { get; }

    [RelayCommand]
    private void Confirm() => Close(true);
}

/// <summary>
/// A small one-field prompt in the app's own style.
/// </summary>
public sealed partial class PromptDialogViewModel : DialogViewModel
{
    public PromptDialogViewModel(string title, string message, string label, string confirmText, bool danger,
        string initial)
    {
        Title = title;
        Message = message;
        Label = label;
        ConfirmText = confirmText;
        IsDanger = danger;
        text = initial;
    }

    public override string Title { get; }
    public string Message { get; }
    public string Label { get; }
    public string ConfirmText { get; }
    public bool IsDanger { get; }

    /// <summary>
    /// NotifyCanExecuteChangedFor makes every change to Text re-query CanConfirm, so the Confirm
    /// button turns on and off as the user types.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string text;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm() => Close(true);
    /// <summary>
    /// Returns false for null, empty or whitespace-only text; for example, "   " keeps Confirm
    /// disabled.
    /// </summary>
    private bool CanConfirm() => !string.IsNullOrWhiteSpace(Text);
}
