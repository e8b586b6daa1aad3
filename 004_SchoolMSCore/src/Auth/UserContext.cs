namespace SchoolMS.Core.Auth;

/// <summary>The authenticated operator, carried for the whole session so every action can be attributed.</summary>
public sealed record UserContext(int Id, string Username, string FullName, Role Role)
{
    public bool Can(Permission permission) => RolePermissions.Has(Role, permission);

    /// <summary>
    /// Throws rather than returning false, so an action that calls this first stops before any
    /// change is made.
    /// </summary>
    public void Demand(Permission permission)
    {
        if (!Can(permission))
            throw new UnauthorizedAccessException($"Your role ({Role}) is not allowed to do this.");
    }
}
