/*
 * Holds the signed-in user, the chosen academic session, the settings and the school profile as
 * observable state that views bind to. RefreshAsync loads settings and the profile from their
 * repositories, then refills Sessions and picks a working session. A change of working session
 * raises WorkingSessionChanged, which MainViewModel uses to reload the open page. The shell sets
 * User on sign-in and SignOut clears it; CurrentUser and SessionId throw while no user or working
 * session is set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.Data.Repositories;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Settings;

namespace SchoolMS.App.Services;

/// <summary>
/// Process-wide state for the signed-in user: the user, the working academic session,
/// the school profile and the application settings.
/// </summary>
public sealed partial class AppSession : ObservableObject
{
    private readonly AcademicRepository _academic;
    private readonly AppSettingsRepository _settingsRepository;
    private readonly SchoolRepository _schoolRepository;

    public AppSession(AcademicRepository academic, AppSettingsRepository settingsRepository, SchoolRepository schoolRepository)
    {
        _academic = academic;
        _settingsRepository = settingsRepository;
        _schoolRepository = schoolRepository;
        // These defaults keep Settings and School non-null before the first RefreshAsync.
        _settings = new AppSettings();
        _school = new SchoolProfile();
        Sessions = [];
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedIn))]
    private UserContext? _user;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsViewingPastSession))]
    private AcademicSession? _workingSession;

    /// <summary>
    /// The generated setter runs this only when the value actually changes, so assigning the same
    /// session again raises no event.
    /// </summary>
    partial void OnWorkingSessionChanged(AcademicSession? value) =>
        WorkingSessionChanged?.Invoke(this, EventArgs.Empty);

    [ObservableProperty] private AppSettings _settings;
    [ObservableProperty] private SchoolProfile _school;

    public ObservableCollection<AcademicSession> Sessions { get; }

    public bool IsSignedIn => User is not null;

    /// <summary>
    /// False when no session is set, and true only for a set session whose IsCurrent is false.
    /// </summary>
    public bool IsViewingPastSession => WorkingSession is { IsCurrent: false };

    /// <summary>The signed-in user. Throws if accessed before login.</summary>
    public UserContext CurrentUser => User ?? throw new InvalidOperationException("Not signed in.");

    /// <summary>The academic session currently being worked on.</summary>
    public int SessionId => (WorkingSession ?? throw new InvalidOperationException("No academic session is set up."))
        .Id;

    /// <summary>
    /// With no user signed in, every permission check is false.
    /// </summary>
    public bool Can(Permission permission) => User?.Can(permission) ?? false;

    public event EventHandler? WorkingSessionChanged;

    /// <summary>Reload everything that is read from the database at start-up.</summary>
    public async Task RefreshAsync()
    {
        Settings = await _settingsRepository.LoadAsync();
        var school = await _schoolRepository.GetProfileAsync();
        School = school ?? new SchoolProfile();
        await RefreshSessionsAsync();
    }

    public async Task RefreshSessionsAsync()
    {
        var previous = WorkingSession?.Id;
        var sessions = await _academic.GetSessionsAsync();
        Sessions.Clear();
        foreach (var s in sessions) Sessions.Add(s);

        // The session that was already selected is kept first, then the one flagged current, then
        // the first one returned. An empty list leaves WorkingSession null, so SessionId will
        // throw. For example, if the previously selected id no longer comes back, the current
        // session is chosen.
        var keep = sessions.FirstOrDefault(s => s.Id == previous)
                   ?? sessions.FirstOrDefault(s => s.IsCurrent)
                   ?? sessions.FirstOrDefault();
        WorkingSession = keep;
    }

    public async Task ReloadSettingsAsync()
    {
        Settings = await _settingsRepository.LoadAsync();
        var school = await _schoolRepository.GetProfileAsync();
        School = school ?? new SchoolProfile();
    }

    public void SignOut() => User = null;
}
