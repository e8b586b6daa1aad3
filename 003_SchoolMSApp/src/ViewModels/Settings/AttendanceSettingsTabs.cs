/*
 * Adds the attendance settings tab to the settings page, only when the session can manage the
 * school, taking the tab instance from the service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Attendance;
using SchoolMS.Core.Auth;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>The settings tab the attendance module contributes.</summary>
public static class AttendanceSettingsTabs
{
    public static void Add(SettingsViewModel page, IServiceProvider services, AppSession session)
    {
        if (!session.Can(Permission.ManageSchool)) return;

        page.Tabs.Add(services.GetRequiredService<AttendanceSettingsTabViewModel>());
    }
}
