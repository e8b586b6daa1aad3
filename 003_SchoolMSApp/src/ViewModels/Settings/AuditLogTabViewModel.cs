/*
 * Loads audit entries between two dates, with the search text and the session's current user
 * passed to the repository, into an observable collection the view binds to. The initial load and
 * the refresh command run the same query, with refresh going through the base tab's RunAsync.
 * Unset dates fall back to the last 30 days ending today.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>
/// Read-only view of the audit trail, filtered by date range and search text.
/// </summary>
public sealed partial class AuditLogTabViewModel : SettingsTab
{
    private readonly AuditRepository _audit;
    private readonly AppSession _session;

    public AuditLogTabViewModel(UiService ui, AuditRepository audit, AppSession session) : base(ui)
    {
        _audit = audit;
        _session = session;
        Entries = new ObservableCollection<AuditEntry>();
        From = DateTime.Today.AddDays(-30);
        To = DateTime.Today;
    }

    public override string Header => "Audit log";
    public ObservableCollection<AuditEntry> Entries { get; }

    [ObservableProperty] public partial DateTime? From { get; set; }
    [ObservableProperty] public partial DateTime? To { get; set; }
    [ObservableProperty] public partial string Search { get; set; } = "";

    protected override Task LoadAsync() => QueryAsync();

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(QueryAsync);

    private async Task QueryAsync()
    {
        // A cleared From date falls back to 30 days ago, matching the constructor default, and
        // DateOnly drops the time of day.
        var from = DateOnly.FromDateTime(From ?? DateTime.Today.AddDays(-30));
        var to = DateOnly.FromDateTime(To ?? DateTime.Today);
        var data = await _audit.QueryAsync(_session.CurrentUser, from, to, Search, 2000);
        // Clearing and refilling the same get-only collection replaces the previous results
        // instead of appending to them.
        Entries.Clear();
        foreach (var x in data) Entries.Add(x);
    }
}
