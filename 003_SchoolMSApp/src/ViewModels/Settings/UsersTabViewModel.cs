/*
 * Lists user accounts in the Settings workspace and lets the signed-in user add or edit them,
 * reset a password, or replace the recovery key. Each action passes the session's current user to
 * the repository or editor dialog. The list is filled once through the base class's lazy load and
 * refilled after a confirmed add or edit. Repository calls run inside RunAsync, which shows any
 * failure to the user and clears the busy flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.Core.Auth;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Settings;

public sealed partial class UsersTabViewModel : SettingsTab
{
    private readonly UserRepository _users;
    private readonly SetupRepository _setup;
    private readonly AppSession _session;

    public override string Header => "Users";

    public UsersTabViewModel(UiService ui, UserRepository users, SetupRepository setup, AppSession session)
        : base(ui)
    {
        _users = users;
        _setup = setup;
        _session = session;
        Users = new ObservableCollection<UserAccount>();
    }

    public ObservableCollection<UserAccount> Users { get; }

    /// <summary>
    /// Changing the selection re-evaluates whether the edit and reset-password commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditUserCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
    public partial UserAccount? SelectedUser { get; set; }

    /// <summary>
    /// Clears before refilling, so each reload replaces the list rather than appending duplicates.
    /// </summary>
    protected override async Task LoadAsync()
    {
        var users = await _users.GetAllAsync();
        Users.Clear();
        foreach (var user in users)
            Users.Add(user);
    }

    [RelayCommand]
    private async Task AddUserAsync()
    {
        // A null account opens the editor for a new user.
        var vm = new UserEditorDialogViewModel(_users, _session.CurrentUser, null);
        if (!await Ui.ShowDialogAsync(vm))
            return;

        Ui.ShowToast($"User '{vm.Username}' created.", ToastKind.Success);
        await RunAsync(LoadAsync);
    }

    private bool HasSelection() => SelectedUser is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task EditUserAsync(UserAccount? user)
    {
        // A user passed as the command parameter takes priority; otherwise the current selection
        // is edited.
        user ??= SelectedUser;
        if (user is null)
            return;

        var vm = new UserEditorDialogViewModel(_users, _session.CurrentUser, user);
        if (!await Ui.ShowDialogAsync(vm))
            return;

        Ui.ShowToast("User updated.", ToastKind.Success);
        await RunAsync(LoadAsync);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task ResetPasswordAsync()
    {
        var user = SelectedUser;
        if (user is null)
            return;

        var password = await Ui.PromptAsync(
            "Reset password",
            $"Set a new password for {user.FullName} ({user.Username}). Tell them to change it after signing in.",
            label: "New password",
            confirmText: "Reset password");
        // A null result means the prompt was cancelled, so nothing is changed.
        if (password is null)
            return;

        // The success toast appears only when the reset did not throw; on failure RunAsync has
        // already shown the error.
        if (await RunAsync(() => _users.ResetPasswordAsync(_session.CurrentUser, user.Id, password)))
            Ui.ShowToast($"Password reset for {user.Username}.", ToastKind.Success);
    }

    [RelayCommand]
    private async Task RegenerateRecoveryKeyAsync()
    {
        if (!await Ui.ConfirmAsync("New recovery key",
                "This creates a new recovery key. The old key will stop working. Continue?",
                "Create new key"))
            return;

        // The key is displayed only after the save succeeds, so a key that failed to save is never
        // shown.
        var key = RecoveryKey.Generate();
        if (await RunAsync(() => _setup.RegenerateRecoveryKeyAsync(_session.CurrentUser, key)))
            await Ui.AlertAsync("New recovery key",
                "Write this key down and keep it somewhere safe. It is the only way to reset the admin " +
                "password if it is forgotten.\n\n" + key);
    }
}
