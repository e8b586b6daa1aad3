/*
 * Lets the user choose an auto-lock timeout from a fixed list of options. Loading maps the stored
 * minutes to a matching option. Saving reloads the stored settings, changes only the auto-lock
 * minutes, saves them with the current user and then reloads the session's settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>One choice in the auto-lock dropdown.</summary>
public sealed record LockOption(int Minutes, string Label);

public sealed partial class SecurityTabViewModel : SettingsTab
{
    private readonly AppSettingsRepository _settings;
    private readonly AppSession _session;

    public SecurityTabViewModel(UiService ui, AppSettingsRepository settings, AppSession session) : base(ui)
    {
        _settings = settings;
        _session = session;
        LockOptions = new[]
        {
            new LockOption(0, "Never"), new LockOption(5, "After 5 minutes"), new LockOption(10, "After 10 minutes"),
            new LockOption(15, "After 15 minutes"), new LockOption(30, "After 30 minutes"), new LockOption(60, "After 1 hour"),
        };
    }

    public override string Header => "Security";

    public LockOption[] LockOptions { get; }
    [ObservableProperty] public partial LockOption? SelectedLock { get; set; }

    protected override async Task LoadAsync()
    {
        var current = await _settings.LoadAsync();
        // A stored value that matches no option, such as 20, shows index 2 ("After 10 minutes")
        // until the user saves. A value of 0 maps to "Never".
        SelectedLock = LockOptions.FirstOrDefault(o => o.Minutes == current.AutoLockMinutes) ?? LockOptions[2];
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // With nothing selected, saving does nothing and shows no message.
        if (SelectedLock is null) return;
        var ok = await RunAsync(async () =>
        {
            // Load-then-save so future security settings on AppSettings aren't clobbered.
            var current = await _settings.LoadAsync();
            // The record's `with` expression keeps every other stored setting and replaces only
            // AutoLockMinutes.
            await _settings.SaveAsync(current with { AutoLockMinutes = SelectedLock.Minutes }, _session.CurrentUser);
            await _session.ReloadSettingsAsync();
        });
        // The success toast appears only when RunAsync reports that the whole save-and-reload
        // succeeded.
        if (ok) Ui.ShowToast("Security settings saved.", ToastKind.Success);
    }
}
