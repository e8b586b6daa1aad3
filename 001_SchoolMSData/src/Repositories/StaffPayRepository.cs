using Dapper;
using SchoolMS.Core;
using SchoolMS.Core.Staff;
using System.Text.Json;
namespace SchoolMS.Data.Repositories;
/// <summary>
/// The staff payroll overview — basic pay, gross and net for an employee.
/// </summary>
public sealed class StaffPayOverview
{
    public required StaffMember Staff { get; init; }
    public Money Basic { get; init; }
    public Money Gross { get; init; }
    public Money Net { get; init; }
    /// <summary>
    /// A structure exists only when basic pay is positive, so a zero or negative basic reads as no
    /// structure even if gross or net are set.
    /// </summary>
    public bool HasStructure => Basic.Paise > 0;
}

/// <summary>
/// A staff advance / loan / recovery — a running balance repaid over the
/// months through salary deductions.
/// </summary>
public sealed class StaffAdvance
{
    public int Id { get; set; }
    public int StaffId { get; set; }
    public string StaffName { get; set; } = "";
    public DateOnly GivenOn { get; set; }
    public Money Amount { get; set; }
    public Money MonthlyRecovery { get; set; }
    public Money Recovered { get; set; }
    public string Remarks { get; set; } = "";

    public Money Outstanding => Amount - Recovered;
    /// <summary>
    /// Counts as cleared once recovery reaches or passes the amount, so over-recovery also clears
    /// it.
    /// </summary>
    public bool IsCleared => Outstanding.Paise <= 0;
}
