/*
 * Checks a new password against PasswordPolicy and its confirmation field, then asks
 * UserRepository to change the signed-in user's password, calling Close(true) on success. The
 * local checks run before any repository call, so a password that fails the policy or does not
 * match its confirmation never reaches the repository. IsBusy is set only around the awaited call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Auth;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Auth;

/// <summary>The signed-in user changes their own password.</summary>
public sealed partial class ChangePasswordDialogViewModel : DialogViewModel
{
	private readonly UserRepository _users;
	private readonly UserContext    _user;

	public ChangePasswordDialogViewModel(UserRepository users, UserContext user)
	{
		_users = users;
		_user = user;
	}

	public override string Title => "Change password";

	[ObservableProperty] public partial string CurrentPassword { get; set; } = "";
	[ObservableProperty] public partial string? NewPassword { get; set; } = "";
	[ObservableProperty] public partial string? ConfirmPassword { get; set; } = "";

	public string PolicyText => "At least 8 characters, with letters and numbers.";

	[RelayCommand]
	private async Task SaveAsync()
	{
		ErrorMessage = null;

		// Validate returns an error message, or null when the password passes, and the message is
		// shown to the user unchanged.
		var weak = PasswordPolicy.Validate(NewPassword);
		if (weak is not null) { ErrorMessage = weak; return; }
		if (NewPassword != ConfirmPassword)
		{
			ErrorMessage = "The two new passwords do not match.";
			return;
		}

		IsBusy = true;
		try
		{
			var ok = await _users.ChangeOwnPasswordAsync(_user, CurrentPassword, NewPassword!);
			if (ok)
			{
				Close(true);
				return;
			}
			// A false result is reported as a wrong current password, and the dialog stays open
			// for another try.
			ErrorMessage = "Your current password is not correct.";
		}
		finally
		{
			IsBusy = false;
		}
	}
}
