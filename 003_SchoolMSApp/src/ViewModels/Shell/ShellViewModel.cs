/*
 * Decides which full-window screen is shown: the setup wizard when no accounts exist, otherwise
 * the login screen, and the main shell after OnSignedInAsync. It also runs the idle lock. A global
 * input hook stamps _lastActivity, a timer compares it with AutoLockMinutes, and LockNow places a
 * LockViewModel in Lock until Unlocked clears it. SignOut stops the timer, drops any lock and the
 * navigation state, clears the user and returns to login.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Auth;
using SchoolMS.App.ViewModels.Dashboard;
using SchoolMS.Data.Repositories;
using Serilog;

namespace SchoolMS.App.ViewModels.Shell;

/// <summary>
/// Switches between the full-window setup / login screens and the main shell, and owns
/// the idle timer that locks the application.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly IServiceProvider _services;
    private readonly UserRepository _users;
    private readonly AppSession _session;
    private readonly NavigationService _navigation;
    private readonly DispatcherTimer _idleTimer;
    private DateTime _lastActivity = DateTime.UtcNow;
    private string? _lastUsername;

    public UiService Ui { get; }
    [ObservableProperty] public partial object? CurrentScreen { get; private set; }
    [ObservableProperty] public partial LockViewModel? Lock { get; private set; }

    public ShellViewModel(IServiceProvider services, UserRepository users, AppSession session,
        NavigationService navigation, UiService ui)
    {
        _services = services;
        _users = users;
        _session = session;
        _navigation = navigation;
        Ui = ui;

        System.Windows.Input.InputManager.Current.PreProcessInput += (_, e) =>
        {
            // Keyboard, mouse-button and wheel input count as activity; plain mouse movement does
            // not, so it never delays the lock.
            if (e.StagingItem.Input is System.Windows.Input.KeyboardEventArgs
                or System.Windows.Input.MouseButtonEventArgs or System.Windows.Input.MouseWheelEventArgs)
                _lastActivity = DateTime.UtcNow;
        };

        // The timer checks every 15 seconds, so a lock can appear up to that long after the limit
        // passes.
        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _idleTimer.Tick += (_, _) => CheckIdle();
    }

    public async Task StartAsync()
    {
        if (await _users.AnyUsersAsync()) ShowLogin();
        else CurrentScreen = _services.GetRequiredService<SetupWizardViewModel>();
    }

    public void ShowLogin(string? username = null)
    {
        var login = _services.GetRequiredService<LoginViewModel>();
        // An explicit name wins, then the last user who signed in, so login after sign-out comes
        // prefilled.
        login.Username = username ?? _lastUsername ?? "";
        CurrentScreen = login;
    }

    public async Task OnSignedInAsync(Data.Repositories.UserAccount user)
    {
        // The user is set and the data refreshed before MainViewModel initializes, because its
        // menu is filtered by the user's permissions and shows the loaded school name.
        _session.User = user.ToContext();
        _lastUsername = user.Username;
        await _session.RefreshAsync();
        Log.Information("User {Username} ({Role}) signed in", user.Username, user.Role);

        var main = _services.GetRequiredService<MainViewModel>();
        CurrentScreen = main;
        await main.InitializeAsync();
        // Resetting the clock before starting the timer keeps time spent on the login screen from
        // counting as idle.
        _lastActivity = DateTime.UtcNow;
        _idleTimer.Start();
    }

    public void SignOut()
    {
        Log.Information("User {Username} signed out", _session.User?.Username);
        _idleTimer.Stop();
        Lock = null;
        _navigation.Reset();
        _session.SignOut();
        ShowLogin();
    }

    public void LockNow()
    {
        if (_session.User is null || Lock is not null) return;
        Lock = new LockViewModel(_session.User, _users, this);
    }

    internal void Unlocked()
    {
        Lock = null;
        _lastActivity = DateTime.UtcNow;
    }

    private void CheckIdle()
    {
        var minutes = _session.Settings.AutoLockMinutes;
        // Zero or a negative setting turns auto-lock off. For example, with 10 minutes set and the
        // last click 10 minutes 5 seconds before a tick, that tick locks.
        if (minutes <= 0 || Lock is not null || !_session.IsSignedIn) return;
        if (DateTime.UtcNow - _lastActivity > TimeSpan.FromMinutes(minutes))
        {
            Log.Information("Auto-locking after {Minutes} idle minutes", minutes);
            LockNow();
        }
    }
}
