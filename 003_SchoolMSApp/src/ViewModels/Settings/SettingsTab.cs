using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.App.Services;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>
/// Base class for a tab inside the Settings workspace. Holds the busy flag and a single
/// lazy-load entry point.
/// </summary>
public abstract partial class SettingsTab : ObservableValidator
{
    private bool _loaded;

    /// <summary>The tab's label in the settings nav list.</summary>
    public abstract string Header { get; }

    protected SettingsTab(UiService ui)
    {
        Ui = ui;
    }

    protected UiService Ui { get; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>Loads the tab's data exactly once, no matter how many times it is shown.</summary>
    public async Task EnsureLoadedAsync()
    {
        if (_loaded) return;
        // The flag is set before the load runs, so a second show while the first load is still
        // awaiting does not start another; a failed load is not retried.
        _loaded = true;
        await RunAsync(LoadAsync);
    }

    /// <summary>Loads this tab's data. Called once, on first show.</summary>
    protected abstract Task LoadAsync();

    /// <summary>
    /// Runs an operation while showing the busy spinner: every failure reaches the user
    /// instead of vanishing, and <see cref="IsBusy"/> is always cleared — even when
    /// the operation throws. Returns whether it succeeded.
    /// </summary>
    protected async Task<bool> RunAsync(Func<Task> work)
    {
        // IsBusy is not counted, so overlapping runs clear the spinner when the first of them
        // finishes.
        IsBusy = true;
        try
        {
            await work();
            return true;
        }
        catch (Exception ex)
        {
            Ui.ShowError(ex);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public override string ToString() => Header;
}
