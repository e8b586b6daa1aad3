namespace SchoolMS.Core.Students;

/// <summary>The list-row shape — includes the student's class/section.</summary>
public sealed class StudentListItem
{
    public int Id { get; set; }
    public string AdmissionNo { get; set; } = "";
    public string Name { get; set; } = "";
    public string FatherName { get; set; } = "";
    public string Mobile { get; set; } = "";
    public Gender Gender { get; set; }
    public DateOnly? DateOfBirth { get; set; }
    public StudentStatus Status { get; set; }

    /// <summary>
    /// These class, section and roll fields are all null when the student has no enrollment for the
    /// session being listed.
    /// </summary>
    public int? ClassId { get; set; }
    public string? ClassName { get; set; }
    public int? SectionId { get; set; }
    public string? SectionName { get; set; }
    public int? RollNo { get; set; }

    /// <summary>Class before Section, joined "Nursery - E". Falls back to "Not enrolled".</summary>
    public string ClassSection => ClassName is null ? "Not enrolled" :
        string.IsNullOrEmpty(SectionName) ? ClassName : $"{ClassName} - {SectionName}";
}
