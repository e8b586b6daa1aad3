/*
 * Maps each role to the set of permissions it holds and answers permission checks from that map.
 * It also gives each role a plain-language summary for display. Describe's text is written apart
 * from the matrix, so changing a role's set does not change its summary.
 */
namespace SchoolMS.Core.Auth;

/// <summary>
/// The single source of truth for what a role is allowed to do (§7.2). Kept permission-oriented
/// rather than role-hardwired.
/// </summary>
public static class RolePermissions
{
    /// <summary>
    /// Admin is built from every Permission value, so a permission added to the enum reaches Admin
    /// without editing this list. The other roles list their permissions by hand. A HashSet makes
    /// Contains a direct lookup and ignores a permission listed twice.
    /// </summary>
    private static readonly Dictionary<Role, HashSet<Permission>> Matrix = new()
    {
        [Role.Admin] = new(Enum.GetValues<Permission>()),

        [Role.Principal] = new()
        {
            Permission.ManageAcademic,
            Permission.ViewStudents, Permission.EditStudents, Permission.PromoteStudents,
            Permission.ViewFees, Permission.CancelReceipts, Permission.ManageFeeStructure, Permission.ManageConcessions, Permission.WaiveFine,
            Permission.ViewReports, Permission.Backup, Permission.ViewAuditLog,
            Permission.MarkAttendance, Permission.ViewAttendance, Permission.ManageStaff,
            Permission.EnterMarks, Permission.ViewResults,
            Permission.IssueCertificates, Permission.CancelCertificates,
            Permission.ManagePayroll
        },

        [Role.Accountant] = new()
        {
            Permission.ViewStudents,
            Permission.ViewFees, Permission.CollectFees, Permission.CancelReceipts, Permission.ManageFeeStructure, Permission.ManageConcessions, Permission.WaiveFine,
            Permission.ViewReports, Permission.Backup,
            Permission.ViewAttendance, Permission.ManagePayroll
        },

        // Reception-level: admissions, records and fee collection.
        [Role.Clerk] = new()
        {
            Permission.ViewStudents, Permission.EditStudents, Permission.ImportStudents,
            Permission.ViewFees, Permission.CollectFees,
            Permission.Backup,
            Permission.MarkAttendance, Permission.ViewAttendance,
            Permission.ViewResults, Permission.IssueCertificates
        },

        [Role.Teacher] = new()
        {
            Permission.ViewStudents, Permission.MarkAttendance, Permission.ViewAttendance,
            Permission.EnterMarks, Permission.ViewResults
        }
    };

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a role that has no entry in Matrix,
    /// so every Role value needs a row here. Describe, by contrast, falls back to an empty string.
    /// </summary>
    public static bool Has(Role role, Permission permission) => Matrix[role].Contains(permission);

    /// <summary>Plain-language summary for the Settings → Users list (§7.2 "easy to understand").</summary>
    public static string Describe(Role role) => role switch
    {
        Role.Admin => "Full access, including users, settings and restore",
        Role.Principal => "Students, staff, payroll, attendance, exams, certificates, fee setup, approvals, reports and audit log",
        Role.Accountant => "Fee collection, fee setup, concessions, payroll and reports",
        Role.Clerk => "Admissions, student records, attendance, certificates, ID cards and fee collection",
        Role.Teacher => "View students, mark attendance and enter exam marks",
        _ => ""
    };
}
