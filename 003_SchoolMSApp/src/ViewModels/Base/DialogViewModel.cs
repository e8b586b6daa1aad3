using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SchoolMS.App.ViewModels.Base;

/// <summary>
/// View model for a modal dialog window. <see cref="Completion"/> completes once the user OKs (true) or cancels (false).
/// </summary>
public abstract partial class DialogViewModel : ObservableValidator
{
    /// <summary>
    /// A completion source can complete only once, so later OK or Cancel calls after the first
    /// result are ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new();

    /// <summary>Title shown in the dialog header / window title.</summary>
    public abstract string Title { get; }

    /// <summary>Width of the dialog window, in DIPs.</summary>
    public virtual double DialogWidth => 460;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>Result of the dialog; `true` only when the primary action was accepted.</summary>
    public Task<bool> Completion => _completion.Task;

    [RelayCommand]
    protected virtual void Cancel() => Close(false);

    /// <summary>
    /// TrySetResult rather than SetResult, so closing twice does not throw.
    /// </summary>
    protected void Close(bool accepted) => _completion.TrySetResult(accepted);
}
