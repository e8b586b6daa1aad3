using SchoolMS.Core;

namespace SchoolMS.App.ViewModels.Dashboard;

/// <summary>
/// One month in the fees-collected chart. <see cref="Height"/> is pre-scaled to the chart height.
/// </summary>
public sealed record MonthBar(string Label, Money Amount, double Height, bool IsCurrent);

/// <summary>One bar in the enrolled-per-class chart.</summary>
public sealed record ClassCount(string ClassName, int Count, double Share);

/// <summary>One student having a birthday in the next week.</summary>
public sealed record Birthday(int StudentId, string Name, string ClassSection, int Age);
