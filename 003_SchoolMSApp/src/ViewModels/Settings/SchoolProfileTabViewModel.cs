using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Common;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>
/// School profile tab. The profile carries an optional <see cref="SchoolProfile.Logo"/> stored
/// as bytes, surfaced here as an image preview with choose / remove commands. The logo is image
/// data, not text, so it stays out of the text validation set the rest of this tab's fields use.
/// </summary>
public sealed partial class SchoolProfileTabViewModel : SettingsTab
{
    private readonly SchoolRepository _schools;
    private readonly AppSession _session;

    public SchoolProfileTabViewModel(UiService ui, SchoolRepository schools, AppSession session) : base(ui)
    {
        _schools = schools;
        _session = session;
    }

    public override string Header => "School";
    public string[] Boards => SchoolProfile.Boards;

    [ObservableProperty, NotifyDataErrorInfo, System.ComponentModel.DataAnnotations.Required(ErrorMessage = "School name is required.")]
    public partial string Name { get; set; } = "";

    [ObservableProperty] public partial string Address { get; set; } = "";
    [ObservableProperty] public partial string City { get; set; } = "";
    [ObservableProperty] public partial string State { get; set; } = "";

    [ObservableProperty, NotifyDataErrorInfo]
    [System.ComponentModel.DataAnnotations.CustomValidation(typeof(SchoolProfileTabViewModel), nameof(ValidatePincode))]
    public partial string Pincode { get; set; } = "";

    [ObservableProperty] public partial string Phone { get; set; } = "";
    [ObservableProperty] public partial string Email { get; set; } = "";
    [ObservableProperty] public partial string Board { get; set; } = "";
    [ObservableProperty] public partial string AffiliationNo { get; set; } = "";

    /// <summary>The school logo as raw bytes — null when none is set. Shown as an image preview.</summary>
    [ObservableProperty] public partial byte[]? Logo { get; set; }

    /// <summary>
    /// Blank or whitespace passes here, so the PIN code stays optional; only a filled-in value must
    /// satisfy Formats.IsValidPincode. Required-ness, if wanted, belongs on a separate attribute
    /// like Name's.
    /// </summary>
    public static System.ComponentModel.DataAnnotations.ValidationResult? ValidatePincode(string? value, System.ComponentModel.DataAnnotations.ValidationContext _) =>
        string.IsNullOrWhiteSpace(value) || Formats.IsValidPincode(value)
            ? System.ComponentModel.DataAnnotations.ValidationResult.Success
            : new System.ComponentModel.DataAnnotations.ValidationResult("Enter a 6-digit PIN code.");

    protected override async Task LoadAsync()
    {
        // With no stored profile a fresh SchoolProfile is used, so the tab opens with its defaults
        // instead of failing and the first save creates the profile.
        var p = await _schools.GetProfileAsync() ?? new SchoolProfile();
        Name = p.Name;
        Address = p.Address;
        City = p.City;
        State = p.State;
        Pincode = p.Pincode;
        Phone = p.Phone;
        Email = p.Email;
        Board = p.Board;
        AffiliationNo = p.AffiliationNo;
        Logo = p.Logo;
    }

    /// <summary>
    /// Picks an image off disk and stores it as the school logo, resized to fit 400x400 rather
    /// than stored at full size.
    /// </summary>
    [RelayCommand]
    private void ChooseLogo()
    {
        var path = FileDialogs.Open("Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp", "Choose school logo");
        if (path is null) return;
        try
        {
            // Logo is only replaced on success; a failed load leaves the previous logo in place.
            Logo = ImageTools.LoadResized(path, 400, 400);
        }
        catch (Exception ex)
        {
            // Any read or decode failure becomes a toast, so a bad file never escapes the command.
            Ui.ShowToast("Could not read that image: " + ex.Message, ToastKind.Error);
        }
    }

    [RelayCommand]
    private void RemoveLogo() => Logo = null;

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validates every field, not just the edited ones, so an untouched empty Name still blocks
        // the save.
        ValidateAllProperties();
        if (HasErrors)
        {
            Ui.ShowToast("Please fix the highlighted fields.", ToastKind.Warning);
            return;
        }
        var ok = await RunAsync(async () =>
        {
            await _schools.SaveProfileAsync(new SchoolProfile
            {
                Name = Name.Trim(), Address = Address.Trim(), City = City.Trim(), State = State.Trim(),
                Pincode = Pincode.Trim(), Phone = Phone.Trim(), Email = Email.Trim(),
                Board = Board, AffiliationNo = AffiliationNo.Trim(), Logo = Logo,
            }, _session.CurrentUser);
            // Reloads the session after saving so other screens pick up the new profile.
            await _session.ReloadSettingsAsync();
        });
        if (ok) Ui.ShowToast("School profile saved.", ToastKind.Success);
    }
}
