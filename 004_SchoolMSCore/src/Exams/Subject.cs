/*
 * Defines two settable entities: a school-wide subject and one exam held in a session. Each has a
 * DisplayOrder, a static list of common names and a ToString that returns Name alone.
 */
namespace SchoolMS.Core.Exams;

/// <summary>A school-wide subject.</summary>
public sealed class Subject
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int DisplayOrder { get; set; }

    /// <summary>
    /// A fixed list of everyday subject names, kept apart from any stored Subject rows.
    /// </summary>
    public static readonly string[] Common =
   [
      "English", "Hindi", "Mathematics", "Science", "Social Science",
      "Sanskrit", "Computer", "EVS", "General Knowledge", "Drawing"
   ];

    public override string ToString() => Name;
}

/// <summary>One assessment in a session — a test, half-yearly or annual. An occurrence, not a type.</summary>
public sealed class Exam
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    public string Name { get; set; } = "";
    public int DisplayOrder { get; set; }
    /// <summary>
    /// Nullable, so an exam can exist before its start date is set.
    /// </summary>
    public DateOnly? StartDate { get; set; }

    public static readonly string[] Common =
        ["Periodic Test 1", "Half Yearly", "Periodic Test 2", "Annual"];

    public override string ToString() => Name;
}
