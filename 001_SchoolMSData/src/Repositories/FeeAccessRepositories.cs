/*
 * Declares plain data shapes for fee work: a student's optional fee heads and concessions, a
 * student summary carrying its fee context, and the criteria for listing receipts.
 */
using Dapper;
using SchoolMS.Core.Fees;

namespace SchoolMS.Data.Repositories;

/// <summary>Optional fee heads and concessions that apply to a student.</summary>
public sealed record StudentFeeSetup(IReadOnlySet<int> OptionalHeadIds, IReadOnlyList<Concession> Concessions);

/// <summary>Student summary plus the fee context of the student.</summary>
public sealed class StudentFeeAccount
{
    public required int StudentId { get; init; }
    public required string AdmissionNo { get; init; }
    public required string Name { get; init; }
    public required string FatherName { get; init; }
    public required string Mobile { get; init; }
    public required int ClassId { get; init; }
    public required int ClassOrder { get; init; }
    public required string ClassSection { get; init; }
    /// <summary>
    /// Unlike the required members, SectionId and RollNo may be left unset and stay null.
    /// </summary>
    public int? SectionId { get; init; }
    public int? RollNo { get; init; }
    public required StudentFeeContext Context { get; init; }
}

public sealed class ReceiptFilter
{
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public int? StudentId { get; init; }
    public string? Search { get; init; }
    /// <summary>
    /// Defaults to true, so cancelled receipts are included unless a caller sets this to false.
    /// </summary>
    public bool IncludeCancelled { get; init; } = true;
}
