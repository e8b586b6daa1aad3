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
}

/// <summary>A class (grade), e.g. Nursery or X, in display order.</summary>
public sealed class SchoolClass
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int DisplayOrder { get; set; }

    public override string ToString() => Name;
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

    /// <summary>Address, city, state and pincode on one line, skipping the blank parts.</summary>
    public string FullAddress => string.Join(", ",
        new[] { Address, City, string.Join(" - ", new[] { State, Pincode }.Where(p => !string.IsNullOrWhiteSpace(p))) }
            .Where(p => !string.IsNullOrWhiteSpace(p)));
}
