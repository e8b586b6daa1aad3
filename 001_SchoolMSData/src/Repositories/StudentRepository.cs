/*
 * Stores and queries students, their per-session enrollments, their photos and their optional fee
 * heads. Each write method demands a permission, then runs all its statements and an audit entry
 * in one transaction committed at the end. A thrown exception therefore rolls the whole change
 * back when the transaction is disposed. The private helpers take the caller's connection and
 * transaction, so creation, import and update share the same admission-number check and
 * statements. Enrollments are keyed by student and session, so a student has at most one class
 * placement per session.
 */
using Dapper;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Students;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SchoolMS.Data.Repositories;

/// <summary>
/// A class placement for one session; a null SectionId or RollNo is stored as null.
/// </summary>
public sealed record Placement(int SessionId, int ClassId, int? SectionId, int? RollNo);

/// <summary>
/// With Keep true the stored photo is left as is. With Keep false, a null Photo deletes the stored
/// photo and a byte array replaces it.
/// </summary>
public sealed record PhotoChange(bool Keep, byte[]? Photo)
{
    /// <summary>
    /// A single shared instance for the keep case.
    /// </summary>
    public static PhotoChange Unchanged { get; } = new(true, null);
}

public sealed class StudentRepository
{
    private readonly SqliteConnectionFactory connectionFactory;
    /// <summary>
    /// The full column list for Student reads, used by GetAsync and GetForExportAsync.
    /// </summary>
    private const string Columns = """
        id, admission_no, admission_date, name, gender, date_of_birth, father_name, mother_name, guardian_name,
        mobile, alt_mobile, email, address, city, state, pincode, category, religion, blood_group, aadhaar,
        previous_school, documents, notes, status, left_date, left_reason
        """;

