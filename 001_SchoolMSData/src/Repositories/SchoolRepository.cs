/*
 * Reads and writes the school profile, which is always stored as the single row with id 1. The
 * upsert statement is shared with the setup wizard, so first-time setup and later edits write the
 * same columns. A save runs the upsert and an audit entry in one transaction.
 */
using Dapper;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;

namespace SchoolMS.Data.Repositories;

public sealed class SchoolRepository(SqliteConnectionFactory connectionFactory)
{
    /// <summary>
    /// Because the id is fixed at 1, the first run inserts the row and each later run hits the id
    /// conflict and overwrites every listed column. The update branch also stamps updated_at with
    /// the current UTC time in ISO form.
    /// </summary>
    internal const string UpsertSql = """
        INSERT INTO school_profile (id, name, address, city, state, pincode, phone, email, board, affiliation_no, logo)
        VALUES (1, @Name, @Address, @City, @State, @Pincode, @Phone, @Email, @Board, @AffiliationNo, @Logo)
        ON CONFLICT (id) DO UPDATE SET
            name = excluded.name, address = excluded.address, city = excluded.city, state = excluded.state,
            pincode = excluded.pincode, phone = excluded.phone, email = excluded.email, board = excluded.board,
            affiliation_no = excluded.affiliation_no, logo = excluded.logo,
            updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
        """;

    /// <summary>Returns the school details, or null when none have been saved yet.</summary>
    public async Task<SchoolProfile?> GetProfileAsync()
    {
        await using var connection = await connectionFactory.OpenAsync();
        // QuerySingleOrDefault yields null while no row with id 1 exists.
        return await connection.QuerySingleOrDefaultAsync<SchoolProfile>(
            """
            SELECT name, address, city, state, pincode, phone, email, board, affiliation_no, logo
            FROM school_profile WHERE id = 1
            """);
    }

    public async Task SaveProfileAsync(SchoolProfile profile, UserContext user)
    {
        user.Demand(Permission.ManageSchool);
        await using var connection = (Microsoft.Data.Sqlite.SqliteConnection)await connectionFactory.OpenAsync();
        // The upsert and the audit entry share one transaction, so both commit together or neither
        // does.
        await using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync(UpsertSql, profile, transaction);
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Update", "SchoolProfile", 1, "School profile updated");
        transaction.Commit();
    }
}
