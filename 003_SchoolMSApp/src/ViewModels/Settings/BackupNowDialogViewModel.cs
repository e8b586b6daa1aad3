/*
 * Collects the destination folder and an optional password for a manual backup. The caller builds
 * it with a starting folder, shows it, and reads Folder, UsePassword and Password back once it
 * closes with true.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>Asks where the backup should be saved and whether it should be protected with a password.</summary>
public sealed partial class BackupNowDialogViewModel : DialogViewModel
{
    public BackupNowDialogViewModel(string folder)
    {
        Folder = folder;
    }

    public override string Title => "Back up now";

    [ObservableProperty] private string _folder;
    [ObservableProperty] private bool _usePassword;
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _confirmPassword = "";

    [RelayCommand]
    private void Browse()
    {
        var chosen = FileDialogs.PickFolder("Choose where to save the backup (e.g. a pen drive)", Folder);
        // When the picker returns null, the previous folder is kept.
        if (chosen != null) Folder = chosen;
    }

    [RelayCommand]
    private void Save()
    {
        ErrorMessage = null;
        if (!Directory.Exists(Folder)) { ErrorMessage = "That folder does not exist. Is the pen drive plugged in?"; return; }
        // Length and match are checked only when UsePassword is set, so leftover text in the
        // password boxes never blocks an unprotected backup.
        if (UsePassword && Password.Length < 6) { ErrorMessage = "Use a password of at least 6 characters."; return; }
        if (UsePassword && Password != ConfirmPassword) { ErrorMessage = "The two passwords do not match."; return; }
        Close(true);
    }
}
