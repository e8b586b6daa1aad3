namespace SchoolMS.Core.Students;

/// <summary>
/// Where a student is, academically, for one session.
/// </summary>
/// <remarks>
/// <para>
/// <b>SectionId/RollNo are null, not zero-with-a-sentinel.</b>
/// </para>
/// 
/// <para>
/// Also: admission number is <em>not</em> here.
/// </para>
/// </remarks>
public sealed class Enrollment
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public int SessionId { get; set; }
    public int ClassId { get; set; }
    /// <summary>
    /// Null means no section or roll number has been assigned yet; zero is never used to mean that.
    /// </summary>
    public int? SectionId { get; set; }
    public int? RollNo { get; set; }

    public string SessionName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string? SectionName { get; set; }

    /// <summary>Same two-part string as <see cref="StudentListItem.ClassSection"/>.</summary>
    public string ClassSection => string.IsNullOrEmpty(SectionName) ? ClassName : $"{ClassName} - {SectionName}";
}
