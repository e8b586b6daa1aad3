using SchoolMS.Core.Students;

namespace SchoolMS.Core.Staff;

/// <summary>A member of the school's staff.</summary>
public sealed class StaffMember
{
    public int Id { get; set; }
    public string EmployeeCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Designation { get; set; } = "";
    public string Department { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Qualification { get; set; } = "";
    public Gender Gender { get; set; }
    public DateOnly JoinDate { get; set; }
    public DateOnly? DateOfBirth { get; set; }
    /// <summary>The date the staff member left, if any.</summary>
    public DateOnly? LeftDate { get; set; }
    /// <summary>
    /// New staff start active; LeftDate is a separate field and is not set from this flag.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The fixed set of designations a staff member can hold.</summary>
    public static readonly string[] Designations =
    [
        "Principal", "Vice Principal",
        "PGT", "TGT", "PRT", "NTT", "Teacher", "Librarian",
        "Accountant", "Clerk", "Office Assistant", "Lab Assistant",
        "Driver", "Peon", "Guard",
        "Other",
    ];

    /// <summary>
    /// Only the name is shown, so two staff members with the same name print identically.
    /// </summary>
    public override string ToString() => Name;
}
