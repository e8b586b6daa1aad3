/*
 * Fills the settings page's tab list in a fixed order: academic, attendance, fees, then backup.
 * Each tab is added only when the session holds the needed permission, and each is resolved from
 * the service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.Core.Auth;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>
/// Where each module adds its page's settings tab.
/// </summary>
public static class SettingsTabs
{
    /// <summary>Tabs contributed by the standard modules.</summary>
    public static void AddModuleTabs(SettingsViewModel page, IServiceProvider services, AppSession session)
    {
        AddIf<AcademicTabViewModel>([Permission.ManageSchool]);
        AttendanceSettingsTabs.Add(page, services, session);   // attendance's tab — see that class
        // Fees and backup are added after attendance, so they appear after it in the tab list.
        AddLaterTabs(page, services, session);

        void AddIf<T>(Permission[] anyOf) where T : SettingsTab
        {
            // A tab is added when the session has at least one of the listed permissions; an empty
            // array adds nothing.
            if (!anyOf.Any(session.Can)) return;
            page.Tabs.Add(services.GetRequiredService<T>());
        }
    }

    private static void AddLaterTabs(SettingsViewModel page, IServiceProvider services, AppSession session)
    {
        if (session.Can(Permission.ManageFees))
            page.Tabs.Add(services.GetRequiredService<FeeSettingsTabViewModel>());   // fees — see that class

        AddBackupTab(page, services, session);
    }

    private static void AddBackupTab(SettingsViewModel page, IServiceProvider services, AppSession session)
    {
        if (session.Can(Permission.Backup))
            page.Tabs.Add(services.GetRequiredService<BackupTabViewModel>());
    }
}
