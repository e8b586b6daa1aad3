namespace SchoolMS.App.ViewModels.Attendance;

using CommunityToolkit.Mvvm.ComponentModel;
using SchoolMS.Core.Attendance;

/// <summary>
/// One row of the marking sheet — a teacher or a student in the current scope with a
/// <see cref="AttendanceStatus"/> switch and an optional remark.
/// </summary>
public sealed partial class MarkRow : ObservableObject
{
    private readonly Action _changed;

    public MarkRow(int personId, string code, string name, string detail,
        AttendanceStatus? saved, string remarks, Action changed)
    {
        PersonId = personId;
        Code = code;
        Name = name;
        Detail = detail;
        IsSaved = saved.HasValue;
        // Assigned before Status, because setting Status can fire OnStatusChanged, which calls
        // _changed.
        _changed = changed;
        // With nothing saved, this is the enum's default value; IsSaved tells it apart from a real
        // saved status.
        Status = saved.GetValueOrDefault();
        Remarks = remarks;
    }

    public int PersonId { get; }
    public string Code { get; }
    public string Name { get; }
    public string Detail { get; }

    /// <summary>Whether this row's current values came from the database rather than defaults.</summary>
    public bool IsSaved { get; }

    [ObservableProperty]
    public partial AttendanceStatus Status { get; set; }

    [ObservableProperty]
    public partial string? Remarks { get; set; }

    /// <summary>
    /// Only Status changes raise the callback; editing Remarks does not.
    /// </summary>
    partial void OnStatusChanged(AttendanceStatus value) => _changed();
}
