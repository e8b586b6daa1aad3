using Dapper;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Students;

namespace SchoolMS.Data.Repositories;

public sealed record Placement(int SessionId, int ClassId, int? SectionId, int? RollNo);

/// <summary>
/// Keep true with a null photo means leave the stored photo as it is.
/// </summary>
public sealed record PhotoChange(bool Keep, byte[]? Photo)
{
    public static PhotoChange Unchanged { get; } = new(true, null);
}
