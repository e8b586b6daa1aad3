/*
 * Resets the admin password from the login screen with a username and a recovery key instead of
 * the current password. Missing fields, a PasswordPolicy failure and a mismatched confirmation are
 * each reported before the repository is called. If ResetWithRecoveryKeyAsync returns true, the
 * dialog ends with Close(true); otherwise it stays open with an error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Auth;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Auth;

/// <summary>Opened from the login screen when the admin password is forgotten.</summary>
public sealed partial class ForgotPasswordDialogViewModel : DialogViewModel
{
	private readonly UserRepository _users;

	public ForgotPasswordDialogViewModel(UserRepository users)
	{
		_users = users;
	}

	public override string Title => "Reset admin password";
	public override double DialogWidth => 480;

	[ObservableProperty] public partial string Username { get; set; } = "";
	[ObservableProperty] public partial string RecoveryKeyText { get; set; } = "";
	[ObservableProperty] public partial string? NewPassword { get; set; } = "";
	[ObservableProperty] public partial string? ConfirmPassword { get; set; } = "";

	[RelayCommand]
	private async Task ResetAsync()
	{
		ErrorMessage = null;

		// Whitespace-only input counts as missing, so a field holding only spaces stops the reset
		// here.
		if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(RecoveryKeyText))
		{
			ErrorMessage = "Enter the admin username and the recovery key.";
			return;
		}

		var weak = PasswordPolicy.Validate(NewPassword);
		if (weak is not null) { ErrorMessage = weak; return; }
		if (NewPassword != ConfirmPassword)
		{
			ErrorMessage = "The two passwords do not match.";
			return;
		}

		IsBusy = true;
		try
		{
			var ok = await _users.ResetWithRecoveryKeyAsync(Username, RecoveryKeyText, NewPassword!);
			if (ok)
			{
				Close(true);
				return;
			}
			// One message covers both a wrong key and a wrong username, because the repository
			// returns only a bool and does not say which one failed.
			ErrorMessage = "The recovery key or admin username is not correct.";
		}
		finally
		{
			IsBusy = false;
		}
	}
}
