/*
 * Registers menu entries for several modules. Each Add method is given a callback and passes it
 * one entry at a time, as a page, title, glyph string and group paired with the permissions tied
 * to that entry. What the caller does with those permissions, and how it orders the entries,
 * happens in the callback.
 */
using SchoolMS.App.ViewModels.Attendance;
using SchoolMS.App.ViewModels.Certificates;
using SchoolMS.App.ViewModels.Exams;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.App.ViewModels.Payroll;
using SchoolMS.App.ViewModels.Reports;
using SchoolMS.Core.Auth;

namespace SchoolMS.App.ViewModels.Shell;

public static class AttendanceNavigation
{
    public static void Add(Action<NavItem, Permission[]> add)
    {
        add(NavItem.For<StudentAttendanceViewModel>("Student attendance", "\uE73E", "Attendance"), [Permission.RecordAttendance]);
        add(NavItem.For<StaffAttendanceViewModel>("Staff attendance", "\uE8D4", "Attendance"), [Permission.RecordStaffAttendance]);
    }

    /// <summary>
    /// Kept apart from Add, so the Staff entry can be registered on its own under the
    /// Administration group.
    /// </summary>
    public static void AddAdministration(Action<NavItem, Permission[]> add)
    {
        // Staff is tied to the staff-attendance permission, not a separate staff permission.
        add(NavItem.For<StaffViewModel>("Staff", "\uE77B", "Administration"), [Permission.RecordStaffAttendance]);
    }
}

public static class CertificateNavigation
{
    public static void Add(Action<NavItem, Permission[]> add)
    {
        // Two permissions are listed here, one for each certificate kind.
        add(NavItem.For<CertificatesViewModel>("Certificates", "\uE8A5", "Certificates"), [Permission.IssueTransferCertificate, Permission.IssueStudyCertificate]);
        // ID cards reuse the transfer-certificate permission rather than having their own.
        add(NavItem.For<IdCardsViewModel>("ID cards", "\uE8D4", "Certificates"), [Permission.IssueTransferCertificate]);
    }
}

public static class ExamNavigation
{
    public static void Add(Action<NavItem, Permission[]> add)
    {
        add(NavItem.For<MarksEntryViewModel>("Marks entry", "\uE70F", "Exams"), [Permission.EnterMarks]);
        add(NavItem.For<ResultsViewModel>("Results", "\uE9D2", "Exams"), [Permission.ViewResults]);
        add(NavItem.For<ExamSetupViewModel>("Exam setup", "\uE713", "Exams"), [Permission.Configure]);
    }
}

public static class FeeNavigation
{
    /// <summary>
    /// All fee entries come from the private helper, including one placed in another group.
    /// </summary>
    public static void Add(Action<NavItem, Permission[]> add)
    {
        AddFeeItems(add);
    }

    private static void AddFeeItems(Action<NavItem, Permission[]> add)
    {
        add(NavItem.For<CollectFeeViewModel>("Collect fee", "\uE8C7", "Fees"), [Permission.CollectFees]);
        add(NavItem.For<ReceiptsViewModel>("Receipts", "\uE8A5", "Fees"), [Permission.ViewReceipts]);
        add(NavItem.For<FeeStructureViewModel>("Fee structure", "\uE8FD", "Fees"), [Permission.ManageFeeStructure]);
        // Although registered with fees, this entry is grouped under Reports and lists both the
        // general and the finance report permissions.
        add(NavItem.For<ReportsViewModel>("Reports", "\uE9F9", "Reports"), [Permission.ViewReports, Permission.ViewFinanceReports]);
    }
}

public static class PayrollNavigation
{
    public static void Add(Action<NavItem, Permission[]> add)
    {
        add(NavItem.For<PayrollViewModel>("Payroll", "\uE8C7", "Payroll"), [Permission.ManagePayroll]);
        // Both payroll pages are tied to the same single permission.
        add(NavItem.For<SalarySetupViewModel>("Salary setup", "\uE713", "Payroll"), [Permission.ManagePayroll]);
    }
}
