using SchoolMS.Core.Exams;

namespace SchoolMS.Data.Repositories;

/// <summary>
/// One student's row on a section's mark sheet for a single subject; Marks, IsAbsent and HasEntry
/// describe the keyed entry, if any.
/// </summary>
public sealed class MarksSheetRow
{
    public int EnrollmentId { get; set; }
    public int? RollNo { get; set; }
    public string AdmissionNo { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>null when no entry has been keyed for this student yet.</summary>
    public int? Marks { get; set; }
    public bool IsAbsent { get; set; }
    /// <summary>
    /// Tracks whether an entry exists separately from Marks, so an absent student can still show an
    /// entry with no marks.
    /// </summary>
    public bool HasEntry { get; set; }
}

/// <summary>One student's keyed entry on the sheet. <paramref name="Obtained"/> null means
/// "<em>no entry</em>".</summary>
public sealed record MarksSheetEntry(int EnrollmentId, Marks? Obtained, bool IsAbsent);
