/*
 * Drives the backup settings tab. LoadAsync reads the last-backup time and refills the list of
 * automatic backups. BackupNowAsync gets a folder and password from the dialog, writes a manual
 * backup, records it and reloads. Both restore commands share RestoreAsync, which checks the
 * restore right and asks for a password if the file is encrypted. It then verifies and stages the
 * file, asks the user to confirm, restores the staged copy and shuts the application down with
 * RestartOnExit set.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Settings;
using SchoolMS.Data.Migrations;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure;
using SchoolMS.Infrastructure.Backup;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>The "Backup" sub-tab: shows when the last backup was made, makes new ones and restores old ones.</summary>
public sealed partial class BackupTabViewModel : SettingsTab
{
    private readonly BackupService _backups;
    private readonly AppSettingsRepository _settings;
    private readonly AppSession _session;
    private readonly AppPaths _paths;

    public BackupTabViewModel(UiService ui, BackupService backups, AppSettingsRepository settings,
        AppSession session, AppPaths paths) : base(ui)
    {
        _backups = backups;
        _settings = settings;
        _session = session;
        _paths = paths;
    }

    public override string Header => "Backup & restore";
    public ObservableCollection<BackupFileInfo> Backups { get; } = new();

    [ObservableProperty] private string _lastBackupText = "";
    [ObservableProperty] private bool _isBackupOld;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreSelectedCommand))]
    private BackupFileInfo? _selectedBackup;

    /// <summary>Restoring replaces everything, so only someone whose role has the restore right
    /// sees a control that can do it.</summary>
    public bool CanRestore => _session.Can(Permission.BackupRestore);

    public string BackupsFolder => _paths.BackupsDir;

    protected override async Task LoadAsync()
    {
        var settings = await _settings.LoadAsync();
        if (settings.LastBackupAt is { } last)
        {
            // The stored time is converted to local before it is subtracted from DateTime.Now, so
            // both sides of the subtraction use the same clock.
            var local = last.ToLocalTime();
            var ago = DateTime.Now - local;
            LastBackupText = $"Last backup: {local:dd-MMM-yyyy hh:mm tt} ({Describe(ago)})";
            // More than seven days counts as old. Having no backup at all counts as old too.
            IsBackupOld = ago > TimeSpan.FromDays(7);
        }
        else
        {
            LastBackupText = "No backup has been made yet.";
            IsBackupOld = true;
        }

        Backups.Clear();
        foreach (var file in _backups.ListAutomatic()) Backups.Add(file);
    }

    /// <summary>
    /// Buckets by total minutes, and the casts truncate. For example, 45 minutes gives "just now",
    /// 150 minutes gives "2 hours ago" (2.5 truncated) and 3000 minutes gives "2 days ago" (about
    /// 2.08). A negative age also falls in "just now".
    /// </summary>
    private static string Describe(TimeSpan age) => age.TotalMinutes switch
    {
        < 60 => "just now",
        < 60 * 24 => $"{(int)age.TotalHours} hours ago",
        _ => $"{(int)age.TotalDays} days ago",
    };

    [RelayCommand]
    private async Task BackupNowAsync()
    {
        var current = await _settings.LoadAsync();
        // Falls back to the Documents folder when no folder is saved or the saved one no longer
        // exists, for example on an unplugged drive.
        var defaultFolder = !string.IsNullOrWhiteSpace(current.BackupFolder) && Directory.Exists(current.BackupFolder)
            ? current.BackupFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        var dialog = new BackupNowDialogViewModel(defaultFolder);
        // If the dialog does not close with true, nothing is written or saved.
        if (!await Ui.ShowDialogAsync(dialog)) return;

        var file = BackupService.SuggestFileName(_session.School.Name);
        var path = Path.Combine(dialog.Folder, file);
        // A null password means the backup is written without protection.
        var password = dialog.UsePassword ? dialog.Password : null;

        var ok = await RunAsync(async () =>
        {
            await _backups.CreateAsync(path, AppInfo.Version, _session.School.Name, password, "Manual");
            // The mark runs only after CreateAsync completes, so an exception from it leaves the
            // previous last-backup time in place.
            await _settings.MarkBackupAsync(DateTime.UtcNow);

            // Remember the chosen folder as the default for the next backup.
            if (current.BackupFolder != dialog.Folder && _session.Can(Permission.SettingsEdit))
                await _settings.SaveAsync(current with { BackupFolder = dialog.Folder }, _session.CurrentUser);

            // Reloading the session's settings keeps its copy in step with the repository after
            // the mark and any folder change. LoadAsync then refreshes this tab's text and list.
            await _session.ReloadSettingsAsync();
            await LoadAsync();
        });

        if (ok) Ui.ShowToast("Backup saved to " + path, ToastKind.Success);
    }

    /// <summary>
    /// The restore right is required as well as a selection, so the restore-selected command stays
    /// disabled for users without it.
    /// </summary>
    private bool HasSelection() => SelectedBackup != null && CanRestore;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task RestoreSelectedAsync() => SelectedBackup == null ? Task.CompletedTask : RestoreAsync(SelectedBackup.Path);

    [RelayCommand]
    private async Task RestoreFromFileAsync()
    {
        var path = FileDialogs.Open("SchoolMS backup (*.smsbak)|*.smsbak", "Choose a backup to restore");
        if (path != null) await RestoreAsync(path);
    }

    private async Task RestoreAsync(string path)
    {
        // The right is checked again here because RestoreFromFileCommand has no CanExecute guard.
        _session.CurrentUser.Demand(Permission.BackupRestore);

        string? password = null;
        if (BackupService.IsEncrypted(path))
        {
            var entered = await Ui.PromptAsync("Backup password",
                "This backup is protected. Enter the password used when it was made.", "Password", "Continue");
            // A null answer ends the restore before the file is read.
            if (entered == null) return;
            password = entered;
        }

        // Read only far enough to know what we are about to overwrite.
        string? stagedPath = null;
        BackupManifest? manifest = null;
        // The highest version among the embedded migrations is passed to VerifyAsync together with
        // the file and password.
        var latest = MigrationRunner.LoadEmbedded().Max(m => m.Version);

        var verified = await RunAsync(async () =>
        {
            (stagedPath, manifest) = await _backups.VerifyAsync(path, password, latest);
        });

        // A failed run or a missing staged path or manifest stops here, before anything is
        // replaced.
        if (!verified || stagedPath == null || manifest == null) return;

        var proceed = await Ui.ConfirmAsync(
            "Restore backup",
            $"Replace ALL current data with this backup?\n\n" +
            $"School: {manifest.SchoolName}\n" +
            $"Made on: {manifest.CreatedAtUtc.ToLocalTime():dd-MMM-yyyy hh:mm tt}\n" +
            $"SchoolMS version: {manifest.AppVersion}\n\n" +
            $"A safety copy of the current data is saved first. SchoolMS will restart after restoring.",
            "Restore and restart", true);
        if (!proceed) return;

        // The staged copy returned by VerifyAsync is restored, not the file the user picked.
        var restored = await RunAsync(() =>
            _backups.RestoreAsync(stagedPath, AppInfo.Version, _session.School.Name));

        if (restored)
        {
            // The flag is set before Shutdown is called, so it is already in place when the
            // application exits.
            App.RestartOnExit = true;
            Application.Current.Shutdown();
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // CreateDirectory does nothing when the folder already exists. It creates the folder on
        // first use so the shell has a folder to open.
        Directory.CreateDirectory(_paths.BackupsDir);
        FileDialogs.OpenWithShell(_paths.BackupsDir);
    }
}
