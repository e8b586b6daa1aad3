/*
 * Holds one student's admission details as a plain mutable data class with no checks of its own.
 * Its text properties start as empty strings rather than null, so callers can read them without
 * null tests.
 */
namespace SchoolMS.Core.Students;

/// <summary>A student's admission record. Placement in a class lives in <see cref="Enrollment"/>.</summary>
public sealed class Student
{
    public int Id { get; set; }
    public string AdmissionNo { get; set; } = "";
    public DateOnly AdmissionDate { get; set; }
    public string Name { get; set; } = "";
    public Gender Gender { get; set; }
    /// <summary>
    /// Null when no date of birth is recorded, unlike AdmissionDate, which is not nullable and is
    /// DateOnly.MinValue if never set.
    /// </summary>
    public DateOnly? DateOfBirth { get; set; }
    public string FatherName { get; set; } = "";
    public string MotherName { get; set; } = "";
    public string GuardianName { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string AltMobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Pincode { get; set; } = "";
    /// <summary>
    /// A free string: nothing in this class limits it to the Categories list, so it can hold any
    /// text.
    /// </summary>
    public string Category { get; set; } = "";
    public string Religion { get; set; } = "";
    public string BloodGroup { get; set; } = "";
    public string Aadhaar { get; set; } = "";
    public string PreviousSchool { get; set; } = "";
    public string Documents { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// A newly constructed Student has the status Active, because Active is the enum's first
    /// member.
    /// </summary>
    public StudentStatus Status { get; set; }
    /// <summary>
    /// Nothing in this class keeps LeftDate, LeftReason and Status consistent, so code that changes
    /// one of them must set the others itself.
    /// </summary>
    public DateOnly? LeftDate { get; set; }
    public string LeftReason { get; set; } = "";

    /// <summary>The documents an admission may collect; Documents holds the received ones joined with "; ".</summary>
    public static readonly string[] DocumentTypes =
        ["Birth certificate", "Transfer certificate", "Report card", "Aadhaar card", "Caste certificate", "Photographs"];

    /// <summary>The choices offered for Category, Religion and Blood group.</summary>
    public static readonly string[] Categories = ["General", "OBC", "SC", "ST", "EWS"];
    public static readonly string[] Religions = ["Hindu", "Muslim", "Christian", "Sikh", "Buddhist", "Jain", "Other"];
    public static readonly string[] BloodGroups = ["A+", "A-", "B+", "B-", "AB+", "AB-", "O+", "O-"];
}
