using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using QuestPDF.Fluent;
using SchoolMS.Core.ReportData;
using SchoolMS.Reports;
using SchoolMS.Reports.DataSources;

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
