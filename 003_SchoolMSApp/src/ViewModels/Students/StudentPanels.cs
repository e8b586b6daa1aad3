using CommunityToolkit.Mvvm.ComponentModel;

namespace SchoolMS.App.ViewModels.Students;

/// <summary>Makes the fees panel that the student profile shows.</summary>
public interface IStudentFeesPanelFactory
{
    ObservableObject Create(int studentId, bool isEnrolled);
}

/// <summary>A panel that loads its data when its host shows it.</summary>
public interface IActivatablePanel
{
    Task LoadAsync();
}
