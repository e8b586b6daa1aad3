/*
 * Drives a four-step first-run setup form. Every field is an observable property the view binds
 * to, and only the current step's fields are validated when Continue is pressed. NextAsync moves
 * Step forward through ValidateStep until the last step. There FinishAsync trims the inputs into
 * one SetupData, passes it to SetupRepository.CompleteSetupAsync, and on success switches the
 * shell to the login screen with the new username. IsBusy, Step and RecoveryKeySaved together
 * decide whether the Next command is enabled, so every change to them is followed by a CanExecute
 * refresh.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Common;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Auth;

/// <summary>The first-run setup wizard: school details → session → admin account → recovery key.</summary>
public sealed partial class SetupWizardViewModel : ObservableValidator
{
    /// <summary>
    /// Index of the recovery-key step; steps run 0 to 3, one per StepTitles entry.
    /// </summary>
    public const int LastStep = 3;

    readonly SetupRepository _setup;
    readonly Shell.ShellViewModel _shell;
    readonly UiService _ui;

    public string[] StepTitles { get; } =
        { "School details", "Session & classes", "Admin account", "Recovery key" };

    // ---- School (step 0) ---------------------------------------------------

    [ObservableProperty, NotifyDataErrorInfo, Required(ErrorMessage = "School name is required.")]
    string _schoolName = "";
    [ObservableProperty] string _address = "";
    [ObservableProperty] string _city = "";
    [ObservableProperty] string _state = "";
    /// <summary>
    /// Pincode is optional: ValidatePincode accepts a blank value and rejects only a non-blank one
    /// that Formats.IsValidPincode refuses.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(SetupWizardViewModel), nameof(ValidatePincode))]
    string _pincode = "";
    [ObservableProperty] string _phone = "";
    [ObservableProperty] string _email = "";
    [ObservableProperty] string _board = "CBSE";
    [ObservableProperty] string _affiliationNo = "";

    public string[] Boards => SchoolProfile.Boards;

    // ---- Session (step 1) ---------------------------------------------------

    [ObservableProperty, NotifyDataErrorInfo, Required(ErrorMessage = "Session name is required.")]
    string _sessionName = "";

    [ObservableProperty] DateTime? _sessionStart;
    [ObservableProperty] DateTime? _sessionEnd;

    /// <summary>One class name per line.</summary>
    [ObservableProperty, NotifyDataErrorInfo, Required(ErrorMessage = "Add at least one class.")]
    string _classesText = "";

    [ObservableProperty] string _sectionsText = "A";
    [ObservableProperty] bool _createCommonFeeHeads = true;

    // ---- Account (step 2) ---------------------------------------------------

    [ObservableProperty, NotifyDataErrorInfo, Required(ErrorMessage = "Your name is required.")]
    string _adminFullName = "";

    /// <summary>
    /// For example "admin" or "head.office_1" pass, while "ab" (too short) or "a b" (contains a
    /// space) fail.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "Username is required.")]
    [RegularExpression("^[A-Za-z0-9._-]{3,30}$", ErrorMessage = "3–30 letters, numbers, dot, dash or underscore.")]
    string _adminUsername = "admin";

    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(SetupWizardViewModel), nameof(ValidatePassword))]
    string _adminPassword = "";

    /// <summary>
    /// No attribute validation here; ValidateStep compares this with AdminPassword only on step 2.
    /// </summary>
    [ObservableProperty] string _confirmPassword = "";

    public string PasswordHint => $"At least {8} characters, with letters and numbers.";

    // ---- Recovery key (step 3) -----------------------------------------------

    public string RecoveryKey { get; }

    /// <summary>
    /// Ticking this re-queries NextCommand, because on the last step CanGoNext depends on it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(NextCommand))]
    bool _recoveryKeySaved;

    // ---- Wizard state --------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFirstStep), nameof(IsLastStep), nameof(NextText))]
    int _step;

    [ObservableProperty] bool _isBusy;

    public bool IsFirstStep => Step == 0;
    public bool IsLastStep => Step == LastStep;
    public string NextText => IsLastStep ? "Finish setup" : "Continue";

    /// <summary>
    /// Holds cross-field messages (date order, password match) that per-property attributes cannot
    /// express; NextAsync and Back clear it first.
    /// </summary>
    [ObservableProperty] string? _stepError;

    public SetupWizardViewModel(SetupRepository setup, Shell.ShellViewModel shell, UiService ui)
    {
        _setup = setup;
        _shell = shell;
        _ui = ui;

        // The default session comes from AcademicSession.SuggestFor today's date; the DateOnly
        // values become midnight DateTime values for the date pickers.
        var (name, start, end) = AcademicSession.SuggestFor(DateOnly.FromDateTime(DateTime.Today));
        SessionName = name;
        SessionStart = start.ToDateTime(TimeOnly.MinValue);
        SessionEnd = end.ToDateTime(TimeOnly.MinValue);

        ClassesText = string.Join(Environment.NewLine, SchoolClass.StandardClasses);
        // Generated once per wizard instance, so moving back and forth keeps the same key; it is
        // shown on step 3 and sent in SetupData.
        RecoveryKey = SchoolMS.Core.Auth.RecoveryKey.Generate();
    }

    public static ValidationResult? ValidatePincode(string? value, ValidationContext _)
        => string.IsNullOrWhiteSpace(value) || Formats.IsValidPincode(value)
            ? ValidationResult.Success
            : new ValidationResult("Enter a 6-digit PIN code.");

    public static ValidationResult? ValidatePassword(string? value, ValidationContext _)
    {
        var problem = PasswordPolicy.Validate(value);
        return problem is null ? ValidationResult.Success : new ValidationResult(problem);
    }

    /// <summary>
    /// Steps 0 to 2 need only not being busy; step 3 also needs RecoveryKeySaved. For example, Step
    /// 3 with the box unticked gives false.
    /// </summary>
    bool CanGoNext() => !IsBusy && (Step < LastStep || RecoveryKeySaved);

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    async Task NextAsync()
    {
        StepError = null;
        // On failure Step stays put; errors show through the validator's error notifications or
        // StepError.
        if (!ValidateStep()) return;

        if (IsLastStep)
        {
            await FinishAsync();
            return;
        }

        Step++;
        // The step change can flip CanGoNext (entering step 3), so the command is re-queried.
        NextCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    void Back()
    {
        StepError = null;
        if (Step <= 0) return;
        Step--;
        NextCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    void CopyRecoveryKey()
    {
        try
        {
            System.Windows.Clipboard.SetText(RecoveryKey);
            _ui.ShowToast("Recovery key copied to the clipboard.", ToastKind.Info);
        }
        catch (Exception ex)
        {
            _ui.ShowError(ex);
        }
    }

    bool ValidateStep()
    {
        // Each case validates only its own step's properties and then reads GetErrors for them, so
        // errors on other steps do not block progress.
        switch (Step)
        {
            case 0:
                ValidateProperty(SchoolName, nameof(SchoolName));
                ValidateProperty(Pincode, nameof(Pincode));
                return !GetErrors(nameof(SchoolName)).Any() && !GetErrors(nameof(Pincode)).Any();

            case 1:
                ValidateProperty(SessionName, nameof(SessionName));
                ValidateProperty(ClassesText, nameof(ClassesText));
                // Runs after both ValidateProperty calls, so their errors still display when this
                // returns early. Start 1 April with end 1 April is rejected because the end must
                // be strictly later.
                if (SessionStart is null || SessionEnd is null || SessionEnd <= SessionStart)
                {
                    StepError = "Choose a session start date and a later end date.";
                    return false;
                }
                return !GetErrors(nameof(SessionName)).Any() && !GetErrors(nameof(ClassesText)).Any();

            case 2:
                ValidateProperty(AdminFullName, nameof(AdminFullName));
                ValidateProperty(AdminUsername, nameof(AdminUsername));
                ValidateProperty(AdminPassword, nameof(AdminPassword));

                // Returns before reading GetErrors, but the three properties above already have
                // their errors recorded for display.
                if (AdminPassword != ConfirmPassword)
                {
                    StepError = "The two passwords do not match.";
                    return false;
                }
                return !GetErrors(nameof(AdminFullName)).Any()
                    && !GetErrors(nameof(AdminUsername)).Any()
                    && !GetErrors(nameof(AdminPassword)).Any();

            default:
                // The final step requires only the saved-key confirmation.
                return RecoveryKeySaved;
        }
    }

    async Task FinishAsync()
    {
        // Disabling Next while busy stops a second click from starting another submission during
        // the await.
        IsBusy = true;
        NextCommand.NotifyCanExecuteChanged();

        try
        {
            // Text fields are trimmed, except AdminPassword, which is sent as typed. The
            // null-forgiving date reads rely on step 1 having rejected missing dates. Sections
            // splits on commas, spaces and semicolons, so "A, B;C" becomes A, B and C.
            var data = new SetupData
            {
                School = new SchoolProfile
                {
                    Name = SchoolName.Trim(),
                    Address = Address.Trim(),
                    City = City.Trim(),
                    State = State.Trim(),
                    Pincode = Pincode.Trim(),
                    Phone = Phone.Trim(),
                    Email = Email.Trim(),
                    Board = Board,
                    AffiliationNo = AffiliationNo.Trim()
                },
                SessionName = SessionName.Trim(),
                SessionStart = DateOnly.FromDateTime(SessionStart!.Value),
                SessionEnd = DateOnly.FromDateTime(SessionEnd!.Value),
                Classes = SplitLines(ClassesText),
                Sections = SectionsText.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries),
                CreateCommonFeeHeads = CreateCommonFeeHeads,
                AdminFullName = AdminFullName.Trim(),
                AdminUsername = AdminUsername.Trim(),
                AdminPassword = AdminPassword,
                RecoveryKey = RecoveryKey
            };

            await _setup.CompleteSetupAsync(data);
            _ui.ShowToast("Setup complete. Sign in to start using SchoolMS.", ToastKind.Success);
            // Reached only if CompleteSetupAsync did not throw; on an exception the wizard stays
            // on the last step and shows the error.
            _shell.ShowLogin(AdminUsername.Trim());
        }
        catch (Exception ex)
        {
            _ui.ShowError(ex);
        }
        finally
        {
            // Runs on success or failure, so Next is usable again for a retry.
            IsBusy = false;
            NextCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Splits on CR and LF with trimming and empty-entry removal, so "Nursery\r\n\r\n LKG " gives
    /// Nursery and LKG, and whitespace-only lines vanish.
    /// </summary>
    static string[] SplitLines(string text)
        => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
