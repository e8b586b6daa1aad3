/*
 * Supplies the module entries of the side menu by calling the given add delegate once per page,
 * along with the permissions that page needs. Dropping items the user may not see is left to the
 * caller. The student entries are declared here, and the other modules add theirs through their
 * own navigation classes. The order of the calls is the order the entries are added.
 */
using SchoolMS.App.ViewModels.Attendance;
using SchoolMS.App.ViewModels.Certificates;
using SchoolMS.App.ViewModels.Exams;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core.Auth;

namespace SchoolMS.App.ViewModels.Shell;

/// <summary>
/// Declares the module list once. Each line pairs a page with the permission it needs.
/// </summary>
public static class NavigationItems
{
    public static void AddModuleItems(Action<NavItem, Permission[]> add)
    {
        add(Item<StudentsViewModel>("Students", glyph: "\uE716", group: "Students"), [Permission.StudentsView]);
        add(Item<StudentEditorViewModel>("New admission", glyph: "\uE8FA", group: "Students"), [Permission.StudentsWrite]);
        add(Item<PromotionViewModel>("Promotion", glyph: "\uE74A", group: "Students"), [Permission.StudentsPromote]);

        AttendanceNavigation.Add(add);
        ExamNavigation.Add(add);
        CertificateNavigation.Add(add);
        FeeNavigation.Add(add);
        PayrollNavigation.Add(add);
        AttendanceNavigation.AddAdministration(add);
    }

    private static NavItem Item<TPage>(string title, string glyph, string group)
        where TPage : ViewModels.Base.PageViewModel =>
        NavItem.For<TPage>(title, glyph: glyph, group: group);
}
