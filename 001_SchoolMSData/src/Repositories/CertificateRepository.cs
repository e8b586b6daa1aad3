/*
 * Stores and reads school certificates in SQLite through Dapper, giving each certificate type its
 * own running serial number. Issuing checks the required fields and the student, takes the next
 * serial, inserts the certificate, marks a not-yet-passed-out student as having left when a
 * transfer certificate is issued, and writes an audit entry, all in one transaction. Cancelling
 * flags the certificate and, for a transfer, puts the student back to Active. Reads share the
 * Select text and the private Row class, which turns the stored type name and JSON fields back
 * into a Certificate.
 */
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using SchoolMS.Core.Auth;
using System.Text.Json;
using SchoolMS.Core.Certificates;
using SchoolMS.Core.Common;

namespace SchoolMS.Data.Repositories;

public sealed class CertificateRepository(SqliteConnectionFactory connectionFactory)
{
    /// <summary>
    /// Base query that callers extend with a WHERE clause; it joins the student and the issuing
    /// user so lists carry names, and the inner joins drop any certificate whose student or creator
    /// row is missing.
    /// </summary>
    private const string Select = """
        SELECT c.id, c.type, c.serial_no, c.student_id, c.session_id, c.issued_on, c.fields, c.is_cancelled, c.cancel_reason,
               u.full_name AS issued_by_name, s.name AS student_name, s.admission_no
        FROM certificates c
        JOIN students s ON s.id = c.student_id
        JOIN users u ON u.id = c.created_by
        """;

