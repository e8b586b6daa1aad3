using Dapper;
using Microsoft.Data.Sqlite;
using SchoolMS.Core.Common;

namespace SchoolMS.Data.Repositories;

/// <summary>
/// An entry in the trail of who did what.
/// </summary>
public sealed class AuditEntry
{
    public long Id { get; set; }
    public DateTime At { get; set; }
    public string Username { get; set; }
    public string Action { get; set; } = "";
    public string Entity { get; set; } = "";
    public long? EntityId { get; set; }
    public string Details { get; set; } = "";

    /// <summary>
    /// Converts to local time only when the stored kind is Utc. Any other kind is returned as it
    /// is.
    /// </summary>
    public DateTime LocalTime => At.Kind == DateTimeKind.Utc ? At.ToLocalTime() : At;
}
