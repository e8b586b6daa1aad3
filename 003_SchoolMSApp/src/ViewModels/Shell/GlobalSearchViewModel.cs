/*
 * Backs the global student search box. Each change to the query restarts a short timer, and when
 * typing pauses the repository is asked for up to eight students in the current session. A version
 * counter is raised on every search and every clear, and a reply whose version is no longer
 * current is discarded. The first result is preselected, MoveSelection steps through the list, and
 * Open goes to the chosen student's profile and clears the box.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Shell;

public sealed partial class GlobalSearchViewModel : ObservableObject
{
    private readonly StudentRepository _students;
    private readonly AppSession _session;
    private readonly NavigationService _navigation;
    /// <summary>
    /// Generation counter: a search keeps the value it raised, and any later search or clear makes
    /// that value stale.
    /// </summary>
    private int _version;

    /// <summary>
    /// Delays the search until 220 ms pass without a new keystroke.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(220) };

    public ObservableCollection<StudentListItem> Results { get; } = [];

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private StudentListItem? _selected;
    [ObservableProperty] private bool _noResults;

    public GlobalSearchViewModel(StudentRepository students, AppSession session, NavigationService navigation)
    {
        _students = students;
        _session = session;
        _navigation = navigation;
        // Stopping first makes the timer fire once per pause rather than repeatedly.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await SearchAsync(); };
    }

    partial void OnQueryChanged(string value)
    {
        // Each keystroke restarts the wait, so only the last text of a burst is searched.
        _debounce.Stop();
        // A blank query hides the popup at once and skips the search; a search still awaiting its
        // reply is dropped.
        if (string.IsNullOrWhiteSpace(value))
        {
            _version++;
            Results.Clear();
            IsOpen = false;
            return;
        }

        _debounce.Start();
    }

    private async Task SearchAsync()
    {
        // If "ab" starts version 5 and "abc" then starts version 6, the reply for "ab" fails the
        // check below and is dropped.
        int version = ++_version;
        var text = Query.Trim();
        // Without a working session there is no session to filter by, so no search is made.
        if (text.Length == 0 || _session.WorkingSession is null) return;

        var matches = await _students.SearchAsync(
            new StudentFilter(SessionId: _session.SessionId, Search: text), limit: 8);

        if (version != _version) return;

        Results.Clear();
        foreach (var match in matches) Results.Add(match);

        // Preselecting the first match lets Open run with no argument straight after results
        // appear.
        Selected = Results.FirstOrDefault();
        NoResults = Results.Count == 0;
        IsOpen = true;
    }

    [RelayCommand]
    private void Open(StudentListItem? student)
    {
        // With no argument, the highlighted result is opened.
        student ??= Selected;
        if (student is null) return;

        IsOpen = false;
        // Clearing the query runs OnQueryChanged, which empties Results and drops any pending
        // reply.
        Query = "";
        _navigation.Navigate<StudentProfileViewModel>(student.Id);
    }

    [RelayCommand]
    private void MoveSelection(string direction)
    {
        if (Results.Count == 0) return;

        // With nothing selected the index starts at -1, so "down" selects item 0 and any other
        // value also clamps to 0.
        var index = Selected is null ? -1 : Results.IndexOf(Selected);
        // Clamped at both ends: "down" at the last item stays there, and moving up at item 0 stays
        // at 0.
        index = direction == "down"
            ? Math.Min(index + 1, Results.Count - 1)
            : Math.Max(index - 1, 0);

        Selected = Results[index];
    }

    [RelayCommand]
    private void Close()
    {
        IsOpen = false;
        Query = "";
    }
}
