/*
 * Drives the sign-in screen: SignInAsync authenticates through UserRepository and, on success,
 * passes the user to ShellViewModel.OnSignedInAsync. Failed attempts are counted in memory, and
 * reaching MaxAttempts starts a 30-second lockout. A one-second DispatcherTimer counts the lockout
 * down through UpdateLockout, which also writes the remaining time into ErrorMessage. A forgotten
 * password opens ForgotPasswordDialogViewModel, and the school profile is loaded in the background
 * for display.
 */
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Shell;
using SchoolMS.Core.Academic;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Auth;

public sealed partial class LoginViewModel : ObservableObject
{
	private const    int                                MaxAttempts    = 5;
	private readonly SchoolMS.Data.Repositories.UserRepository _users;
	private readonly SchoolMS.App.ViewModels.Shell.ShellViewModel _shell;
	private readonly SchoolMS.App.Services.UiService _ui;
	/// <summary>
	/// Reset to zero only when a lockout starts, so failures add up across attempts until then.
	/// </summary>
	private          int                                _failedAttempts;
	private          DateTime                           _lockedUntil;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))] private string? _username="";
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))] private string? _password="";
	[ObservableProperty] private string?          _errorMessage;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))] private bool   _isBusy;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))] private bool   _isLockedOut;
	[ObservableProperty] private SchoolProfile _school;

	public LoginViewModel(UserRepository users, SchoolRepository schools, ShellViewModel shell,
	                      UiService ui)
	{
		_users = users;
		_shell = shell;
		_ui = ui;

		_lockoutTimer.Tick                 += (_, _) => UpdateLockout();
		// Started without await so the constructor returns at once; LoadSchoolAsync catches its
		// own exceptions.
		LoadSchoolAsync(schools);
	}

	public string AppVersion =>
		AppInfo.Version;

	private readonly DispatcherTimer _lockoutTimer = new() { Interval = TimeSpan.FromSeconds(1) };

	private static readonly TimeSpan LockoutDuration = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Because of Trim, a username of only spaces keeps the button disabled; the password is not
	/// trimmed.
	/// </summary>
	private bool CanSignIn()
		=> !IsBusy && !IsLockedOut && Username!.Trim().Length > 0 && Password!.Length > 0;

	[RelayCommand(CanExecute = nameof(CanSignIn))]
	private async Task SignInAsync()
	{
		IsBusy      = true;
		ErrorMessage = null;

		try
		{
			var (result, user) = await _users.AuthenticateAsync(Username!, Password!);

			switch (result)
			{
				case LoginResult.Success:
					Password = "";
					await _shell.OnSignedInAsync(user!);
					break;

				case LoginResult.Disabled:
					ErrorMessage = "This account has been disabled. Please contact the administrator.";
					break;

				default:
					_failedAttempts++;
					Password = "";

					if (_failedAttempts >= MaxAttempts)
					{
						_failedAttempts = 0;
						// UpdateLockout also reads UtcNow, so both sides of the comparison use the
						// same clock.
						_lockedUntil    = DateTime.UtcNow + LockoutDuration;
						IsLockedOut     = true;
						_lockoutTimer.Start();
						// Called once right away so the countdown message appears without waiting
						// for the first one-second tick.
						UpdateLockout();
					}
					else
					{
						// Example: after the second failure this reads 5 - 2 = 3 attempt(s) left.
						ErrorMessage = $"Incorrect username or password. {MaxAttempts - _failedAttempts} attempt(s) left.";
					}
					break;
			}
		} catch (Exception x) {
			_ui.ShowError(x);
		} finally {
			IsBusy = false;
		}

	}

	[RelayCommand]
	private async Task ForgotPasswordAsync()
	{
		var dialog = new ForgotPasswordDialogViewModel(_users) { Username = Username! };
		// The username carries over both ways: it pre-fills the dialog and is copied back after a
		// successful reset.
		if (await _ui.ShowDialogAsync(dialog))
		{
			Username     = dialog.Username;
			ErrorMessage = null;
			_ui.ShowToast("Password reset. Sign in with your new password.", ToastKind.Success);
		}
	}

	private void UpdateLockout()
	{
		var secondsLeft = _lockedUntil - DateTime.UtcNow;

		if (secondsLeft <= TimeSpan.Zero)
		{
			_lockoutTimer.Stop();
			IsLockedOut    = false;
			ErrorMessage = null;
		}
		else
		{
			// Rounded up, so 0.4 seconds left shows as 1; a value of zero or less never reaches
			// this branch.
			ErrorMessage = $"Too many failed attempts. Try again in {Math.Ceiling(secondsLeft.TotalSeconds)} seconds.";
		}
	}

	private async Task LoadSchoolAsync(SchoolRepository schools)
	{
		// The login screen still has to work if this query fails.
		try
		{
			School = await schools.GetProfileAsync();
		}
		catch (Exception x)
		{
			Serilog.Log.Warning(x, "Could not load school profile for login screen");
		}
	}
}
