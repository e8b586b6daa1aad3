/*
 * Reads and edits academic sessions, classes and sections in SQLite through Dapper. Each change
 * first demands ManageAcademics and validates its input. It then opens a fresh connection and runs
 * its guard queries, its writes and an AuditRepository.WriteAsync entry inside one transaction,
 * committing last. A guard that throws therefore leaves nothing written. Reads open their own
 * connection and return buffered lists. Guards are count or lookup queries that throw
 * InvalidOperationException with a message meant for the user.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;

namespace SchoolMS.Data.Repositories;

public sealed class AcademicRepository
{
    private readonly SqliteConnectionFactory _db;

    public AcademicRepository(SqliteConnectionFactory connectionFactory) => _db = connectionFactory;

    // ---- Academic sessions ---------------------------------------

    public async Task<IReadOnlyList<AcademicSession>> GetSessionsAsync()
    {
        await using var connection = await _db.OpenAsync();
        var rows = await connection.QueryAsync<AcademicSession>(
            "SELECT id, name, start_date, end_date, is_current FROM academic_sessions " +
            "ORDER BY start_date DESC");
        return rows.AsList();
    }

    public async Task<AcademicSession?> GetCurrentSessionAsync()
    {
        await using var connection = await _db.OpenAsync();
        // Returns null when no session is current, and throws if more than one row has is_current
        // set; SetCurrentSessionAsync keeps that to at most one.
        return await connection.QuerySingleOrDefaultAsync<AcademicSession>(
            "SELECT id, name, start_date, end_date, is_current FROM academic_sessions " +
            "WHERE is_current = 1");
    }

    /// <summary>
    /// An Id of 0 inserts a new session; any other Id updates that row. Either way the session's
    /// row id is returned.
    /// </summary>
    public async Task<int> SaveSessionAsync(UserContext user, AcademicSession session)
    {
        user.Demand(Permission.ManageAcademics);

        if (string.IsNullOrWhiteSpace(session.Name))
            throw new InvalidOperationException("Session name is required.");
        // Equal start and end dates are rejected too, so every stored session spans at least two
        // days.
        if (session.EndDate <= session.StartDate)
            throw new InvalidOperationException("Session end date must be after the start date.");

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Ranges overlap when each starts on or before the other ends. The test is inclusive, so a
        // session ending on the day another starts is refused. Excluding @Id lets an update ignore
        // its own row. The dates are bound as yyyy-MM-dd text by the DateOnly handler, and that
        // text compares in date order.
        const string overlapSql =
            @"SELECT name FROM academic_sessions
WHERE id <> @Id AND start_date <= @EndDate AND end_date >= @StartDate LIMIT 1";
        var overlapping = await connection.ExecuteScalarAsync<string?>(
            overlapSql, session, transaction);
        if (overlapping is not null)
            throw new InvalidOperationException($"The dates overlap with session {overlapping}.");

        int id;
        if (session.Id == 0)
        {
            // RETURNING id yields the new row's id. The name is stored trimmed, and no check is
            // made for duplicate session names.
            id = await connection.ExecuteScalarAsync<int>(
                "INSERT INTO academic_sessions (name, start_date, end_date) " +
                "VALUES (@Name, @StartDate, @EndDate) RETURNING id",
                new { Name = session.Name.Trim(), session.StartDate, session.EndDate }, transaction);
        }
        else
        {
            id = session.Id;
            await connection.ExecuteAsync(
                "UPDATE academic_sessions SET name = @Name, start_date = @StartDate, " +
                "end_date = @EndDate WHERE id = @Id",
                new { session.Id, Name = session.Name.Trim(), session.StartDate, session.EndDate },
                transaction);
        }

        // The action is chosen from session.Id rather than id, because id has already been
        // replaced by the new row id on insert.
        await AuditRepository.WriteAsync(connection, transaction, user.Id,
            session.Id == 0 ? "Create" : "Update", "Session", id,
            $"Session {session.Name.Trim()} ({session.StartDate:yyyy-MM-dd} to {session.EndDate:yyyy-MM-dd})");

        transaction.Commit();
        return id;
    }

    public async Task SetCurrentSessionAsync(UserContext user, int sessionId)
    {
        user.Demand(Permission.ManageAcademics);

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Clearing the old flag before setting the new one keeps at most one current session. If
        // sessionId matches no row, no session is left current, yet the audit entry is still
        // written and committed.
        await connection.ExecuteAsync(
            "UPDATE academic_sessions SET is_current = 0 WHERE is_current = 1", transaction: transaction);
        await connection.ExecuteAsync(
            "UPDATE academic_sessions SET is_current = 1 WHERE id = @sessionId",
            new { sessionId }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "SetCurrent", "Session",
            sessionId, "Current session changed");

        transaction.Commit();
    }

    // ---- Classes & sections --------------------------------------

    public async Task<IReadOnlyList<SchoolClass>> GetClassesAsync()
    {
        await using var connection = await _db.OpenAsync();
        // Name breaks ties between equal display_order values.
        var rows = await connection.QueryAsync<SchoolClass>(
            "SELECT id, name, display_order FROM classes ORDER BY display_order, name");
        return rows.AsList();
    }

    public async Task<IReadOnlyList<Section>> GetSectionsAsync()
    {
        await using var connection = await _db.OpenAsync();
        var rows = await connection.QueryAsync<Section>(
            "SELECT id, class_id, name FROM sections ORDER BY class_id, name");
        return rows.AsList();
    }

    public async Task<int> CreateClassAsync(UserContext user, string name)
    {
        user.Demand(Permission.ManageAcademics);
        name = RequireName(name, "Class");

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // The match is on the trimmed name returned by RequireName.
        const string duplicateSql = "SELECT COUNT(*) FROM classes WHERE name = @name";
        await EnsureUniqueAsync(connection, transaction, duplicateSql, new { name },
            $"A class named '{name}' already exists.");

        // The new class goes last. For orders 1, 2 and 5 it gets 6; in an empty table it gets 1.
        var id = await connection.ExecuteScalarAsync<int>(
            "INSERT INTO classes (name, display_order) VALUES (@name, " +
            "(SELECT COALESCE(MAX(display_order), 0) + 1 FROM classes)) RETURNING id",
            new { name }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Create", "Class", id,
            $"Class '{name}'");

        transaction.Commit();
        return id;
    }

    public async Task RenameClassAsync(UserContext user, int id, string name)
    {
        user.Demand(Permission.ManageAcademics);
        name = RequireName(name, "Class");

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Excluding the class's own id lets a rename to its current name pass.
        await EnsureUniqueAsync(connection, transaction,
            "SELECT COUNT(*) FROM classes WHERE name = @name AND id <> @id",
            new { name, id }, $"A class named '{name}' already exists.");

        await connection.ExecuteAsync(
            "UPDATE classes SET name = @name WHERE id = @id", new { id, name }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Rename", "Class", id,
            $"Renamed to '{name}'");

        transaction.Commit();
    }

    /// <summary>
    /// Only the sign of direction counts: negative moves the class one place earlier, positive one
    /// place later. Example: ordered ids [7, 3, 9], moving 3 with direction -5 gives index 1 and
    /// target 0. The swap yields [3, 7, 9], which is stored as orders 1, 2, 3. A direction of 0
    /// swaps the class with itself but still renumbers and audits.
    /// </summary>
    public async Task MoveClassAsync(UserContext user, int id, int direction)
    {
        user.Demand(Permission.ManageAcademics);

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        var ordered = (await connection.QueryAsync<int>(
            "SELECT id FROM classes ORDER BY display_order, name", transaction: transaction)).AsList();

        var index = ordered.IndexOf(id);
        var target = index + Math.Sign(direction);
        // An unknown id (index -1) or a move past either end returns silently. Nothing has been
        // written, no audit is made, and the uncommitted transaction is discarded.
        if (index < 0 || target < 0 || target >= ordered.Count)
        {
            return;
        }

        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        // Rewriting every row to 1..n after the swap also removes gaps and ties left by deletions.
        for (var i = 0; i < ordered.Count; i++)
        {
            await connection.ExecuteAsync(
                "UPDATE classes SET display_order = @order WHERE id = @id",
                new { order = i + 1, id = ordered[i] }, transaction);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Move", "Class", id,
            $"Moved to place {target + 1}");

        transaction.Commit();
    }

    public async Task DeleteClassAsync(UserContext user, int id)
    {
        user.Demand(Permission.ManageAcademics);

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Classes that anyone was ever enrolled in keep their history — only
        // unused ones may be removed.
        const string referencedSql = "SELECT COUNT(*) FROM student_enrollments WHERE class_id = @id";
        // COUNT(*) comes back from SQLite as a 64-bit integer, hence long.
        var referenced = await connection.ExecuteScalarAsync<long>(referencedSql, new { id }, transaction);
        if (referenced > 0)
            throw new InvalidOperationException(
                "This class has students enrolled (in this or a past session), so it cannot be deleted.");

        await connection.ExecuteAsync(
            "DELETE FROM classes WHERE id = @id", new { id }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Delete", "Class", id,
            "Class deleted");

        transaction.Commit();
    }

    /// <summary>
    /// Section names need only be unique within their class; two classes may each have a section
    /// with the same name.
    /// </summary>
    public async Task<int> CreateSectionAsync(UserContext user, int classId, string name)
    {
        user.Demand(Permission.ManageAcademics);
        name = RequireName(name, "Section");

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        await EnsureUniqueAsync(connection, transaction,
            "SELECT COUNT(*) FROM sections WHERE class_id = @classId AND name = @name",
            new { classId, name }, $"Section '{name}' already exists in this class.");

        var id = await connection.ExecuteScalarAsync<int>(
            "INSERT INTO sections (class_id, name) VALUES (@classId, @name) RETURNING id",
            new { classId, name }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Create", "Section", id,
            $"Section '{name}'");

        transaction.Commit();
        return id;
    }

    public async Task RenameSectionAsync(UserContext user, int id, string name)
    {
        user.Demand(Permission.ManageAcademics);
        name = RequireName(name, "Section");

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // The subquery finds the section's own class. For an unknown id it yields NULL, the check
        // counts 0, the update touches no row, and the rename is still audited.
        const string duplicateSql =
            @"SELECT COUNT(*) FROM sections WHERE name = @name AND id <> @id
  AND class_id = (SELECT class_id FROM sections WHERE id = @id)";
        await EnsureUniqueAsync(connection, transaction, duplicateSql,
            new { name, id }, $"Section '{name}' already exists in this class.");

        await connection.ExecuteAsync(
            "UPDATE sections SET name = @name WHERE id = @id", new { id, name }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Rename", "Section", id,
            $"Renamed to '{name}'");

        transaction.Commit();
    }

    public async Task DeleteSectionAsync(UserContext user, int id)
    {
        user.Demand(Permission.ManageAcademics);

        await using var connection = await _db.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Any enrollment row naming this section, from any session, blocks the delete.
        const string referencedSql = "SELECT COUNT(*) FROM student_enrollments WHERE section_id = @id";
        var referenced = await connection.ExecuteScalarAsync<long>(referencedSql, new { id }, transaction);
        if (referenced > 0)
            throw new InvalidOperationException(
                "This section has students enrolled, so it cannot be deleted.");

        await connection.ExecuteAsync(
            "DELETE FROM sections WHERE id = @id", new { id }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Delete", "Section", id,
            "Section deleted");

        transaction.Commit();
    }

    /// <summary>
    /// Returns the trimmed name, so surrounding spaces never reach the database. A blank or
    /// whitespace-only name throws. A null name makes Trim throw NullReferenceException.
    /// </summary>
    private static string RequireName(string name, string what)
    {
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException($"{what} name is required.");
        return name;
    }

    /// <summary>
    /// Runs on the caller's transaction, so the check and the write that follows see the same data.
    /// Any count above zero throws the given message.
    /// </summary>
    private static async Task EnsureUniqueAsync(
        SqliteConnection connection, SqliteTransaction transaction, string sql, object args, string message)
    {
        var count = await connection.ExecuteScalarAsync<long>(sql, args, transaction);
        if (count > 0) throw new InvalidOperationException(message);
    }
}
