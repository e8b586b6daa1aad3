using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.App.Services;

namespace SchoolMS.App.ViewModels.Base;

/// <summary>
/// View model for a full screen; <see cref="OnNavigatedToAsync"/> runs on every entry.
/// </summary>
public abstract partial class PageViewModel : ObservableValidator
{
    protected PageViewModel(UiService ui) => Ui = ui;
    protected UiService Ui { get; }

    /// <summary>Heading shown in the page header.</summary>
    public abstract string Title { get; }

    /// <summary>True if the page should be discarded (and lazily re-created) when the working session changes.</summary>
    public virtual bool ReloadOnSessionChange => true;

    [ObservableProperty]
    private bool _isBusy;

    public virtual Task OnNavigatedToAsync(object? parameter) => Task.CompletedTask;

    /// <summary>Called when returning to this page from a page it navigated to (typically a drill-down).</summary>
    public virtual Task OnReturnedAsync() => Task.CompletedTask;

    /// <summary>Runs <paramref name="work"/> with busy indicator and error reporting.</summary>
    protected async Task<bool> RunAsync(Func<Task> work)
    {
        // IsBusy is a single flag, so when two runs overlap, the first one to finish clears it
        // while the other is still working.
        IsBusy = true;
        try
        {
            await work();
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are reported here and turned into a false result; callers check the
            // returned value instead of catching.
            Ui.ShowError(ex);
            return false;
        }
        finally
        {
            // Cleared in finally so a failed run never leaves the page stuck showing busy.
            IsBusy = false;
        }
    }
}
