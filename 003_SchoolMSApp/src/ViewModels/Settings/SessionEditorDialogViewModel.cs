/*
 * Backs the dialog for creating or editing an academic session. The constructor copies an
 * AcademicSession into editable properties, and Save validates them and closes with true. The
 * caller then reads ToSession and MakeCurrent. DateOnly values become midnight DateTimes for the
 * pickers and are turned back into DateOnly in ToSession.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Academic;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>The modal for creating or renaming an academic session.</summary>
public sealed partial class SessionEditorDialogViewModel : DialogViewModel
{
    /// <summary>
    /// The id is carried through unchanged, so ToSession describes the same session that was passed
    /// in.
    /// </summary>
    private readonly int _id;

    public SessionEditorDialogViewModel(AcademicSession session, bool isNew)
    {
        _id = session.Id;
        IsNew = isNew;
        Name = session.Name;
        StartDate = session.StartDate.ToDateTime(TimeOnly.MinValue);
        EndDate = session.EndDate.ToDateTime(TimeOnly.MinValue);
    }

    public bool IsNew { get; }
    public override string Title => IsNew ? "New academic session" : "Edit session";

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private DateTime? _startDate;
    [ObservableProperty] private DateTime? _endDate;

    /// <summary>Tick this when the session being created is the one students and fees use today.</summary>
    [ObservableProperty] private bool _makeCurrent;

    /// <summary>
    /// Both dates are dereferenced with !, so call this only after Save has accepted the dialog.
    /// The name is trimmed here.
    /// </summary>
    public AcademicSession ToSession() => new()
    {
        Id = _id,
        Name = Name.Trim(),
        StartDate = DateOnly.FromDateTime(StartDate!.Value),
        EndDate = DateOnly.FromDateTime(EndDate!.Value),
    };

    [RelayCommand]
    private void Save()
    {
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(Name)) { ErrorMessage = "Session name is required."; return; }
        // Equal dates fail too, so a session must end at least a day after it starts. For example,
        // 1 Apr to 1 Apr is rejected.
        if (StartDate == null || EndDate == null || EndDate <= StartDate)
        {
            ErrorMessage = "Choose a start date and a later end date.";
            return;
        }
        Close(true);
    }
}
