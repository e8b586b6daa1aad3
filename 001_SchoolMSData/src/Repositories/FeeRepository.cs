/*
 * Stores and reads school fee data in SQLite through Dapper: fee heads, each session's class-wise
 * fee structure, each student's optional heads and concessions, receipts, and collection reports.
 * Each write method first checks a permission on the UserContext and opens its own connection and
 * transaction. It then writes an audit entry through AuditRepository in that same transaction and
 * commits last, so an exception thrown before Commit leaves nothing written. LoadAccountsAsync
 * gathers everything FeeCalculator needs to work out a student's dues. CreateReceiptAsync reruns
 * that load inside its transaction to check each line against the balance, and the reports skip
 * cancelled receipts.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Common;
using SchoolMS.Core.Fees;
using System.Data;

namespace SchoolMS.Data.Repositories;

/// <summary>
/// The factory hands out a newly opened connection on each call; the repository keeps no connection
/// or other state between calls.
/// </summary>
public sealed class FeeRepository(SqliteConnectionFactory connectionFactory)
{
    /// <summary>
    /// Shared SELECT for GetReceiptAsync and ListReceiptsAsync, which append their own WHERE
    /// clause. Receipts are only returned when their student, session and creating user rows all
    /// exist, because those are inner joins. The LEFT JOIN with COALESCE gives an empty
    /// cancelled_by_name for receipts that were never cancelled.
    /// </summary>
    private const string ReceiptSelect =
        "SELECT r.id, r.receipt_no, r.receipt_date, r.student_id, s.name AS student_name, s.admission_no, s.father_name,\n" +
        "       r.session_id, ses.name AS session_name, r.class_section, r.lines_total, r.fine, r.discount, r.total,\n" +
        "       r.payment_mode, r.reference, r.remarks, cu.full_name AS created_by_name, r.created_at,\n" +
        "       r.is_cancelled, r.cancel_reason, COALESCE(xu.full_name, '') AS cancelled_by_name\n" +
        "FROM fee_receipts r\n" +
        "JOIN students s ON s.id = r.student_id\n" +
        "JOIN academic_sessions ses ON ses.id = r.session_id\n" +
        "JOIN users cu ON cu.id = r.created_by\n" +
        "LEFT JOIN users xu ON xu.id = r.cancelled_by";

    // ------------------------------------------------------------ fee heads

    public async Task<IReadOnlyList<FeeHead>> GetHeadsAsync(bool includeInactive = true)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // When includeInactive is true the first condition is true for every row and all heads
        // come back; when false only active heads do. Heads with equal display_order are ordered
        // by name.
        IEnumerable<FeeHead> rows = await connection.QueryAsync<FeeHead>(
            "SELECT id, name, frequency, is_optional, display_order, is_active FROM fee_heads\n" +
            "WHERE @includeInactive = 1 OR is_active = 1\n" +
            "ORDER BY display_order, name", new { includeInactive });
        return rows.AsList();
    }

    /// <summary>
    /// An Id of 0 inserts a new head and any other Id updates that head; either way the head's id
    /// is returned. An update never touches display_order, which only MoveHeadAsync changes.
    /// </summary>
    public async Task<int> SaveHeadAsync(UserContext user, FeeHead head)
    {
        user.Demand(Permission.ManageFees);
        // The trimmed name is what is checked for emptiness, checked for duplicates and stored, so
        // " Tuition " is saved as "Tuition".
        string name = head.Name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Fee head name is required.");

        using SqliteConnection connection = await connectionFactory.OpenAsync();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // The duplicate check leaves out the head's own row, so saving a head under its current
        // name passes. A new head has Id 0, so it is compared against every existing row.
        if (await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM fee_heads WHERE name = @name AND id <> @Id", new { name, head.Id }, transaction) > 0)
        {
            throw new InvalidOperationException($"A fee head named '{name}' already exists.");
        }

        int id;
        if (head.Id == 0)
        {
            // The new head goes after the current last one: with display orders 1 to 4 it gets 5,
            // and in an empty table COALESCE turns the missing MAX into 0, giving 1.
            id = await connection.ExecuteScalarAsync<int>(
                "INSERT INTO fee_heads (name, frequency, is_optional, display_order, is_active)\n" +
                "VALUES (@name, @frequency, @IsOptional, (SELECT COALESCE(MAX(display_order), 0) + 1 FROM fee_heads), @IsActive)\n" +
                "RETURNING id", new { name, frequency = head.Frequency.ToString(), head.IsOptional, head.IsActive }, transaction);
        }
        else
        {
            id = head.Id;
            // Receipt items are counted whether or not their receipt was cancelled, so even a
            // cancelled collection blocks a change of frequency.
            long feePayments = await connection.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM fee_receipt_items WHERE fee_head_id = @Id", new { head.Id }, transaction);
            bool hasPayments = feePayments > 0;
            string? currentFrequency = await connection.ExecuteScalarAsync<string>(
                "SELECT frequency FROM fee_heads WHERE id = @Id", new { head.Id }, transaction);

            // When payments exist, only the frequency is locked; the name and the optional and
            // active flags can still be updated.
            if (hasPayments && currentFrequency != head.Frequency.ToString())
                throw new InvalidOperationException("Fees have already been collected under this head, so its frequency cannot change. Create a new fee head instead.");

            await connection.ExecuteAsync(
                "UPDATE fee_heads SET name = @name, frequency = @frequency, is_optional = @IsOptional, is_active = @IsActive WHERE id = @Id",
                new { name, frequency = head.Frequency.ToString(), head.IsOptional, head.IsActive, head.Id }, transaction);
        }

        // The action is chosen from head.Id, which is still 0 for a new head, while the returned
        // id is logged. An optional, active head is described as its name with the frequency and
        // ", optional" in parentheses.
        await AuditRepository.WriteAsync(connection, transaction, user.Id, head.Id == 0 ? "Create" : "Update", "FeeHead", id,
            $"{name} ({head.Frequency}{(head.IsOptional ? ", optional" : "")}{(head.IsActive ? "" : ", inactive")})");
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Only the sign of direction matters: a negative value swaps the head with the one before it,
    /// a positive value with the one after. No audit entry is written. Example: ids [7, 3, 9] with
    /// id 9 and direction -1 give index 2 and target 1, so the list becomes [7, 9, 3] with orders
    /// 1, 2, 3.
    /// </summary>
    public async Task MoveHeadAsync(UserContext user, int id, int direction)
    {
        user.Demand(Permission.ManageFees);
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        using SqliteTransaction transaction = connection.BeginTransaction();

        IEnumerable<int> ids = await connection.QueryAsync<int>(
            "SELECT id FROM fee_heads ORDER BY display_order, name", transaction: transaction);
        List<int> ordered = ids.AsList();
        int index = ordered.IndexOf(id);
        int target = index + Math.Sign(direction);
        // An unknown id gives index -1. Moving the first head up or the last head down puts target
        // out of range. In these cases the method returns before Commit, so nothing changes.
        if (index < 0 || target < 0 || target >= ordered.Count) return;

        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        // Every head is renumbered from 1 in list order, which also removes gaps or ties in
        // display_order. A direction of 0 swaps a head with itself, so the only effect is this
        // renumbering.
        for (int i = 0; i < ordered.Count; i++)
        {
            await connection.ExecuteAsync(
                "UPDATE fee_heads SET display_order = @order WHERE id = @id", new { order = i + 1, id = ordered[i] }, transaction);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Deletion is refused if any receipt item, cancelled or not, uses the head. Otherwise the
    /// structure amounts, student assignments and concessions that refer to the head are removed
    /// before the head row itself.
    /// </summary>
    public async Task DeleteHeadAsync(UserContext user, int id)
    {
        user.Demand(Permission.ManageFees);
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        using SqliteTransaction transaction = connection.BeginTransaction();

        if (await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM fee_receipt_items WHERE fee_head_id = @id", new { id }, transaction) > 0)
        {
            throw new InvalidOperationException("Fees have been collected under this head, so it cannot be deleted. Mark it inactive instead.");
        }

        await connection.ExecuteAsync("DELETE FROM fee_structures WHERE fee_head_id = @id", new { id }, transaction);
        await connection.ExecuteAsync("DELETE FROM student_fee_heads WHERE fee_head_id = @id", new { id }, transaction);
        await connection.ExecuteAsync("DELETE FROM concessions WHERE fee_head_id = @id", new { id }, transaction);
        await connection.ExecuteAsync("DELETE FROM fee_heads WHERE id = @id", new { id }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Delete", "FeeHead", id, "Fee head deleted");
        transaction.Commit();
    }

    // ------------------------------------------------------- annual structure

    public async Task<IReadOnlyList<FeeStructureEntry>> GetStructureAsync(int sessionId)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // Passing null runs the query outside any transaction.
        return await QueryStructureAsync(connection, null, sessionId);
    }

    /// <summary>
    /// Shared by GetStructureAsync and LoadAccountsAsync. The ids are read as long and narrowed to
    /// int, and the amount is wrapped in Money.
    /// </summary>
    private static async Task<List<FeeStructureEntry>> QueryStructureAsync(SqliteConnection connection, SqliteTransaction? transaction, int sessionId)
    {
        IEnumerable<(long ClassId, long FeeHeadId, long Amount)> rows = await connection.QueryAsync<(long ClassId, long FeeHeadId, long Amount)>(
            "SELECT class_id, fee_head_id, amount FROM fee_structures WHERE session_id = @sessionId",
            new { sessionId }, transaction);
        return rows.Select(r => new FeeStructureEntry((int)r.ClassId, (int)r.FeeHeadId, new Money(r.Amount))).ToList();
    }

    /// <summary>Replaces the annual fee structure of a session with the given amounts; zero amounts are not stored.</summary>
    public async Task SaveStructureAsync(UserContext user, int sessionId, IEnumerable<FeeStructureEntry> entries)
    {
        // All of the session's rows are deleted and only positive amounts are inserted again, so
        // setting an amount to zero removes it. The count logged is the number of rows stored.
        user.Demand(Permission.ManageFees);
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        using SqliteTransaction transaction = connection.BeginTransaction();

        await connection.ExecuteAsync("DELETE FROM fee_structures WHERE session_id = @sessionId", new { sessionId }, transaction);
        int count = 0;
        foreach (FeeStructureEntry entry in entries.Where(e => e.Amount > Money.Zero))
        {
            await connection.ExecuteAsync(
                "INSERT INTO fee_structures (session_id, class_id, fee_head_id, amount) VALUES (@sessionId, @ClassId, @FeeHeadId, @Amount)",
                new { sessionId, entry.ClassId, entry.FeeHeadId, entry.Amount }, transaction);
            count++;
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Update", "FeeStructure", sessionId, $"Fee structure saved ({count} amounts)");
        transaction.Commit();
    }

    /// <summary>Copies the annual fee structure of one session to another, as carry-forward.</summary>
    public async Task<int> CopyStructureAsync(UserContext user, int fromSessionId, int toSessionId)
    {
        user.Demand(Permission.ManageFees);
        // Copying a session onto itself is refused, since the clearing below would leave it empty.
        if (fromSessionId == toSessionId)
            throw new InvalidOperationException("A session's fee structure cannot be copied onto itself.");
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // The target session's structure is cleared before copying, so the copy replaces it rather
        // than merging.
        await connection.ExecuteAsync("DELETE FROM fee_structures WHERE session_id = @toSessionId", new { toSessionId }, transaction);
        // ExecuteAsync returns the number of rows inserted. An empty source session therefore
        // leaves the target empty and returns 0.
        int count = await connection.ExecuteAsync(
            "INSERT INTO fee_structures (session_id, class_id, fee_head_id, amount)\n" +
            "SELECT @toSessionId, class_id, fee_head_id, amount FROM fee_structures WHERE session_id = @fromSessionId",
            new { fromSessionId, toSessionId }, transaction);

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Copy", "FeeStructure", toSessionId,
            $"Copied {count} amounts from session id {fromSessionId}");
        transaction.Commit();
        return count;
    }

    // -------------------------------------------- student-specific setup

    public async Task<StudentFeeSetup> GetStudentSetupAsync(int studentId, int sessionId)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // The student's assigned optional heads become a set, so repeated ids collapse to one.
        IEnumerable<int> heads = await connection.QueryAsync<int>(
            "SELECT fee_head_id FROM student_fee_heads WHERE student_id = @studentId AND session_id = @sessionId",
            new { studentId, sessionId });
        // student_id is not selected here, so each row's StudentId stays 0; ToConcession does not
        // use it.
        IEnumerable<ConcessionRow> concessions = await connection.QueryAsync<ConcessionRow>(
            "SELECT fee_head_id, kind, value, reason FROM concessions WHERE student_id = @studentId AND session_id = @sessionId",
            new { studentId, sessionId });
        return new StudentFeeSetup(
            heads.ToHashSet(),
            concessions.Select(c => c.ToConcession()).ToList());
    }

    /// <summary>Replaces a student's optional-head assignment and concessions for a session.</summary>
    public async Task SaveStudentSetupAsync(UserContext user, int studentId, int sessionId, StudentFeeSetup setup)
    {
        // Student setup needs ManageConcessions rather than ManageFees. The student's existing
        // assignments and concessions for the session are deleted first, so the saved setup
        // replaces them completely.
        user.Demand(Permission.ManageConcessions);
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        using SqliteTransaction transaction = connection.BeginTransaction();

        var args = new { studentId, sessionId };
        await connection.ExecuteAsync("DELETE FROM student_fee_heads WHERE student_id = @studentId AND session_id = @sessionId", args, transaction);
        await connection.ExecuteAsync("DELETE FROM concessions WHERE student_id = @studentId AND session_id = @sessionId", args, transaction);

        foreach (int headId in setup.OptionalHeadIds)
        {
            await connection.ExecuteAsync(
                "INSERT INTO student_fee_heads (student_id, session_id, fee_head_id) VALUES (@studentId, @sessionId, @headId)",
                new { studentId, sessionId, headId }, transaction);
        }
        // Concessions whose value is zero or less are not stored.
        foreach (var concession in setup.Concessions.Where(c => c.Value > 0))
        {
            // This check runs in the middle of the inserts, but Commit is never reached after the
            // throw, so a value of 150% undoes the whole save, deletes included. Only percentage
            // concessions have an upper limit here.
            if (concession.Kind == ConcessionKind.Percentage && concession.Value > 100)
                throw new InvalidOperationException("A percentage concession cannot exceed 100%.");
            await connection.ExecuteAsync(
                "INSERT INTO concessions (student_id, session_id, fee_head_id, kind, value, reason)\n" +
                "VALUES (@studentId, @sessionId, @FeeHeadId, @kind, @Value, @Reason)",
                new { studentId, sessionId, concession.FeeHeadId, kind = concession.Kind.ToString(), concession.Value, Reason = concession.Reason.Trim() }, transaction);
        }

        // The concession count uses the same positive-value filter as the inserts, so it matches
        // the number of rows stored.
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Update", "StudentFees", studentId,
            $"Optional heads: {setup.OptionalHeadIds.Count}, concessions: {setup.Concessions.Count(c => c.Value > 0)}");
        transaction.Commit();
    }

    // -------------------------------------------------- dues and receipts

    /// <summary>The fee account of one student.</summary>
    public async Task<StudentFeeAccount?> GetAccountAsync(int studentId, int sessionId, int dueDay)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // activeOnly is false, so a student whose status is not Active still gets an account. The
        // result is null when the session does not exist or the student has no enrollment in it.
        var accounts = await LoadAccountsAsync(connection, null, sessionId, dueDay, studentId, activeOnly: false);
        return accounts.FirstOrDefault();
    }

    /// <summary>Fee accounts of all active students of a session.</summary>
    public async Task<IReadOnlyList<StudentFeeAccount>> GetAccountsAsync(int sessionId, int dueDay)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // Only students with status 'Active' are loaded.
        return await LoadAccountsAsync(connection, null, sessionId, dueDay, null, activeOnly: true);
    }

    /// <summary>
    /// Builds one StudentFeeAccount per enrollment row in the session, limited to one student when
    /// studentId is given. The per-session data is loaded once and shared across students: session
    /// dates, all heads and the class structure. The optional heads, concessions and paid amounts
    /// are looked up by student id, and a student with no rows gets an empty collection.
    /// </summary>
    private static async Task<List<StudentFeeAccount>> LoadAccountsAsync(
        SqliteConnection connection, SqliteTransaction? transaction, int sessionId, int dueDay, int? studentId, bool activeOnly)
    {
        var session = await connection.QuerySingleOrDefaultAsync<AcademicSession>(
            "SELECT id, name, start_date, end_date, is_current FROM academic_sessions WHERE id = @sessionId",
            new { sessionId }, transaction);
        // A missing session yields an empty list, which callers read as the student not being
        // enrolled.
        if (session is null) return new List<StudentFeeAccount>();

        // Inactive heads are loaded as well, and the same list instance is handed to every
        // student's context.
        IEnumerable<FeeHead> headRows = await connection.QueryAsync<FeeHead>(
            "SELECT id, name, frequency, is_optional, display_order, is_active FROM fee_heads", transaction: transaction);
        List<FeeHead> heads = headRows.AsList();

        List<FeeStructureEntry> structureRows = await QueryStructureAsync(connection, transaction, sessionId);
        // Groups the structure by class into head-to-amount maps: rows (class 4, head 1, 500) and
        // (class 4, head 2, 200) become structure[4] = {1: 500, 2: 200}.
        var structure = structureRows.GroupBy(e => e.ClassId)
            .ToDictionary(g => g.Key, g => (IReadOnlyDictionary<int, Money>)g.ToDictionary(e => e.FeeHeadId, e => e.Amount));

        // One argument object serves the student, optional-head, concession and paid queries. A
        // null studentId makes their "@studentId IS NULL" test true, which lifts the per-student
        // filter.
        var args = new { sessionId, studentId, activeOnly };

        // Sections are LEFT JOINed, so an enrollment without a section still appears, with null
        // SectionName.
        IEnumerable<AccountRow> students = await connection.QueryAsync<AccountRow>(
            "SELECT s.id AS student_id, s.admission_no, s.name, s.father_name, s.mobile, e.class_id, c.display_order AS class_order,\n" +
            "       c.name AS class_name, e.section_id, sec.name AS section_name, e.roll_no\n" +
            "FROM student_enrollments e\n" +
            "JOIN students s ON s.id = e.student_id\n" +
            "JOIN classes c ON c.id = e.class_id\n" +
            "LEFT JOIN sections sec ON sec.id = e.section_id\n" +
            "WHERE e.session_id = @sessionId\n" +
            "  AND (@studentId IS NULL OR s.id = @studentId)\n" +
            "  AND (@activeOnly = 0 OR s.status = 'Active')",
            args, transaction);

        IEnumerable<(long StudentId, long FeeHeadId)> optionalRows = await connection.QueryAsync<(long StudentId, long FeeHeadId)>(
            "SELECT student_id, fee_head_id FROM student_fee_heads\n" +
            "WHERE session_id = @sessionId AND (@studentId IS NULL OR student_id = @studentId)", args, transaction);
        var optional = optionalRows.GroupBy(r => (int)r.StudentId)
            .ToDictionary(g => g.Key, g => g.Select(r => (int)r.FeeHeadId).ToHashSet());

        IEnumerable<ConcessionRow> concessionRows = await connection.QueryAsync<ConcessionRow>(
            "SELECT student_id, fee_head_id, kind, value, reason FROM concessions\n" +
            "WHERE session_id = @sessionId AND (@studentId IS NULL OR student_id = @studentId)", args, transaction);
        // Each student's concessions are keyed by fee head, which allows one concession per head;
        // ToDictionary throws if two rows share a head.
        var concessions = concessionRows.GroupBy(r => r.StudentId)
            .ToDictionary(g => g.Key,
                g => g.ToDictionary(r => r.FeeHeadId, r => r.ToConcession()));

        // Item amounts on receipts that are not cancelled are summed per student, head and period
        // key. For example, two receipts paying 300 and 200 for head 1 and key "P1" give Paid[(1,
        // "P1")] = 500. Cancelling a receipt therefore raises the balance again the next time
        // accounts are loaded.
        IEnumerable<PaidRow> paidRows = await connection.QueryAsync<PaidRow>(
            "SELECT r.student_id, i.fee_head_id, i.period_key, SUM(i.amount) AS amount\n" +
            "FROM fee_receipt_items i JOIN fee_receipts r ON r.id = i.receipt_id\n" +
            "WHERE r.session_id = @sessionId AND r.is_cancelled = 0 AND (@studentId IS NULL OR r.student_id = @studentId)\n" +
            "GROUP BY r.student_id, i.fee_head_id, i.period_key", args, transaction);
        var paid = paidRows.GroupBy(r => (int)r.StudentId)
            .ToDictionary(g => g.Key,
                g => g.ToDictionary(r => (r.FeeHeadId, r.PeriodKey), r => new Money(r.Amount)));

        // A single empty map is shared by every student whose class has no structure amounts.
        var empty = new Dictionary<int, Money>();
        return students.Select(s => new StudentFeeAccount
        {
            StudentId = s.StudentId,
            AdmissionNo = s.AdmissionNo,
            Name = s.Name,
            FatherName = s.FatherName,
            Mobile = s.Mobile,
            ClassId = s.ClassId,
            ClassOrder = s.ClassOrder,
            ClassSection = string.IsNullOrEmpty(s.SectionName) ? s.ClassName : $"{s.ClassName} - {s.SectionName}",
            SectionId = s.SectionId,
            RollNo = s.RollNo,
            Context = new StudentFeeContext
            {
                SessionStart = session.StartDate,
                SessionEnd = session.EndDate,
                DueDay = dueDay,
                Heads = heads,
                ClassAmounts = structure.GetValueOrDefault(s.ClassId, empty),
                AssignedOptionalHeads = optional.GetValueOrDefault(s.StudentId, new HashSet<int>()),
                Concessions = concessions.GetValueOrDefault(s.StudentId, new Dictionary<int, Concession>()),
                Paid = paid.GetValueOrDefault(s.StudentId, new Dictionary<(int HeadId, string PeriodKey), Money>())
            }
        }).ToList();
    }

    /// <summary>Saves a fee receipt after validating every line against the calculated balance of its installment.</summary>
    public async Task<Receipt> CreateReceiptAsync(UserContext user, NewReceipt receipt, int dueDay)
    {
        // The checks run in this order before any database work: at least one line, positive line
        // amounts, non-negative fine and discount, the GiveDiscount permission for any discount,
        // and a non-negative total.
        user.Demand(Permission.CollectFees);
        if (receipt.Lines.Count == 0) throw new InvalidOperationException("Select at least one fee to collect.");
        if (receipt.Lines.Any(l => l.Amount <= Money.Zero)) throw new InvalidOperationException("Every amount must be greater than zero.");
        if (receipt.Fine < Money.Zero || receipt.Discount < Money.Zero) throw new InvalidOperationException("Fine and discount cannot be negative.");
        if (receipt.Discount > Money.Zero && !user.Can(Permission.GiveDiscount))
            throw new UnauthorizedAccessException("Your role is not allowed to give a discount.");
        if (receipt.Total < Money.Zero) throw new InvalidOperationException("Discount cannot be more than the amount being paid.");

        using SqliteConnection connection = await connectionFactory.OpenAsync();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // Recompute the dues of the student inside the transaction, so concurrent receipts cannot overpay an installment.
        var accounts = await LoadAccountsAsync(connection, transaction, receipt.SessionId, dueDay, receipt.StudentId, activeOnly: false);
        // FirstOrDefault is null both when the student has no enrollment in the session and when
        // the session does not exist.
        StudentFeeAccount account = accounts.FirstOrDefault()
            ?? throw new InvalidOperationException("The student is not enrolled in this session.");
        // Keys each calculated due by (head id, period key) so receipt lines can be matched to it
        // directly.
        var dues = FeeCalculator.ComputeDues(account.Context)
            .ToDictionary(d => (d.FeeHeadId, d.Period.Key));

        // Lines for the same installment are summed before the check. With a balance of 500, two
        // lines of 300 add up to 600 and are rejected. A line whose head and period have no due is
        // rejected too, and its message shows a balance of 0.
        foreach (var group in receipt.Lines.GroupBy(l => (l.FeeHeadId, l.PeriodKey)))
        {
            Money amount = group.Aggregate(Money.Zero, (sum, l) => sum + l.Amount);
            if (!dues.TryGetValue(group.Key, out var due) || amount > due.Balance)
                throw new InvalidOperationException(
                    $"{group.First().FeeHeadName} ({group.First().PeriodLabel}): amount is more than the balance due ({(due?.Balance ?? Money.Zero)}).");
        }

        // The number is one more than the highest existing number, worked out inside the
        // transaction; the first receipt gets 1. Cancelled receipts keep their rows, so their
        // numbers are not handed out again.
        long receiptNo = await connection.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(receipt_no), 0) + 1 FROM fee_receipts", transaction: transaction);
        // The class-section text is stored as a copy on the receipt, so a later change to the
        // student's enrollment does not alter printed receipts.
        int id = await connection.ExecuteScalarAsync<int>(
            "INSERT INTO fee_receipts (receipt_no, receipt_date, student_id, session_id, class_section, lines_total, fine, discount,\n" +
            "    total, payment_mode, reference, remarks, created_by)\n" +
            "VALUES (@receiptNo, @Date, @StudentId, @SessionId, @classSection, @linesTotal, @Fine, @Discount, @total, @mode,\n" +
            "    @reference, @remarks, @userId)\n" +
            "RETURNING id",
            new
            {
                receiptNo,
                receipt.Date,
                receipt.StudentId,
                receipt.SessionId,
                classSection = account.ClassSection,
                linesTotal = receipt.LinesTotal,
                receipt.Fine,
                receipt.Discount,
                total = receipt.Total,
                mode = receipt.Mode.ToString(),
                reference = receipt.Reference.Trim(),
                remarks = receipt.Remarks.Trim(),
                userId = user.Id
            }, transaction);

        // Lines are stored as given, one item row each, even when they were grouped for
        // validation.
        foreach (ReceiptLine line in receipt.Lines)
        {
            await connection.ExecuteAsync(
                "INSERT INTO fee_receipt_items (receipt_id, fee_head_id, period_key, period_label, amount)\n" +
                "VALUES (@id, @FeeHeadId, @PeriodKey, @PeriodLabel, @Amount)",
                new { id, line.FeeHeadId, line.PeriodKey, line.PeriodLabel, line.Amount }, transaction);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Create", "Receipt", id,
            $"Receipt {receiptNo} for {account.AdmissionNo} {account.Name}: {receipt.Total} ({receipt.Mode})");
        transaction.Commit();
        // After Commit, the receipt is read back on a new connection to fill in the joined names
        // and lines; the ! relies on the row just inserted being found.
        return (await GetReceiptAsync(id))!;
    }

    public async Task CancelReceiptAsync(UserContext user, int receiptId, string reason)
    {
        // A receipt is cancelled by flagging it, not by deleting it. Its items stay, but the paid
        // totals, balances and reports leave it out.
        user.Demand(Permission.CancelReceipt);
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("A reason is required to cancel a receipt.");

        using SqliteConnection connection = await connectionFactory.OpenAsync();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // The is_cancelled = 0 condition makes a second cancellation update no row, so it throws
        // without writing another audit entry. The timestamp is UTC ISO-8601 text with fractional
        // seconds.
        int changed = await connection.ExecuteAsync(
            "UPDATE fee_receipts SET is_cancelled = 1, cancelled_by = @userId, cancel_reason = @reason,\n" +
            "    cancelled_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')\n" +
            "WHERE id = @receiptId AND is_cancelled = 0",
            new { receiptId, userId = user.Id, reason = reason.Trim() }, transaction);
        if (changed == 0) throw new InvalidOperationException("This receipt is already cancelled.");

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Cancel", "Receipt", receiptId, $"Cancelled: {reason.Trim()}");
        transaction.Commit();
    }

    /// <summary>A receipt, possibly cancelled, with its lines.</summary>
    public async Task<Receipt?> GetReceiptAsync(int id)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // Returns null when no receipt matches the id through the joins in ReceiptSelect.
        Receipt? receipt = await connection.QuerySingleOrDefaultAsync<Receipt>(
            ReceiptSelect + " WHERE r.id = @id", new { id });
        if (receipt is null) return null;

        // Lines come back in insertion order, by item id. The inner join on fee_heads keeps the
        // names, because DeleteHeadAsync refuses to delete a head that has receipt items.
        IEnumerable<ReceiptLineRow> lines = await connection.QueryAsync<ReceiptLineRow>(
            "SELECT i.fee_head_id, h.name AS fee_head_name, i.period_key, i.period_label, i.amount\n" +
            "FROM fee_receipt_items i JOIN fee_heads h ON h.id = i.fee_head_id\n" +
            "WHERE i.receipt_id = @id ORDER BY i.id", new { id });
        receipt.Lines = lines.Select(r => r.ToLine()).ToList();
        return receipt;
    }

    /// <summary>Receipts within a period; cancelled receipts are included when the filter asks for them.</summary>
    public async Task<IReadOnlyList<Receipt>> ListReceiptsAsync(ReceiptFilter filter, int limit = 5000)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // Blank search text becomes null, which switches off the search condition. A term is
        // matched with LIKE '%term%' against name, admission number and reference, and exactly
        // against the receipt number. So "12" finds receipt 12 but not 112, while it does match an
        // admission number containing 12.
        string? search = string.IsNullOrWhiteSpace(filter.Search) ? null : filter.Search.Trim();
        // A null From or To leaves that side of the date range open. Results run from the highest
        // receipt number down and stop after limit rows, 5000 by default.
        IEnumerable<Receipt> receipts = await connection.QueryAsync<Receipt>(
            ReceiptSelect + " WHERE (@From IS NULL OR r.receipt_date >= @From)\n" +
            "  AND (@To IS NULL OR r.receipt_date <= @To)\n" +
            "  AND (@StudentId IS NULL OR r.student_id = @StudentId)\n" +
            "  AND (@IncludeCancelled = 1 OR r.is_cancelled = 0)\n" +
            "  AND (@search IS NULL OR s.name LIKE @like OR s.admission_no LIKE @like OR CAST(r.receipt_no AS TEXT) = @search\n" +
            "       OR r.reference LIKE @like)\n" +
            "ORDER BY r.receipt_no DESC\n" +
            "LIMIT @limit",
            new { filter.From, filter.To, filter.StudentId, filter.IncludeCancelled, search, like = $"%{search}%", limit });
        return receipts.AsList();
    }

    // ------------------------------------------------------------- reports

    /// <summary>Date-wise collection report (cancelled receipts excluded).</summary>
    public async Task<IReadOnlyList<DailyCollectionRow>> GetDailyCollectionAsync(DateOnly from, DateOnly to)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // The mode strings must match the enum names that CreateReceiptAsync stores through
        // Mode.ToString(). A receipt in any other mode counts only toward the total column.
        // BETWEEN includes both end dates.
        IEnumerable<DailyRow> rows = await connection.QueryAsync<DailyRow>(
            "SELECT receipt_date AS date, COUNT(*) AS receipts,\n" +
            "       SUM(CASE WHEN payment_mode = 'Cash' THEN total ELSE 0 END) AS cash,\n" +
            "       SUM(CASE WHEN payment_mode = 'Upi' THEN total ELSE 0 END) AS upi,\n" +
            "       SUM(CASE WHEN payment_mode = 'Cheque' THEN total ELSE 0 END) AS cheque,\n" +
            "       SUM(CASE WHEN payment_mode = 'BankTransfer' THEN total ELSE 0 END) AS bank,\n" +
            "       SUM(CASE WHEN payment_mode = 'Card' THEN total ELSE 0 END) AS card,\n" +
            "       SUM(total) AS total\n" +
            "FROM fee_receipts\n" +
            "WHERE is_cancelled = 0 AND receipt_date BETWEEN @from AND @to\n" +
            "GROUP BY receipt_date ORDER BY receipt_date", new { from, to });
        // The date is read as text and parsed back with the invariant format.
        return rows.Select(r => new DailyCollectionRow(
            DateOnly.Parse(r.Date, Formats.Invariant), (int)r.Receipts,
            new Money(r.Cash), new Money(r.Upi), new Money(r.Cheque), new Money(r.Bank), new Money(r.Card), new Money(r.Total))).ToList();
    }

    /// <summary>Head-wise collection report (cancelled receipts excluded).</summary>
    public async Task<IReadOnlyList<HeadwiseRow>> GetHeadwiseCollectionAsync(DateOnly from, DateOnly to)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // Columns are matched to the tuple by position. Only head item amounts are grouped here;
        // the fine and discount are stored on the receipt itself.
        IEnumerable<(string Name, long Amount)> rows = await connection.QueryAsync<(string Name, long Amount)>(
            "SELECT h.name, SUM(i.amount)\n" +
            "FROM fee_receipt_items i\n" +
            "JOIN fee_receipts r ON r.id = i.receipt_id\n" +
            "JOIN fee_heads h ON h.id = i.fee_head_id\n" +
            "WHERE r.is_cancelled = 0 AND r.receipt_date BETWEEN @from AND @to\n" +
            "GROUP BY h.id ORDER BY h.display_order, h.name", new { from, to });
        var heads = rows.Select(r => new HeadwiseRow(r.Name, new Money(r.Amount))).ToList();

        (long Fine, long Discount) extra = await connection.QuerySingleAsync<(long Fine, long Discount)>(
            "SELECT COALESCE(SUM(fine), 0), COALESCE(SUM(discount), 0) FROM fee_receipts\n" +
            "WHERE is_cancelled = 0 AND receipt_date BETWEEN @from AND @to", new { from, to });
        // The fine and discount are added as extra rows only when they are non-zero. The discount
        // is negated, so the amounts add up to the item amounts plus fines minus discounts.
        if (extra.Fine > 0) heads.Add(new HeadwiseRow("Late fine", new Money(extra.Fine)));
        if (extra.Discount > 0) heads.Add(new HeadwiseRow("Less: discount", new Money(-extra.Discount)));
        return heads;
    }

    /// <summary>Month-wise collection totals for the dashboard chart (cancelled receipts excluded).</summary>
    public async Task<IReadOnlyList<MonthlyTotal>> GetMonthlyTotalsAsync(DateOnly from, DateOnly to)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // substr keeps the first seven characters of the stored date. The parse below takes the
        // first four as the year and everything after the fifth character as the month, so it
        // needs dates stored as a four-digit year, a separator and then the month.
        IEnumerable<(string YearMonth, long Total)> rows = await connection.QueryAsync<(string YearMonth, long Total)>(
            "SELECT substr(receipt_date, 1, 7), SUM(total) FROM fee_receipts\n" +
            "WHERE is_cancelled = 0 AND receipt_date BETWEEN @from AND @to\n" +
            "GROUP BY 1 ORDER BY 1", new { from, to });
        return rows.Select(r => new MonthlyTotal(
            int.Parse(r.YearMonth[..4], Formats.Invariant), int.Parse(r.YearMonth[5..], Formats.Invariant), new Money(r.Total))).ToList();
    }

    /// <summary>Total collection (net of cancelled receipts) in a period.</summary>
    public async Task<Money> GetCollectionTotalAsync(DateOnly from, DateOnly to)
    {
        using SqliteConnection connection = await connectionFactory.OpenAsync();
        // COALESCE gives 0 when no receipt falls in the period.
        long total = await connection.ExecuteScalarAsync<long>(
            "SELECT COALESCE(SUM(total), 0) FROM fee_receipts WHERE is_cancelled = 0 AND receipt_date BETWEEN @from AND @to",
            new { from, to });
        return new Money(total);
    }

    /// <summary>
    /// One day's receipt count and totals per payment mode, as returned by GetDailyCollectionAsync.
    /// </summary>
    public sealed record DailyCollectionRow(
        DateOnly Date, int Receipts, Money Cash, Money Upi, Money Cheque, Money Bank, Money Card, Money Total);

    /// <summary>
    /// Amount is negative for the discount row added by GetHeadwiseCollectionAsync.
    /// </summary>
    public sealed record HeadwiseRow(string Head, Money Amount);

    public sealed record MonthlyTotal(int Year, int Month, Money Total);

    /// <summary>
    /// Carries a concession row from the database. Kind holds the enum name written by
    /// SaveStudentSetupAsync, and Enum.Parse throws if the stored text is not a ConcessionKind
    /// name.
    /// </summary>
    private sealed class ConcessionRow
    {
        public int StudentId { get; set; }
        public int FeeHeadId { get; set; }
        public string Kind { get; set; } = "";
        public long Value { get; set; }
        public string Reason { get; set; } = "";
        public Concession ToConcession() => new(FeeHeadId, Enum.Parse<ConcessionKind>(Kind), Value, Reason);
    }

    // ------------------------------------------------------------ internals

    private sealed class AccountRow
    {
        /// <summary>
        /// Filled from the aliases of the student query in LoadAccountsAsync.
        /// </summary>
        public int StudentId { get; set; }
        public string AdmissionNo { get; set; } = "";
        public string Name { get; set; } = "";
        public string FatherName { get; set; } = "";
        public string Mobile { get; set; } = "";
        public int ClassId { get; set; }
        public int ClassOrder { get; set; }
        public string ClassName { get; set; } = "";
        /// <summary>
        /// Nullable because sections are LEFT JOINed, so an enrollment without a section gives
        /// nulls here.
        /// </summary>
        public int? SectionId { get; set; }
        public string? SectionName { get; set; }
        public int? RollNo { get; set; }
    }
    /// <summary>
    /// One row per student, head and period key, with Amount already summed in SQL.
    /// </summary>
    private sealed class PaidRow
    {
        public int StudentId { get; set; }
        public int FeeHeadId { get; set; }
        public string PeriodKey { get; set; } = "";
        public long Amount { get; set; }
    }

    /// <summary>
    /// Turns a joined receipt item row into a ReceiptLine, wrapping the stored amount in Money.
    /// </summary>
    private sealed class ReceiptLineRow
    {
        public int FeeHeadId { get; set; }
        public string FeeHeadName { get; set; } = "";
        public string PeriodKey { get; set; } = "";
        public string PeriodLabel { get; set; } = "";
        public long Amount { get; set; }
        public ReceiptLine ToLine() => new(FeeHeadId, FeeHeadName, PeriodKey, PeriodLabel, new Money(Amount));
    }

    /// <summary>
    /// Date stays text until GetDailyCollectionAsync parses it, and all sums are read as long
    /// before being wrapped in Money.
    /// </summary>
    private sealed class DailyRow
    {
        public string Date { get; set; } = "";
        public long Receipts { get; set; }
        public long Cash { get; set; }
        public long Upi { get; set; }
        public long Cheque { get; set; }
        public long Bank { get; set; }
        public long Card { get; set; }
        public long Total { get; set; }
    }
}
