using Dapper;
using SchoolMS.Core.Auth;

namespace SchoolMS.Data.Repositories;

public sealed class AuditRepository
{
    private readonly SqliteConnectionFactory _db;
    public AuditRepository(SqliteConnectionFactory connectionFactory) => _db = connectionFactory;

    /// <summary>
    /// Writes on the caller's connection and optional transaction, so the audit row commits or
    /// rolls back with the caller's own change; a null userId stores NULL.
    /// </summary>
    internal static Task WriteAsync(Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction, int? userId, string action,
        string entity, long? entityId, string? details) =>
        connection.ExecuteAsync(
            """
            INSERT INTO audit_log (user_id, action, entity, entity_id, details)
            VALUES (@userId, @action, @entity, @entityId, @details)
            """,
            new { userId, action, entity, entityId, details }, transaction: transaction);

    /// <summary>Record an operational event that has no enclosing transaction.</summary>
    public async Task WriteAsync(int? userId, string action, string entity, long? entityId, string? details)
    {
        await using var connection = await _db.OpenAsync();
        // A null transaction makes this insert stand alone on its own short-lived connection.
        await WriteAsync(connection, null, userId, action, entity, entityId, details);
    }

    public async Task<IReadOnlyList<AuditEntry>> QueryAsync(UserContext user,
        DateOnly from, DateOnly to, string? search, int limit = 2000)
    {
        // The permission check runs before any connection is opened.
        user.Demand(Permission.ViewReports);
        await using var connection = await _db.OpenAsync();
        // Dates compare as local calendar days, inclusive at both ends. A blank search becomes
        // null and turns off text matching; otherwise "  fee " is trimmed to "fee" and matched as
        // a substring of details, entity, action or username. LEFT JOIN keeps rows without a user.
        // Results come newest first, capped at limit.
        var rows = await connection.QueryAsync<AuditEntry>(
            """
            SELECT a.id, a.at, u.username, a.action, a.entity, a.entity_id, a.details
            FROM audit_log a
            LEFT JOIN users u ON u.id = a.user_id
            WHERE date(a.at, 'localtime') BETWEEN @from AND @to
              AND (@search IS NULL OR a.details LIKE '%' || @search || '%' OR a.entity LIKE '%' || @search || '%'
                   OR a.action LIKE '%' || @search || '%' OR u.username LIKE '%' || @search || '%')
            ORDER BY a.id DESC
            LIMIT @limit
            """,
            new { from, to, search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(), limit });
        return rows.AsList();
    }
}
