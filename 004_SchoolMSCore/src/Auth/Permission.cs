namespace SchoolMS.Core.Auth;

/// <summary>The operator's role; stored by name on the user row.</summary>
public enum Role { Admin, Principal, Accountant, Clerk, Teacher }

/// <summary>
/// What an operator may do. Each right is one member; the other names that the screens and
/// repositories use for the same right are aliases of its value, so <see cref="RolePermissions"/>
/// stays the one table that grants it.
/// </summary>
public enum Permission
{
    ManageAcademic,
    ManageAcademics = ManageAcademic, ManageAcademicStructure = ManageAcademic, ManageSessions = ManageAcademic,
    Configure = ManageAcademic, ManageSchool = ManageAcademic, ManageSetup = ManageAcademic,

    ViewStudents,
    StudentsView = ViewStudents,
    EditStudents,
    StudentsEdit = EditStudents, StudentsWrite = EditStudents, StudentsCreate = EditStudents, ManageStudents = EditStudents,
    PromoteStudents,
    StudentsPromote = PromoteStudents,
    ImportStudents,
    StudentsImport = ImportStudents, ExcelTransfer = ImportStudents,

    ViewFees,
    FeesView = ViewFees, ViewReceipts = ViewFees,
    CollectFees,
    FeesCollect = CollectFees, FeeCollect = CollectFees,
    CancelReceipts,
    CancelReceipt = CancelReceipts, FeeCancel = CancelReceipts,
    ManageFeeStructure,
    ManageFees = ManageFeeStructure, FeeSetup = ManageFeeStructure,
    ManageConcessions,
    WaiveFine,
    GiveDiscount = WaiveFine,

    ViewReports,
    ReportsView = ViewReports, ViewFinanceReports = ViewReports,
    Backup,
    SystemBackup = Backup,
    ViewAuditLog,

    MarkAttendance,
    AttendanceMark = MarkAttendance, MarkStudentAttendance = MarkAttendance, RecordAttendance = MarkAttendance,
    ViewAttendance,
    AttendanceView = ViewAttendance,
    ManageStaff,
    MarkStaffAttendance = ManageStaff, RecordStaffAttendance = ManageStaff,

    EnterMarks,
    EditReportCard = EnterMarks,
    ViewResults,
    ReportCardView = ViewResults,

    IssueCertificates,
    CertificateIssue = IssueCertificates, CertificatesIssue = IssueCertificates, Certificates = IssueCertificates,
    IssueTransferCertificate = IssueCertificates, IssueStudyCertificate = IssueCertificates,
    CancelCertificates,
    CertificateCancel = CancelCertificates, CertificatesCancel = CancelCertificates,

    ManagePayroll,

    // Rights that no role but Admin holds: users, settings and restore.
    ManageUsers,
    ManageSettings,
    EditSettings = ManageSettings, SettingsEdit = ManageSettings,
    BackupRestore,
}
