using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SchoolMS.App.ViewModels.Base;

namespace SchoolMS.App.Services;

/// <summary>
/// Swaps the main area of the window between page view models.
///
/// Pages are resolved from the container every time they are opened, so a page that holds search
/// results or a form is built fresh instead of carrying yesterday's data back. The back stack lets
/// a detail page return to the list it was opened from, with its search text and position intact.
/// </summary>
public sealed partial class NavigationService(IServiceProvider services, UiService ui) : ObservableObject
{
    private readonly Stack<PageViewModel> _history = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGoBack))]
    public partial PageViewModel? Current { get; private set; }

    public bool CanGoBack => _history.Count > 0;

    /// <param name="clearHistory">Used after a top-level action so the user cannot Back into stale pages.</param>
    public async Task NavigateAsync<TPage>(object? parameter = null, bool clearHistory = false) where TPage : PageViewModel
    {
        // A fresh instance is asked for on each navigation so a page does not reuse old search
        // results or form data.
        var page = services.GetRequiredService<TPage>();
        if (clearHistory) _history.Clear();
        else if (Current is not null) _history.Push(Current);

        // The page is shown before its data loads, so a failing load leaves it on screen with an
        // error rather than leaving the previous page.
        Current = page;
        // Pushing to or clearing the stack does not raise change notifications, so CanGoBack is
        // raised by hand.
        OnPropertyChanged(nameof(CanGoBack));
        try { await page.OnNavigatedToAsync(parameter); }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to open {Page}", typeof(TPage).Name);
            ui.ShowError(ex);
        }
    }

    /// <summary>Fire-and-forget overload for command handlers.</summary>
    public void Navigate<TPage>(object? parameter = null, bool clearHistory = false) where TPage : PageViewModel
        => _ = NavigateAsync<TPage>(parameter, clearHistory);

    /// <summary>Go back to whatever page was open before, refreshing its data when it comes back.</summary>
    public void GoBack()
    {
        // Going back with an empty stack does nothing.
        if (!_history.TryPop(out var previous)) return;
        Current = previous;
        OnPropertyChanged(nameof(CanGoBack));
        // The returning page refreshes in the background; its errors are shown, not thrown to the
        // caller.
        _ = ReturnAsync(previous);
    }

    public void Reset()
    {
        _history.Clear();
        Current = null;
        OnPropertyChanged(nameof(CanGoBack));
    }

    private async Task ReturnAsync(PageViewModel page)
    {
        try { await page.OnReturnedAsync(); } catch (Exception ex) { ui.ShowError(ex); }
    }
}
