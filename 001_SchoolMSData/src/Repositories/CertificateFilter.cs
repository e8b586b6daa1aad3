using SchoolMS.Core.Certificates;

namespace SchoolMS.Data.Repositories;

/// <param name="Type">Filter to one certificate type; null = all types.</param>
/// <param name="Search">Free-text search term; null = no search.</param>
/// <param name="StudentId">Restrict to one student's certificates; null = all.</param>
/// <param name="IncludeCancelled">False hides cancelled certificates.</param>
public sealed record CertificateFilter(
    CertificateType? Type = null,
    string? Search = null,
    int? StudentId = null,
    bool IncludeCancelled = true);
