/*
 * Holds the fields of the add/edit user dialog, validates them when Save runs, and sends the
 * result to the user repository. A null existing account puts the dialog in add mode with default
 * values. A non-null one puts it in edit mode, with its username, name, role and active flag
 * copied in. Username and password rules apply only when adding, and the password is sent only on
 * create. The dialog closes as accepted only after the repository call returns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Auth;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>The Add / Edit user dialog.</summary>
public sealed partial class UserEditorDialogViewModel : DialogViewModel
{
    private readonly UserRepository _users;
    private readonly UserContext _actor;
    /// <summary>
    /// Null means a new user is being added; IsNew and Title are both derived from this.
    /// </summary>
    private readonly UserAccount? _existing;

    public Role[] Roles { get; } = Enum.GetValues<Role>();

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _fullName = "";
    /// <summary>
    /// Changing Role also raises a change for RoleDescription, so the shown description follows the
    /// selected role.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RoleDescription))] private Role _role = Role.Clerk;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _password = "";

    public UserEditorDialogViewModel(UserRepository users, UserContext actor, UserAccount? existing)
    {
        _users = users;
        _actor = actor;
        _existing = existing;
        // The password is never copied from the existing account, so in edit mode it stays empty
        // and is never sent.
        if (existing is not null)
        {
            Username = existing.Username;
            FullName = existing.FullName;
            Role = existing.Role;
            IsActive = existing.IsActive;
        }
    }

    public override string Title => IsNew ? "Add user" : "Edit user";
    public bool IsNew => _existing is null;

    public string RoleDescription => RolePermissions.Describe(Role);
    public string PasswordHint => "At least 8 characters, with letters and numbers.";

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Clears the previous attempt's message, so a later failure shows only its own error.
        ErrorMessage = null;

        if (string.IsNullOrWhiteSpace(FullName))
        {
            ErrorMessage = "Full name is required.";
            return;
        }

        // Only new users get this check; an edit never sends the username. The trimmed text must
        // be 3 to 30 of the listed characters, so "ab" fails and "j.smith" passes.
        if (IsNew && !System.Text.RegularExpressions.Regex.IsMatch(Username.Trim(), "^[A-Za-z0-9._-]{3,30}$"))
        {
            ErrorMessage = "Username must be 3–30 letters, numbers, dot, dash or underscore.";
            return;
        }

        if (IsNew)
        {
            var problem = PasswordPolicy.Validate(Password);
            if (problem is not null)
            {
                ErrorMessage = problem;
                return;
            }
        }

        IsBusy = true;
        try
        {
            if (IsNew)
                await _users.CreateAsync(_actor, Username, FullName, Role, Password);
            else
                await _users.UpdateAsync(_actor, _existing!.Id, FullName, Role, IsActive);

            Close(accepted: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the busy state is always cleared.
            IsBusy = false;
        }
    }
}
