/*
 * Wraps one student for the promotion list with a selection flag; the toolkit's generator turns
 * the field into a bindable IsSelected property that raises change notifications. A non-null
 * alreadyIn marks the student as already placed, and such rows start unchecked.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SchoolMS.App.Services;
using SchoolMS.Core.Students;
using SchoolMS.Data;

namespace SchoolMS.App.ViewModels.Students;

/// <summary>One student in the promotion list.</summary>
public sealed partial class PromotionRow : ObservableObject
{
    public PromotionRow(StudentListItem student, string? alreadyIn)
    {
        Student = student;
        AlreadyIn = alreadyIn;
        IsSelected = alreadyIn is null;     // already-moved rows start unchecked
    }

    public StudentListItem Student { get; }
    public string? AlreadyIn { get; }

    [ObservableProperty] private bool _isSelected;
}
