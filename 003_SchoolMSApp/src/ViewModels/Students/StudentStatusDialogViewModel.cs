using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Students;

namespace SchoolMS.App.ViewModels.Students;

/// <summary>
/// A small dialog asking for the student's new status, and — when leaving — the date and
/// reason. Closes with <c>true</c> when the change is confirmed.
/// </summary>
public sealed partial class StudentStatusDialogViewModel : DialogViewModel
{
    /// <summary>
    /// Labels are shown in this order in the dropdown.
    /// </summary>
    public FilterOption<StudentStatus>[] Options { get; } =
    [
        new(StudentStatus.Active, "Active (studying)"),
        new(StudentStatus.Left, "Left the school"),
        new(StudentStatus.TransferCertificateIssued, "Transfer certificate issued"),
        new(StudentStatus.PassedOut, "Passed out"),
    ];

    public StudentStatusDialogViewModel(Student student)
    {
        StudentName = student.Name;
        // Default to the next sensible move: an active student leaves, any other comes back as active.
        Status = student.Status == StudentStatus.Active ? StudentStatus.Left : StudentStatus.Active;
        // Prefilled with today so a leaving student only needs the date changed when it differs.
        Date = DateTime.Today;
    }

    public override string Title => "Change student status";
    public string StudentName { get; }

    /// <summary>
    /// Changing Status must also raise NeedsDetails, so the date and reason fields show or hide
    /// with the choice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsDetails))]
    public partial StudentStatus Status { get; set; }

    public FilterOption<StudentStatus>? SelectedOption
    {
        // Returns null when Status matches no entry in Options, so the dropdown then shows nothing
        // selected.
        get => Options.FirstOrDefault(o => o.Value == Status);
        set
        {
            // A null pick, or an option whose Value is null, leaves Status unchanged rather than
            // clearing it.
            if (value?.Value is StudentStatus status)
            {
                Status = status;
            }
        }
    }

    /// <summary>Leaving the school needs the date and reason; coming back to active doesn't.</summary>
    public bool NeedsDetails => Status != StudentStatus.Active;

    /// <summary>The last day and the reason - only meaningful when the student is leaving.</summary>
    [ObservableProperty] public partial DateTime? Date { get; set; }
    [ObservableProperty] public partial string? Reason { get; set; } = "";

    [RelayCommand]
    private void Save()
    {
        // Only the date is required; an empty or null Reason still saves.
        if (NeedsDetails && Date is null)
        {
            ErrorMessage = "Choose the date.";
            return;
        }

        Close(true);
    }
}
