/*
 * Holds a list of sessions and a message for a dialog, preselects the first session, and closes
 * with a result telling whether a session was chosen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Academic;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>Picker for the session to copy a fee structure from.</summary>
public sealed partial class ChooseSessionDialogViewModel : DialogViewModel
{
    [ObservableProperty] private AcademicSession? _selected;

    public ChooseSessionDialogViewModel(IReadOnlyList<AcademicSession> sessions, string message)
    {
        Message = message;
        Sessions = sessions;
        // An empty list leaves Selected null, so Confirm closes with false.
        Selected = sessions.FirstOrDefault();
    }

    public override string Title => "Copy fee structure";

    public string Message { get; }
    public IReadOnlyList<AcademicSession> Sessions { get; }

    [RelayCommand]
    private void Confirm() => Close(Selected is not null);
}
