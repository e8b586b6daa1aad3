/*
 * Collects a password over a locked session and checks it against the signed-in user's id. On a
 * match it hands control back through ShellViewModel.Unlocked, and SignOut goes through the shell.
 * The Unlock command is enabled only while the view model is not busy and the password is not
 * empty, and changes to either property re-query that rule.
 */
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SchoolMS.App.ViewModels.Shell;
using SchoolMS.Core.Auth;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Auth;

/// <summary>Full-window overlay shown over a locked session. Collects the password to unlock.</summary>
public sealed partial class LockViewModel : ObservableObject
{
	private readonly UserContext                        _user;
	private readonly UserRepository                     _users;
	private readonly ShellViewModel                     _shell;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(UnlockCommand))] private string? _password;
	[ObservableProperty] private string? _errorMessage;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(UnlockCommand))] private bool   _isBusy;

	public LockViewModel(UserContext user, UserRepository users, ShellViewModel shell)
	{
		_user = user;
		_users = users;
		_shell = shell;
		// Starting at "" keeps Password!.Length in CanUnlock from dereferencing null before the
		// first keystroke.
		_password = "";
	}

	public string? FullName =>
		_user.FullName;

	public string? Username =>
		_user.Username;

	private bool CanUnlock()
		=> !IsBusy && Password!.Length > 0;

	[RelayCommand(CanExecute = nameof(CanUnlock))]
	private async Task UnlockAsync()
	{
		IsBusy = true;
		try
		{
			if (await _users.VerifyPasswordAsync(_user.Id, Password!)) {
				Password           = "";
				_shell.Unlocked();
				return;
			}
			// The field is also cleared after a wrong attempt, which disables Unlock until a new
			// password is typed.
			Password           = "";
			ErrorMessage  = "Incorrect password.";
		} finally {
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void SignOut()
		=> _shell.SignOut();
}
