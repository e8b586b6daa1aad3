using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using QuestPDF.Fluent;
using SchoolMS.Core.Reporting;
using SchoolMS.Reports;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Reports;

/// <summary>The reports a user can produce. UsesDates / UsesClass drive which controls show.</summary>
public sealed record ReportOption(
    ReportKind Kind,
    string Name,
    string Description,
    bool UsesDates,
    bool UsesClass,
    bool UsesMonth = false,
    bool UsesSection = false,
    bool IsAttendance = false);

/// <summary>Which table a <see cref="ReportOption"/> builds.</summary>
public enum ReportKind
{
    DailyCollection,
    HeadwiseCollection,
    Dues,
    ClassStrength,
    StudentAttendanceRegister,
    StaffAttendanceRegister,
    AttendanceSummary,
}
