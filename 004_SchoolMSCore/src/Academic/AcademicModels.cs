namespace SchoolMS.Core.Academic;

/// <summary>A school year, e.g. 2026-27. At most one is current.</summary>
public sealed class AcademicSession
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public bool IsCurrent { get; set; }

    public override string ToString() => Name;

    /// <summary>The April-to-March school year that a date falls in, e.g. 2026-27.</summary>
    public static (string Name, DateOnly Start, DateOnly End) SuggestFor(DateOnly date)
    {
        var year = date.Month >= 4 ? date.Year : date.Year - 1;
        return ($"{year}-{(year + 1) % 100:00}", new DateOnly(year, 4, 1), new DateOnly(year + 1, 3, 31));
    }
}

/// <summary>A class (grade), e.g. Nursery or X, in display order.</summary>
public sealed class SchoolClass
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int DisplayOrder { get; set; }

    public override string ToString() => Name;

    /// <summary>The classes a new school starts with, in order.</summary>
    public static readonly string[] StandardClasses =
        ["Nursery", "LKG", "UKG", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12"];
}

/// <summary>A section of one class, e.g. A.</summary>
public sealed class Section
{
    public int Id { get; set; }
    public int ClassId { get; set; }
    public string Name { get; set; } = "";

    public override string ToString() => Name;
}

/// <summary>The school's letterhead details, kept in a single row.</summary>
public sealed class SchoolProfile
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Pincode { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Board { get; set; } = "";
    public string AffiliationNo { get; set; } = "";
    public byte[]? Logo { get; set; }

    /// <summary>The boards offered for Board.</summary>
    public static readonly string[] Boards = ["CBSE", "ICSE", "State Board", "IB", "Other"];

    /// <summary>Address, city, state and pincode on one line, skipping the blank parts.</summary>
    public string FullAddress => string.Join(", ",
        new[] { Address, City, string.Join(" - ", new[] { State, Pincode }.Where(p => !string.IsNullOrWhiteSpace(p))) }
            .Where(p => !string.IsNullOrWhiteSpace(p)));
}
