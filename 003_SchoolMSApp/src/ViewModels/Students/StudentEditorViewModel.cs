/*
 * Drives the form for admitting a new student or editing an existing one. On navigation it loads
 * every class and section, then either fills the fields from a stored student (int parameter) or
 * prepares a blank admission with a suggested admission number, a document checklist and optional
 * fee heads. Fields are checked by data-annotation attributes and the static validators below.
 * Saving re-validates everything, builds a Student, a Placement and a photo change, and passes
 * them to the repository's create or update inside RunAsync before navigating on. Sections shown
 * are always filtered to the selected class.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Common;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Students;

public sealed partial class StudentEditorViewModel : PageViewModel
{
    private readonly StudentRepository _students;
    private readonly AcademicRepository _academic;
    private readonly FeeRepository _fees;
    private readonly AppSession _session;
    private readonly NavigationService _navigation;

    /// <summary>
    /// Every section of every class, loaded once; OnSelectedClassChanged copies the matching ones
    /// into Sections, so this must be loaded before SelectedClass is set.
    /// </summary>
    private IReadOnlyList<Section> _allSections = Array.Empty<Section>();
    /// <summary>
    /// For an edit this is the loaded record; its Id and Status are copied into the Student built
    /// at save, so the form never edits them.
    /// </summary>
    private Student _original = new();
    /// <summary>
    /// Set by choosing or removing a photo; for an existing student it decides whether the photo is
    /// sent or left unchanged.
    /// </summary>
    private bool _photoChanged;

    public StudentEditorViewModel(UiService ui, StudentRepository students, AcademicRepository academic,
        FeeRepository fees, AppSession session, NavigationService navigation) : base(ui)
    {
        _students = students; _academic = academic; _fees = fees; _session = session; _navigation = navigation;
    }

    public override string Title => IsNew ? "New admission" : "Edit student";

    public override bool ReloadOnSessionChange => false;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle))]
    private bool _isNew = true;

    /// <summary>
    /// The null-conditional means that with no working session the session name is simply left out
    /// of the text.
    /// </summary>
    public string Subtitle => IsNew ? "Admit a new student into session " + _session.WorkingSession?.Name + "."
        : $"Update {Name}'s record. Class changes apply to session {_session.WorkingSession?.Name}.";

    public ObservableCollection<SchoolClass> Classes { get; } = [];
    public ObservableCollection<Section> Sections { get; } = [];
    public ObservableCollection<CheckOption> Documents { get; } = [];
    public ObservableCollection<CheckOption> OptionalFeeHeads { get; } = [];

    public Gender[] Genders { get; } = Enum.GetValues<Gender>();
    public string[] Categories => Student.Categories;
    public string[] Religions => Student.Religions;
    public string[] BloodGroups => Student.BloodGroups;

    // --- form fields ---------------------------------------------------------
    [ObservableProperty, NotifyDataErrorInfo, Required(ErrorMessage = "Admission number is required.")]
    private string _admissionNo = "";
    /// <summary>
    /// A null date is replaced by today when the student is built at save.
    /// </summary>
    [ObservableProperty] private DateTime? _admissionDate = DateTime.Today;

    [ObservableProperty, NotifyDataErrorInfo, Required(ErrorMessage = "Choose a class.")]
    private SchoolClass? _selectedClass;
    /// <summary>
    /// Section has no validation; an unset section becomes a null section id in the placement.
    /// </summary>
    [ObservableProperty] private Section? _selectedSection;
    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(StudentEditorViewModel), nameof(ValidateRollNo))]
    private string? _rollNo = "";

    [ObservableProperty, NotifyDataErrorInfo, Required(ErrorMessage = "Student name is required."),
     NotifyPropertyChangedFor(nameof(Subtitle))]
    private string _name = "";
    [ObservableProperty] private Gender _gender;
    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(StudentEditorViewModel), nameof(ValidateDob))]
    private DateTime? _dateOfBirth;
    [ObservableProperty] private string? _category = "";
    [ObservableProperty] private string? _religion = "";
    [ObservableProperty] private string? _bloodGroup = "";
    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(StudentEditorViewModel), nameof(ValidateAadhaar))]
    private string? _aadhaar = "";

    [ObservableProperty] private string? _fatherName = "";
    [ObservableProperty] private string? _motherName = "";
    [ObservableProperty] private string? _guardianName = "";
    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(StudentEditorViewModel), nameof(ValidateMobile))]
    private string? _mobile = "";
    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(StudentEditorViewModel), nameof(ValidateMobile))]
    private string? _altMobile = "";
    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(StudentEditorViewModel), nameof(ValidateEmail))]
    private string? _email = "";

    [ObservableProperty] private string? _address = "";
    [ObservableProperty] private string? _city = "";
    [ObservableProperty] private string? _state = "";
    [ObservableProperty, NotifyDataErrorInfo, CustomValidation(typeof(StudentEditorViewModel), nameof(ValidatePincode))]
    private string? _pincode = "";
    [ObservableProperty] private string? _previousSchool = "";
    [ObservableProperty] private string? _notes = "";

    [ObservableProperty] private byte[]? _photo;

    // --- validation helpers ---------------------------------------------------
    public static ValidationResult? ValidateMobile(string? value, ValidationContext _)
    {
        return string.IsNullOrWhiteSpace(value) || Formats.IsValidMobile(value.Trim())
            ? ValidationResult.Success : new ValidationResult("Enter a 10-digit mobile number.");
    }

    public static ValidationResult? ValidateAadhaar(string? value, ValidationContext _)
    {
        // Non-digits are stripped before the length check, so "1234 5678 9012" is judged as its 12
        // digits; the blank test still uses the raw value.
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        return string.IsNullOrWhiteSpace(value) || Formats.IsValidAadhaar(digits)
            ? ValidationResult.Success : new ValidationResult("Aadhaar must be 12 digits.");
    }

    public static ValidationResult? ValidatePincode(string? value, ValidationContext _)
    {
        return string.IsNullOrWhiteSpace(value) || Formats.IsValidPincode(value.Trim())
            ? ValidationResult.Success : new ValidationResult("Enter a 6-digit PIN code.");
    }

    public static ValidationResult? ValidateEmail(string? value, ValidationContext _)
    {
        return string.IsNullOrWhiteSpace(value) || new EmailAddressAttribute().IsValid(value.Trim())
            ? ValidationResult.Success : new ValidationResult("Enter a valid email address.");
    }

    public static ValidationResult? ValidateRollNo(string? value, ValidationContext _)
    {
        // Blank is allowed; otherwise it must parse as a positive int, so "0" and "-3" fail while
        // "12" passes.
        return string.IsNullOrWhiteSpace(value) || (int.TryParse(value, out var r) && r > 0)
            ? ValidationResult.Success : new ValidationResult("Roll number must be a whole number.");
    }

    public static ValidationResult? ValidateDob(DateTime? value, ValidationContext _)
    {
        // Both bounds are exclusive: today's date fails, as does the date exactly 30 years ago.
        return value is null || (value.Value < DateTime.Today && value.Value > DateTime.Today.AddYears(-30))
            ? ValidationResult.Success : new ValidationResult("Enter a valid date of birth.");
    }

    // --- load / prepare -------------------------------------------------------
    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // Classes and sections are loaded before the student so that the class lookup and section
        // filtering in LoadExistingAsync find their items.
        await RunAsync(async () =>
        {
            foreach (var c in await _academic.GetClassesAsync()) Classes.Add(c);
            _allSections = await _academic.GetSectionsAsync();

            // Any parameter other than an int, including the null sent by save-and-new, opens a
            // blank admission.
            if (parameter is int id) await LoadExistingAsync(id);
            else await PrepareNewAsync();
        });
    }

    private async Task PrepareNewAsync()
    {
        IsNew = true;
        AdmissionNo = await _students.SuggestAdmissionNoAsync(_session.Settings.AdmissionNoPrefix);

        foreach (var d in Student.DocumentTypes) Documents.Add(new CheckOption(0, d, false));
        // Only active optional heads are offered; any whose name contains "admission" (any case)
        // starts checked. The checked ids are used only when creating.
        foreach (var h in (await _fees.GetHeadsAsync(includeInactive: false)).Where(h => h.IsOptional))
            OptionalFeeHeads.Add(new CheckOption(h.Id, h.Name,
                h.Name.Contains("admission", StringComparison.OrdinalIgnoreCase)));

        // Setting AdmissionNo above validates it at once; clearing here keeps the fresh form free
        // of error marks until the user edits or saves.
        ClearErrors();
    }

    private async Task LoadExistingAsync(int id)
    {
        // An unknown id throws, so nothing below runs and the form is left without a student.
        var s = await _students.GetAsync(id) ?? throw new InvalidOperationException("Student not found.");
        _original = s;
        IsNew = false;

        AdmissionNo = s.AdmissionNo;
        // Stored DateOnly values become midnight DateTimes for the date pickers and are turned
        // back into DateOnly at save.
        AdmissionDate = s.AdmissionDate.ToDateTime(TimeOnly.MinValue);
        Name = s.Name;
        Gender = s.Gender;
        DateOfBirth = s.DateOfBirth?.ToDateTime(TimeOnly.MinValue);
        Category = s.Category;
        Religion = s.Religion;
        BloodGroup = s.BloodGroup;
        Aadhaar = s.Aadhaar;
        FatherName = s.FatherName;
        MotherName = s.MotherName;
        GuardianName = s.GuardianName;
        Mobile = s.Mobile;
        AltMobile = s.AltMobile;
        Email = s.Email;
        Address = s.Address;
        City = s.City;
        State = s.State;
        Pincode = s.Pincode;
        PreviousSchool = s.PreviousSchool;
        Notes = s.Notes;
        // The photo is fetched separately and _photoChanged stays false, so an untouched photo is
        // saved as PhotoChange.Unchanged.
        Photo = await _students.GetPhotoAsync(id);

        // Documents are stored as one semicolon-separated string; trimming entries lets the "; "
        // join used at save round-trip. Names not in Student.DocumentTypes are dropped from the
        // list.
        var docs = s.Documents.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var d in Student.DocumentTypes)
            Documents.Add(new CheckOption(0, d, docs.Contains(d)));

        // Only the enrollment for the current session fills class, section and roll; without one
        // the class stays empty and must be chosen before saving.
        var enrollment = (await _students.GetEnrollmentsAsync(id))
            .FirstOrDefault(e => e.SessionId == _session.SessionId);
        if (enrollment is not null)
        {
            SelectedClass = Classes.FirstOrDefault(c => c.Id == enrollment.ClassId);
            // Setting SelectedClass on the line above has already refilled Sections and picked a
            // default, so this lookup must come after it.
            SelectedSection = Sections.FirstOrDefault(x => x.Id == enrollment.SectionId);
            RollNo = enrollment.RollNo?.ToString() ?? "";
        }

        ClearErrors();
    }

    // --- photo ----------------------------------------------------------------
    [RelayCommand]
    private void ChoosePhoto()
    {
        var path = FileDialogs.Open("Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp", "Choose student photo");
        if (path is null) return;
        try
        {
            // _photoChanged is set only after the image loads, so a failed load keeps the previous
            // photo and flag.
            Photo = ImageTools.LoadResized(path, 300, 400, false);
            _photoChanged = true;
        }
        catch (Exception ex) { Ui.ShowToast("Could not read that image: " + ex.Message, ToastKind.Error); }
    }

    [RelayCommand]
    private void RemovePhoto()
    {
        // Marking the change makes save send a PhotoChange holding null instead of leaving the
        // stored photo.
        Photo = null;
        _photoChanged = true;
    }

    // --- save -----------------------------------------------------------------
    [RelayCommand]
    private Task SaveAsync() => SaveCoreAsync(addAnother: false);

    [RelayCommand]
    private Task SaveAndNewAsync() => SaveCoreAsync(addAnother: true);

    private async Task SaveCoreAsync(bool addAnother)
    {
        // Runs every attribute validator, including on fields never touched since ClearErrors.
        ValidateAllProperties();
        if (HasErrors)
        {
            Ui.ShowToast("Please fix the highlighted fields.", ToastKind.Warning);
            return;
        }

        // Only AdmissionNo and Name are trimmed; null dropdown picks become empty strings and
        // checked documents are joined with "; ".
        var student = new Student
        {
            Id = _original.Id,
            AdmissionNo = AdmissionNo.Trim(),
            AdmissionDate = DateOnly.FromDateTime(AdmissionDate ?? DateTime.Today),
            Name = Name.Trim(),
            Gender = Gender,
            DateOfBirth = DateOfBirth is { } dob ? DateOnly.FromDateTime(dob) : null,
            Category = Category ?? "",
            Religion = Religion ?? "",
            BloodGroup = BloodGroup ?? "",
            Aadhaar = Aadhaar,
            FatherName = FatherName,
            MotherName = MotherName,
            GuardianName = GuardianName,
            Mobile = Mobile,
            AltMobile = AltMobile,
            Email = Email,
            Address = Address,
            City = City,
            State = State,
            Pincode = Pincode,
            PreviousSchool = PreviousSchool,
            Notes = Notes,
            Documents = string.Join("; ", Documents.Where(d => d.IsChecked).Select(d => d.Name)),
            Status = _original.Status,
        };

        // The null-forgiving operator relies on the Required check on SelectedClass having passed
        // above. A blank or non-numeric roll number becomes null.
        var placement = new Placement(_session.SessionId, SelectedClass!.Id, SelectedSection?.Id,
            int.TryParse(RollNo, out var r) ? r : null);

        // New admissions always send the photo, even null; edits send it only when it was changed.
        var photo = (_photoChanged || IsNew) ? new PhotoChange(false, Photo) : PhotoChange.Unchanged;
        var id = 0;

        // A false result from RunAsync ends the save with no success toast and no navigation.
        if (!await RunAsync(async () =>
        {
            if (IsNew)
                id = await _students.CreateAsync(_session.CurrentUser, student, placement, photo,
                    OptionalFeeHeads.Where(h => h.IsChecked).Select(h => h.Id));
            else
            {
                await _students.UpdateAsync(_session.CurrentUser, student, placement, photo);
                id = student.Id;
            }
        }))
            return;

        // IsNew still holds its pre-save value here, so the message matches what was done.
        Ui.ShowToast(IsNew ? $"{student.Name} admitted (Adm. no. {student.AdmissionNo})." : "Student record saved.",
            ToastKind.Success);

        // Save-and-new reopens a blank editor; a new student opens its profile with the created
        // id; an edit returns to the previous page.
        if (addAnother)
            await _navigation.NavigateAsync<StudentEditorViewModel>(null, false);
        else if (IsNew)
            await _navigation.NavigateAsync<StudentProfileViewModel>(id, false);
        else
            _navigation.GoBack();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Discards the form; with no history it falls back to the students list.
        if (_navigation.CanGoBack) _navigation.GoBack();
        else _navigation.Navigate<StudentsViewModel>();
    }

    // Changing class narrows the section list to that class's sections.
    partial void OnSelectedClassChanged(SchoolClass? value)
    {
        // The previous section is kept when the new class has it, else the first section is
        // chosen, else none. For example, moving from section 5 to a class with sections 7 and 8
        // selects 7.
        var keep = SelectedSection?.Id;
        Sections.Clear();
        foreach (var s in _allSections.Where(s => s.ClassId == value?.Id)) Sections.Add(s);
        SelectedSection = Sections.FirstOrDefault(x => x.Id == keep) ?? Sections.FirstOrDefault();
    }
}