    public StudentRepository(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<StudentListItem>> SearchAsync(StudentFilter filter, int limit = 20000)
    {
        await using var connection = await this.connectionFactory.OpenAsync();
        // A blank search becomes null, which turns the text condition off. The Like value built
        // from it then has no effect, because @Search IS NULL already satisfies that condition.
        string? search = string.IsNullOrWhiteSpace(filter.Search) ? null : filter.Search.Trim();
        // The enrollment join is limited to the filter's session. Students not enrolled in that
        // session still appear with null class fields, unless EnrolledOnly or a class or section
        // filter excludes them. The IS NULL sort terms push missing class orders and roll numbers
        // last, because false sorts before true. Rows are then ordered by section name and finally
        // by name, ignoring case.
        const string Sql = """
            SELECT s.id, s.admission_no, s.name, s.father_name, s.mobile, s.gender, s.date_of_birth, s.status,
                   e.class_id, c.name AS class_name, e.section_id, sec.name AS section_name, e.roll_no
            FROM students s
            LEFT JOIN student_enrollments e ON e.student_id = s.id AND e.session_id = @SessionId
            LEFT JOIN classes c ON c.id = e.class_id
            LEFT JOIN sections sec ON sec.id = e.section_id
            WHERE (@Status IS NULL OR s.status = @Status)
              AND (@ClassId IS NULL OR e.class_id = @ClassId)
              AND (@SectionId IS NULL OR e.section_id = @SectionId)
              AND (@EnrolledOnly = 0 OR e.id IS NOT NULL)
              AND (@Search IS NULL OR s.name LIKE @Like OR s.admission_no LIKE @Like
                   OR s.father_name LIKE @Like OR s.mobile LIKE @Like)
            ORDER BY c.display_order IS NULL, c.display_order, sec.name, e.roll_no IS NULL, e.roll_no, s.name COLLATE NOCASE
            LIMIT @limit
            """;
        // Status goes in as the enum member name, the same text the writes below store. A null
        // status or class or section leaves that filter off.
        var result = await connection.QueryAsync<StudentListItem>(Sql, new
        {
            SessionId = filter.SessionId,
            Status = filter.Status?.ToString(),
            ClassId = filter.ClassId,
            SectionId = filter.SectionId,
            EnrolledOnly = filter.EnrolledOnly,
            Search = search,
            Like = "%" + search + "%",
            limit,
        });
        return result.AsList();
    }

    /// <summary>All admission numbers in the school.</summary>
    public async Task<IReadOnlySet<string>> GetAdmissionNumbersAsync()
    {
        await using var connection = await this.connectionFactory.OpenAsync();
        var admissionNos = await connection.QueryAsync<string>("SELECT admission_no FROM students");
        // The set ignores case, so "ADM1" and "adm1" count as one number when callers test
        // membership.
        return admissionNos.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>All students of a filtered list with their class and section names, for export. Returns the same rows as SearchAsync.</summary>
    public async Task<IReadOnlyList<(Student Student, string ClassName, string SectionName, int? RollNo)>> GetForExportAsync(StudentFilter filter)
    {
        // Export first runs the same filtered search, with its default row limit, then loads every
        // student once and joins them in memory, keeping the search order. A student missing from
        // the second read is dropped, and a missing class or section name becomes an empty string.
        var list = await this.SearchAsync(filter);
        var ids = list.ToList();
        await using var connection = await this.connectionFactory.OpenAsync();
        var all = await connection.QueryAsync<Student>("SELECT " + Columns + " FROM students");
        var students = all.ToDictionary(s => s.Id);
        return ids
            .Where(i => students.ContainsKey(i.Id))
            .Select(i => (students[i.Id], i.ClassName ?? "", i.SectionName ?? "", i.RollNo))
            .ToList();
    }

    public async Task<Student?> GetAsync(int id)
    {
        await using var connection = await this.connectionFactory.OpenAsync();
        return await connection.QuerySingleOrDefaultAsync<Student>("SELECT " + Columns + " FROM students WHERE id = @id", new { id });
    }

    public async Task<IReadOnlyList<Enrollment>> GetEnrollmentsAsync(int studentId)
    {
        await using var connection = await this.connectionFactory.OpenAsync();
        // Newest session first by start date. The class must exist because of the inner join,
        // while the section may be absent.
        const string Sql = """
            SELECT e.id, e.student_id, e.session_id, ses.name AS session_name, e.class_id, c.name AS class_name,
                   e.section_id, sec.name AS section_name, e.roll_no
            FROM student_enrollments e
            JOIN academic_sessions ses ON ses.id = e.session_id
            JOIN classes c ON c.id = e.class_id
            LEFT JOIN sections sec ON sec.id = e.section_id
            WHERE e.student_id = @studentId
            ORDER BY ses.start_date DESC
            """;
        var result = await connection.QueryAsync<Enrollment>(Sql, new { studentId });
        return result.AsList();
    }

    public async Task<byte[]?> GetPhotoAsync(int studentId)
    {
        await using var connection = await this.connectionFactory.OpenAsync();
        // Returns null when the student has no photo row.
        return await connection.ExecuteScalarAsync<byte[]?>(
            "SELECT photo FROM student_photos WHERE student_id = @studentId", new { studentId });
    }

    /// <summary>Next admission number for the pattern {prefix}{number}: continues from the highest existing one.</summary>
    public async Task<string> SuggestAdmissionNoAsync(string prefix)
    {
        await using var connection = await this.connectionFactory.OpenAsync();
        var existing = await connection.QueryAsync<string>(
            "SELECT admission_no FROM students WHERE admission_no LIKE @like",
            new { like = prefix + "%" });
        // Example with prefix "ADM": ADM9 and ADM12 give a maximum of 12, so the result is
        // "ADM13". A suffix that is not all digits, such as "ADM12A", counts as 0, and no match at
        // all gives the prefix plus "1". Numbers are not zero-padded.
        long max = existing
            .Select(a => a[prefix.Length..])
            .Select(s => long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        return prefix + (max + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pass the edited student's id as exceptId so that its own number is not reported. The default
    /// 0 checks against every row with a different id. The number is trimmed before comparing.
    /// </summary>
    public async Task<bool> AdmissionNoExistsAsync(string admissionNo, int exceptId = 0)
    {
        await using var connection = await this.connectionFactory.OpenAsync();
        long count = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM students WHERE admission_no = @admissionNo AND id <> @exceptId",
            new { admissionNo = admissionNo.Trim(), exceptId });
        return count > 0;
    }

    public async Task<int> CreateAsync(UserContext user, Student student, Placement placement, PhotoChange photo, IEnumerable<int> optionalFeeHeadIds)
    {
        user.Demand(Permission.ManageStudents);
        await using var connection = await this.connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // The order of these steps matters: the student row must exist first to supply the id used
        // by the enrollment, photo and fee-head rows. InsertAsync throws on a blank or taken
        // admission number, and the uncommitted transaction is then rolled back.
        int id = await InsertAsync(connection, transaction, user, student);
        await UpsertPlacementAsync(connection, transaction, id, placement);
        await SavePhotoAsync(connection, transaction, id, photo);
        // Optional fee heads are linked for the placement's session only. INSERT OR IGNORE skips a
        // repeated link instead of failing.
        foreach (int headId in optionalFeeHeadIds)
        {
            await connection.ExecuteAsync(
                "INSERT OR IGNORE INTO student_fee_heads (student_id, session_id, fee_head_id) VALUES (@id, @sessionId, @headId)",
                new { id, sessionId = placement.SessionId, headId }, transaction);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Create", "Student", id, $"Admission {student.AdmissionNo}: {student.Name}");
        transaction.Commit();
        return id;
    }

    public async Task UpdateAsync(UserContext user, Student student, Placement? placement, PhotoChange photo)
    {
        user.Demand(Permission.ManageStudents);
        await using var connection = await this.connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Status, left date and left reason are not in this UPDATE; SetStatusAsync and
        // MarkPassedOutAsync change them.
        await EnsureAdmissionNoFreeAsync(connection, transaction, student.AdmissionNo, student.Id);
        await connection.ExecuteAsync("""
            UPDATE students SET
                admission_no = @AdmissionNo, admission_date = @AdmissionDate, name = @Name, gender = @GenderText,
                date_of_birth = @DateOfBirth, father_name = @FatherName, mother_name = @MotherName,
                guardian_name = @GuardianName, mobile = @Mobile, alt_mobile = @AltMobile, email = @Email,
                address = @Address, city = @City, state = @State, pincode = @Pincode, category = @Category,
                religion = @Religion, blood_group = @BloodGroup, aadhaar = @Aadhaar, previous_school = @PreviousSchool,
                documents = @Documents, notes = @Notes, updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE id = @Id
            """, Params(student), transaction);

        // A null placement leaves enrollments untouched. Otherwise the enrollment for that session
        // is replaced, including its roll number.
        if (placement != null)
        {
            await UpsertPlacementAsync(connection, transaction, student.Id, placement);
        }

        await SavePhotoAsync(connection, transaction, student.Id, photo);
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Update", "Student", student.Id, $"{student.AdmissionNo}: {student.Name}");
        transaction.Commit();
    }

    public async Task SetStatusAsync(UserContext user, int id, StudentStatus status, DateOnly? date, string? reason)
    {
        user.Demand(Permission.ManageStudents);
        await using var connection = await this.connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        // Returning a student to Active clears left_date to null and left_reason to "". Other
        // statuses store the given date, which may be null, and the trimmed reason.
        await connection.ExecuteAsync("""
            UPDATE students SET status = @status, left_date = @date, left_reason = @reason,
                updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE id = @id
            """, new { id, status = status.ToString(), date = status == StudentStatus.Active ? (DateOnly?)null : date, reason = status == StudentStatus.Active ? "" : (reason ?? "").Trim() }, transaction);
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "StatusChange", "Student", id, $"Status set to {status}{(string.IsNullOrWhiteSpace(reason) ? "" : ": " + reason.Trim())}");
        transaction.Commit();
    }

    public async Task<int> ImportAsync(UserContext user, int sessionId, IReadOnlyList<ImportRow> rows)
    {
        user.Demand(Permission.ExcelTransfer);
        await using var connection = await this.connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        // Rows are inserted one by one within one transaction. Earlier rows are visible to later
        // checks, so a blank number, a number already in use, or a repeat within the batch aborts
        // the whole import. The return value is simply the row count, because no row is skipped.
        foreach (var row in rows)
        {
            int id = await InsertAsync(connection, transaction, user, row.Student);
            await UpsertPlacementAsync(connection, transaction, id, new Placement(sessionId, row.ClassId, row.SectionId, row.RollNo));
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Import", "Student", null, $"Imported {rows.Count} students from Excel");
        transaction.Commit();
        return rows.Count;
    }

    public async Task<int> PromoteAsync(UserContext user, IReadOnlyCollection<int> studentIds, int toSessionId, int toClassId, int? toSectionId)
    {
        user.Demand(Permission.PromoteStudents);
        await using var connection = await this.connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        int count = 0;
        // Each id is upserted into the target session. A new enrollment gets no roll number, while
        // an existing one in that session moves to the new class and section with its roll number
        // cleared. count adds up the rows each statement affects.
        foreach (int id in studentIds)
        {
            count += await connection.ExecuteAsync("""
                INSERT INTO student_enrollments (student_id, session_id, class_id, section_id)
                VALUES (@id, @toSessionId, @toClassId, @toSectionId)
                ON CONFLICT (student_id, session_id) DO UPDATE SET class_id = excluded.class_id, section_id = excluded.section_id, roll_no = NULL
                """, new { id, toSessionId, toClassId, toSectionId }, transaction);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Promote", "Student", null, $"Promoted {count} students to class id {toClassId} in session id {toSessionId}");
        transaction.Commit();
        return count;
    }

    public async Task<int> MarkPassedOutAsync(UserContext user, IReadOnlyCollection<int> studentIds, DateOnly date)
    {
        user.Demand(Permission.PromoteStudents);
        await using var connection = await this.connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        int count = 0;
        // An id that matches no student affects no row and adds nothing to count. The status is
        // written as the fixed text 'PassedOut'.
        foreach (int id in studentIds)
        {
            count += await connection.ExecuteAsync("""
                UPDATE students SET status = 'PassedOut', left_date = @date, left_reason = 'Passed out',
                    updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                WHERE id = @id
                """, new { id, date }, transaction);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "PassOut", "Student", null, $"Marked {count} students as passed out");
        transaction.Commit();
        return count;
    }

    /// <summary>Assigns roll numbers 1..n to the active students of a class (and section), ordered by student name.</summary>
    public async Task<int> AssignRollNumbersAsync(UserContext user, int sessionId, int classId, int? sectionId)
    {
        user.Demand(Permission.ManageStudents);
        await using var connection = await this.connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        // With sectionId null, the whole class is numbered as one list across its sections. Only
        // Active students are selected, so others keep any roll number they had. Example: Asha,
        // bina and Chetan get 1, 2 and 3, because NOCASE ignores case when sorting.
        var enrollmentIds = (await connection.QueryAsync<int>("""
            SELECT e.id FROM student_enrollments e JOIN students s ON s.id = e.student_id
            WHERE e.session_id = @sessionId AND e.class_id = @classId
              AND (@sectionId IS NULL OR e.section_id = @sectionId) AND s.status = 'Active'
            ORDER BY s.name COLLATE NOCASE
            """, new { sessionId, classId, sectionId }, transaction)).AsList();
        for (int i = 0; i < enrollmentIds.Count; i++)
        {
            await connection.ExecuteAsync("UPDATE student_enrollments SET roll_no = @roll WHERE id = @id", new { roll = i + 1, id = enrollmentIds[i] }, transaction);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id, "RollNumbers", "Class", classId, $"Assigned roll numbers to {enrollmentIds.Count} students");
        transaction.Commit();
        return enrollmentIds.Count;
    }

    private static async Task<int> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, UserContext user, Student student)
    {
        // An exceptId of 0 means any existing row with the same admission number counts as a
        // clash.
        await EnsureAdmissionNoFreeAsync(connection, transaction, student.AdmissionNo, 0);
        var parameters = Params(student);
        // DynamicParameters lets CreatedBy be added to the shared parameter set. Unlike the
        // update, the insert also writes status and created_by.
        parameters.Add("CreatedBy", user.Id);
        return await connection.ExecuteScalarAsync<int>("""
            INSERT INTO students (admission_no, admission_date, name, gender, date_of_birth, father_name, mother_name,
                guardian_name, mobile, alt_mobile, email, address, city, state, pincode, category, religion, blood_group,
                aadhaar, previous_school, documents, notes, status, created_by)
            VALUES (@AdmissionNo, @AdmissionDate, @Name, @GenderText, @DateOfBirth, @FatherName, @MotherName,
                @GuardianName, @Mobile, @AltMobile, @Email, @Address, @City, @State, @Pincode, @Category, @Religion, @BloodGroup,
                @Aadhaar, @PreviousSchool, @Documents, @Notes, @StatusText, @CreatedBy)
            RETURNING id
            """, parameters, transaction);
    }

    private static DynamicParameters Params(Student s)
    {
        // Text fields are trimmed, while Category, Religion, BloodGroup and Documents pass through
        // unchanged. Aadhaar keeps only its digits, so "1234 5678-9012" becomes "123456789012".
        // Gender and status go in as enum member names under GenderText and StatusText.
        return new DynamicParameters(new
        {
            Id = s.Id,
            AdmissionNo = s.AdmissionNo.Trim(),
            AdmissionDate = s.AdmissionDate,
            Name = s.Name.Trim(),
            GenderText = s.Gender.ToString(),
            DateOfBirth = s.DateOfBirth,
            FatherName = s.FatherName.Trim(),
            MotherName = s.MotherName.Trim(),
            GuardianName = s.GuardianName.Trim(),
            Mobile = s.Mobile.Trim(),
            AltMobile = s.AltMobile.Trim(),
            Email = s.Email.Trim(),
            Address = s.Address.Trim(),
            City = s.City.Trim(),
            State = s.State.Trim(),
            Pincode = s.Pincode.Trim(),
            Category = s.Category,
            Religion = s.Religion,
            BloodGroup = s.BloodGroup,
            Aadhaar = new string(s.Aadhaar.Where(char.IsDigit).ToArray()),
            PreviousSchool = s.PreviousSchool.Trim(),
            Documents = s.Documents,
            Notes = s.Notes.Trim(),
            StatusText = s.Status.ToString(),
        });
    }

    private static async Task EnsureAdmissionNoFreeAsync(SqliteConnection connection, SqliteTransaction transaction, string admissionNo, int exceptId)
    {
        // A null, empty or whitespace number throws before any query runs. Otherwise the trimmed
        // number is compared against every row except exceptId.
        if (string.IsNullOrWhiteSpace(admissionNo))
        {
            throw new InvalidOperationException("Admission number is required.");
        }

        long count = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM students WHERE admission_no = @admissionNo AND id <> @exceptId",
            new { admissionNo = admissionNo.Trim(), exceptId }, transaction);
        if (count > 0)
        {
            throw new InvalidOperationException($"Admission number '{admissionNo.Trim()}' is already used by another student.");
        }
    }

    private static Task UpsertPlacementAsync(SqliteConnection connection, SqliteTransaction transaction, int studentId, Placement p)
    {
        // Unlike PromoteAsync, a conflict here overwrites roll_no with the given value, so a null
        // RollNo clears an existing roll number.
        return connection.ExecuteAsync("""
            INSERT INTO student_enrollments (student_id, session_id, class_id, section_id, roll_no)
            VALUES (@studentId, @SessionId, @ClassId, @SectionId, @RollNo)
            ON CONFLICT (student_id, session_id) DO UPDATE SET
                class_id = excluded.class_id, section_id = excluded.section_id, roll_no = excluded.roll_no
            """, new { studentId, p.SessionId, p.ClassId, p.SectionId, p.RollNo }, transaction);
    }

    private static async Task SavePhotoAsync(SqliteConnection connection, SqliteTransaction transaction, int studentId, PhotoChange change)
    {
        // Keep means no change at all. Otherwise a null photo deletes the row, and bytes insert or
        // replace the one photo row keyed by student_id.
        if (change.Keep)
        {
            return;
        }

        if (change.Photo == null)
        {
            await connection.ExecuteAsync("DELETE FROM student_photos WHERE student_id = @studentId", new { studentId }, transaction);
        }
        else
        {
            await connection.ExecuteAsync(
                "INSERT INTO student_photos (student_id, photo) VALUES (@studentId, @photo)\n" +
                "ON CONFLICT (student_id) DO UPDATE SET photo = excluded.photo",
                new { studentId, photo = change.Photo }, transaction);
        }
    }
}
