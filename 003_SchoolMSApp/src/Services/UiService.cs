/*
 * Central handling for modal dialogs and toasts: callers await a dialog's result or fire a
 * short-lived toast, and exceptions become logged error toasts. Open dialogs and live toasts sit
 * in observable collections, and HasDialog is re-raised on every dialog change.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Dialogs;
using SchoolMS.Core;
using Serilog;

namespace SchoolMS.App.Services;

/// <summary>Singleton message bus for message boxes, confirm dialogs and toasts.</summary>
public sealed partial class UiService : ObservableObject
{
    public ObservableCollection<DialogViewModel> Dialogs { get; } = new();
    public ObservableCollection<Toast> Toasts { get; } = new();
    public bool HasDialog => Dialogs.Count > 0;

    public UiService()
    {
        Dialogs.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDialog));
    }

    public async Task<bool> ShowDialogAsync(DialogViewModel dialog)
    {
        Dialogs.Add(dialog);
        // The finally removes the dialog even when its completion faults or is cancelled, and
        // several dialogs can be open at once.
        try { return await dialog.Completion; }
        finally { Dialogs.Remove(dialog); }
    }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", bool danger = false) =>
        ShowDialogAsync(new ConfirmDialogViewModel(title, message, confirmText, danger, true));

    /// <summary>
    /// The bool result is discarded, so this task only completes once the alert closes.
    /// </summary>
    public Task AlertAsync(string title, string message) =>
        ShowDialogAsync(new ConfirmDialogViewModel(title, message, "OK", false, false));

    /// <summary>Ask for a line of text. Null when abandoned.</summary>
    public async Task<string?> PromptAsync(string title, string message, string label,
                                           string confirmText = "OK", bool danger = false, string initial = "")
    {
        var dialog = new PromptDialogViewModel(title, message, label, confirmText, danger, initial);
        // A confirmed prompt returns its trimmed text, which may be empty, while a declined one
        // returns null.
        return await ShowDialogAsync(dialog) ? dialog.Text.Trim() : null;
    }

    public void ShowToast(string message, ToastKind kind = ToastKind.Success)
    {
        var toast = new Toast(message, kind);
        Toasts.Add(toast);
        // At most four toasts are kept, so a fifth evicts the oldest at index zero.
        if (Toasts.Count > 4) Toasts.RemoveAt(0);

        // Each toast gets a one-shot timer of 7 seconds for errors and 4 otherwise.
        // DispatcherTimer ticks on the creating thread's dispatcher, so call this from the UI
        // thread. Removing an already dismissed or evicted toast does nothing.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 7 : 4) };
        timer.Tick += (_, _) => { timer.Stop(); Toasts.Remove(toast); };
        timer.Start();
    }

    [RelayCommand]
    private void DismissToast(Toast toast) => Toasts.Remove(toast);

    /// <summary>
    /// Shows an exception as an error toast: its own text for expected business errors,
    /// and a logged, generic lead-in otherwise.
    /// </summary>
    public void ShowError(Exception ex)
    {
        // The messages of these two exception types are shown verbatim and logged as warnings
        // without a stack trace; anything else is logged in full and prefixed.
        if (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            Log.Warning("User-facing error: {Message}", ex.Message);
            ShowToast(ex.Message, ToastKind.Error);
        }
        else
        {
            Log.Error(ex, "Unexpected error");
            ShowToast("Something went wrong: " + ex.Message, ToastKind.Error);
        }
    }
}
