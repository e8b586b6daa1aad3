namespace SchoolMS.Core.Students;

/// <param name="EnrolledOnly">Exclude students who have no class yet.</param>
public sealed record StudentFilter(
    int SessionId,
    string? Search = null,
    int? ClassId = null,
    int? SectionId = null,
    StudentStatus? Status = StudentStatus.Active,
    bool EnrolledOnly = false);