    /// <summary>The serial — and the certificate itself — is claimed in the same transaction, so two printouts can never share a number.</summary>
    public async Task<Certificate> IssueAsync(UserContext user, CertificateType type, int studentId, int? sessionId, DateOnly issuedOn, IReadOnlyDictionary<string, string> fields)
    {
        user.Demand(Permission.Certificates);
        // A field counts as missing when its key is absent or its value is blank, and the message
        // lists labels in field order, such as "Please fill in: A, B." when two required fields
        // are empty.
        var missing = CertificateFields.For(type).Where(f => f.Required && string.IsNullOrWhiteSpace(fields.GetValueOrDefault(f.Key))).Select(f => f.Label).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException("Please fill in: " + string.Join(", ", missing) + ".");
        // Values are trimmed before storing, and keys with no matching field definition are kept
        // as well.
        var fieldValues = fields.ToDictionary(f => f.Key, f => f.Value.Trim());

        await using var connection = await connectionFactory.OpenAsync();
        // The transaction is disposed in the finally block, so any throw before Commit leaves
        // nothing written.
        var transaction = connection.BeginTransaction();
        try
        {
            // A null status means no student row. The status is kept for the later decision on
            // whether a transfer changes the register.
            var status = await connection.ExecuteScalarAsync<string?>("SELECT status FROM students WHERE id = @studentId", new { studentId }, transaction: transaction)
                         ?? throw new InvalidOperationException("Student not found.");

            // One transfer certificate per student — reprint the one you have instead.
            if (type == CertificateType.Transfer)
            {
                // Only uncancelled transfer certificates block a new one, so cancelling the old
                // certificate lets a new one be issued.
                var existing = await connection.ExecuteScalarAsync<int?>(
                    "SELECT serial_no FROM certificates WHERE student_id = @studentId AND type = 'Transfer' AND is_cancelled = 0", new { studentId }, transaction: transaction);
                if (existing is { } serial) throw new InvalidOperationException($"This student already has {CertificateTypes.FormatNumber(type, serial)}. Reprint it, or cancel it before issuing a new one.");
            }

            // The next serial is the highest serial ever issued for this type plus one, cancelled
            // ones included, so a cancelled number is never reused. With serials 1 to 7 and 7
            // cancelled, the next is 8; the first certificate of a type gets 1.
            var serialNo = await connection.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(serial_no), 0) + 1 FROM certificates WHERE type = @type", new { type = type.ToString() }, transaction: transaction);
            // RETURNING id supplies the new row id for the audit entry and the re-read below.
            var id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO certificates (type, serial_no, student_id, session_id, issued_on, fields, created_by)
                VALUES (@type, @serial, @studentId, @sessionId, @issuedOn, @json, @userId)
                RETURNING id
                """,
                new { type = type.ToString(), serial = serialNo, studentId, sessionId, issuedOn, json = JsonSerializer.Serialize(fieldValues), userId = user.Id }, transaction: transaction);

            var number = CertificateTypes.FormatNumber(type, serialNo);
            // A passed-out student keeps that status, so only students still on the register are
            // marked as having left.
            if (type == CertificateType.Transfer && status != "PassedOut")
            {
                // Removed from the register.
                var leftOn = Formats.TryParseDate(fieldValues.GetValueOrDefault("leavingDate"), out var parsed) ? parsed : issuedOn;
                // The leaving date comes from the "leavingDate" field when it parses, else the
                // issue date. The reason reads as the formatted number, then ": ", then the reason
                // field, which is empty text when that field is absent.
                await connection.ExecuteAsync(
                    """
                    UPDATE students SET status = 'TcIssued', left_date = @leftOn, left_reason = @reason,
                        updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                    WHERE id = @studentId
                    """,
                    new { studentId, leftOn, reason = $"{number}: {fieldValues.GetValueOrDefault("reason")}" }, transaction: transaction);
            }

            // The audit row is written in the same transaction, so it commits or rolls back with
            // the certificate.
            await AuditRepository.WriteAsync(connection, transaction, user.Id, "Issue", nameof(Certificate), id, number + " issued to " + fieldValues.GetValueOrDefault("name"));
            transaction.Commit();
            // Re-read on a new connection after commit to fill in the joined student and issuer
            // names.
            return (await GetAsync(id))!;
        }
        finally { await transaction.DisposeAsync(); }
    }

    public async Task<Certificate?> GetAsync(int id)
    {
        await using var connection = await connectionFactory.OpenAsync();
        return await connection.QuerySingleOrDefaultAsync<Row>(Select + " WHERE c.id = @id", new { id })
            is { } row ? row.ToCertificate() : null;
    }

    /// <summary>
    /// Search matches the student's name or admission number, or the certificate number
    /// typed as shown on the paper.
    /// </summary>
    public async Task<IReadOnlyList<Certificate>> ListAsync(CertificateFilter filter, int limit = 5_000)
    {
        // A blank search becomes null, which switches off the whole search clause.
        var search = string.IsNullOrWhiteSpace(filter.Search) ? null : filter.Search.Trim();
        await using var connection = await connectionFactory.OpenAsync();
        // Each null parameter disables its own condition. For the certificate number, text after
        // the last slash loses its leading zeros: "ABC/0042" gives serial "42", and "ABC" must
        // then match a type prefix. A plain "42" matches serial 42 of any type. Searching "0"
        // gives an empty serial, which no number matches.
        var rows = await connection.QueryAsync<Row>(
            Select + " " + """
                WHERE (@type IS NULL OR c.type = @type)
                  AND (@StudentId IS NULL OR c.student_id = @StudentId)
                  AND (@IncludeCancelled = 1 OR c.is_cancelled = 0)
                  AND (@search IS NULL OR s.name LIKE @like OR s.admission_no LIKE @like OR (CAST(c.serial_no AS TEXT) = @serial AND (@prefixType IS NULL OR c.type = @prefixType)))
                ORDER BY c.issued_on DESC, c.id DESC
                LIMIT @limit
                """,
            new
            {
                type = filter.Type?.ToString(),
                filter.StudentId,
                filter.IncludeCancelled,
                search,
                like = $"%{search}%",
                serial = search?.Split('/').Last().TrimStart('0'),
                prefixType = PrefixType(search),
                limit,
            });
        return rows.Select(r => r.ToCertificate()).ToList();
    }

    // A prefix before the first slash also says which kind of certificate to find.
    private static string? PrefixType(string? search)
    {
        // A null search gives -1, and a slash at position 0 also yields no prefix.
        var slash = search?.IndexOf('/') ?? -1;
        if (slash <= 0) return null;
        // search is non-null here, because slash is positive only when IndexOf ran.
        var prefix = search![..slash].Trim();
        // The prefix is compared without regard to case. An unknown prefix returns null, which
        // lets the serial match any type.
        return CertificateTypes.All.Where(t => CertificateTypes.Prefix(t).Equals(prefix, StringComparison.OrdinalIgnoreCase)).Select(t => t.ToString()).FirstOrDefault();
    }

    public async Task CancelAsync(UserContext user, int id, string reason)
    {
        user.Demand(Permission.CertificatesCancel);
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Enter the reason for cancelling.");
        await using var connection = await connectionFactory.OpenAsync();
        var transaction = connection.BeginTransaction();
        try
        {
            // Only the columns the checks need are read, and the other Row properties keep their
            // defaults.
            var row = await connection.QuerySingleOrDefaultAsync<Row>("SELECT id, type, serial_no, student_id, is_cancelled FROM certificates WHERE id = @id", new { id }, transaction: transaction)
                      ?? throw new InvalidOperationException("Certificate not found.");
            // A second cancel is refused so the cancel reason and audit trail are not overwritten.
            if (row.IsCancelled) throw new InvalidOperationException("This certificate is already cancelled.");

            await connection.ExecuteAsync(
                """
                UPDATE certificates SET is_cancelled = 1, cancel_reason = @reason, cancelled_by = @userId,
                    cancelled_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                WHERE id = @id
                """,
                new { id, reason = reason.Trim(), userId = user.Id }, transaction: transaction);

            // A cancelled transfer certificate takes the student back in.
            var type = Enum.Parse<CertificateType>(row.Type);
            // Only a student still in TcIssued is restored, so a status changed since the issue is
            // left alone.
            if (type == CertificateType.Transfer)
                await connection.ExecuteAsync(
                    """
                    UPDATE students SET status = 'Active', left_date = NULL, left_reason = '', updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                    WHERE id = @StudentId AND status = 'TcIssued'
                    """,
                    new { row.StudentId }, transaction: transaction);

            // The audit text uses the trimmed reason, the same text stored on the certificate.
            await AuditRepository.WriteAsync(connection, transaction, user.Id, "Cancel", nameof(Certificate), id, CertificateTypes.FormatNumber(type, row.SerialNo) + " cancelled: " + reason.Trim());
            transaction.Commit();
        }
        finally { await transaction.DisposeAsync(); }
    }

    /// <summary>What this student has actually paid, by fee head.</summary>
    public async Task<IReadOnlyList<FeePaidItem>> GetFeesPaidAsync(int studentId, int sessionId)
    {
        await using var connection = await connectionFactory.OpenAsync();
        // Amounts are summed per fee head across uncancelled receipts for the student and session,
        // ordered by the head's display order, then name. The list is empty when nothing was paid.
        return (await connection.QueryAsync<FeePaidItem>(
            """
            SELECT h.name AS fee_head, SUM(i.amount) AS amount
            FROM fee_receipt_items i
            JOIN fee_receipts r ON r.id = i.receipt_id
            JOIN fee_heads h ON h.id = i.fee_head_id
            WHERE r.student_id = @studentId AND r.session_id = @sessionId AND r.is_cancelled = 0
            GROUP BY h.id ORDER BY h.display_order, h.name
            """, new { studentId, sessionId })).AsList();
    }

    public async Task<string?> GetMonthlyFeesPaidUpToAsync(int studentId, int sessionId)
    {
        await using var connection = await connectionFactory.OpenAsync();
        // Returns the label of the latest monthly period paid, chosen by period_key rather than
        // label, or null when no monthly item exists.
        return await connection.ExecuteScalarAsync<string?>(
            """
            SELECT i.period_label
            FROM fee_receipt_items i
            JOIN fee_receipts r ON r.id = i.receipt_id
            JOIN fee_heads h ON h.id = i.fee_head_id
            WHERE r.student_id = @studentId AND r.session_id = @sessionId AND r.is_cancelled = 0 AND h.frequency = 'Monthly'
            ORDER BY i.period_key DESC LIMIT 1
            """, new { studentId, sessionId });
    }

    /// <summary>
    /// Row mirrors the query columns, and its defaults cover columns a query leaves out, as the
    /// cancel query does.
    /// </summary>
    private sealed class Row
    {
        public int Id { get; set; }
        public string Type { get; set; } = "";
        public int SerialNo { get; set; }
        public int StudentId { get; set; }
        public int? SessionId { get; set; }
        public DateOnly IssuedOn { get; set; }
        public string Fields { get; set; } = "{}";
        public bool IsCancelled { get; set; }
        public string CancelReason { get; set; } = "";
        public string IssuedByName { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string AdmissionNo { get; set; } = "";

        /// <summary>
        /// The stored type name is parsed back to the enum, and JSON text of null yields an empty
        /// field dictionary.
        /// </summary>
        public Certificate ToCertificate() => new()
        {
            Id = Id, Type = Enum.Parse<CertificateType>(Type), SerialNo = SerialNo,
            StudentId = StudentId, SessionId = SessionId, IssuedOn = IssuedOn,
            Fields = JsonSerializer.Deserialize<Dictionary<string, string>>(Fields) ?? new(),
            IsCancelled = IsCancelled, CancelReason = CancelReason,
            IssuedByName = IssuedByName, StudentName = StudentName, AdmissionNo = AdmissionNo,
        };
    }
}
