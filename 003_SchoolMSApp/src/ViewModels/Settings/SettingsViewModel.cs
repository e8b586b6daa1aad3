using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Auth;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>
/// Settings workspace: a tab nav whose tabs are offered according to the signed-in
/// user's permissions.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly IServiceProvider _services;
    private readonly AppSession _session;

    /// <summary>The tabs the signed-in user can be offered at all.</summary>
    public ObservableCollection<SettingsTab> Tabs { get; } = new();

    [ObservableProperty]
    public partial SettingsTab? SelectedTab { get; set; }

    /// <summary>
    /// The returned task is not awaited; failures still surface because EnsureLoadedAsync goes
    /// through RunAsync, which shows them.
    /// </summary>
    partial void OnSelectedTabChanged(SettingsTab? value) => value?.EnsureLoadedAsync();

    public SettingsViewModel(UiService ui, IServiceProvider services, AppSession session) : base(ui)
    {
        _services = services;
        _session = session;
    }

    public override string Title => "Settings";

    /// <summary>
    /// Settings are not refilled on every session change.
    /// </summary>
    public override bool ReloadOnSessionChange => false;

    public override Task OnNavigatedToAsync(object? parameter)
    {
        // Tabs are rebuilt on every visit from the current permissions, so a user whose rights
        // changed never keeps a tab they lost.
        Tabs.Clear();
        AddIfAllowed<SchoolProfileTabViewModel>(Permission.ManageSettings);
        // Module tabs go after the school profile tab and before Users, fixing their place in the
        // nav order.
        SettingsTabs.AddModuleTabs(this, _services, _session);
        AddIfAllowed<UsersTabViewModel>(Permission.ManageUsers);
        AddIfAllowed<SecurityTabViewModel>(Permission.ManageSettings);
        AddIfAllowed<AuditLogTabViewModel>(Permission.ViewAuditLog);

        // Land on the tab the caller asked for (a drill-down without permission for that
        // tab falls back to the first one), defaulting to the first tab.
        var header = parameter as string;
        // Tabs are matched by their Header text, so a caller's parameter must equal a tab's label
        // exactly; with no tabs allowed, SelectedTab becomes null.
        SelectedTab = header is null
            ? Tabs.FirstOrDefault()
            : Tabs.FirstOrDefault(t => t.Header == header) ?? Tabs.FirstOrDefault();
        return Task.CompletedTask;
    }

    private void AddIfAllowed<T>(params Permission[] anyOf) where T : SettingsTab
    {
        // A tab is added when the user holds any one of the listed permissions; an empty list
        // never adds it.
        if (anyOf.Any(_session.Can))
            Tabs.Add(_services.GetRequiredService<T>());
    }
}
