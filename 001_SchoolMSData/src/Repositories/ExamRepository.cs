/*
 * Stores and reads the exam data of a school: subjects and their order, the subjects each class
 * takes in a session, exams per session, paper limits, marks, the grade scale and result remarks,
 * all through Dapper on SQLite connections opened per call. Every write first demands a permission
 * from the UserContext, then runs its statements in one transaction, and most writes add an audit
 * row inside that same transaction before committing. An exception before Commit disposes the
 * transaction uncommitted, so partial writes are not kept. GetClassMarksAsync gathers subjects,
 * papers, students and marks into one ClassMarks grid for result views.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Exams;

namespace SchoolMS.Data.Repositories;

/// <summary>Exam setup (subjects, per-class subjects, exams), marks entry, grade scale and result remarks.</summary>
public sealed class ExamRepository
{
    /// <summary>
    /// Paper limits used whenever no exam_papers row exists for an exam, class and subject, both by
    /// GetPaperAsync and by GetClassMarksAsync.
    /// </summary>
    public static readonly Marks DefaultMax = Marks.FromDecimal(100);
    public static readonly Marks DefaultPass = Marks.FromDecimal(33);

    /// <summary>
    /// Each method opens its own connection from this factory and disposes it before returning, so
    /// no connection or transaction is shared between calls.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;

    public ExamRepository(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    // ---------------------------------------------------------------- subjects

    public async Task<IReadOnlyList<Subject>> GetSubjectsAsync(bool includeInactive = true)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        // The bool binds as an integer, so passing true makes the first test match every row and
        // false keeps only active subjects.
        var rows = await connection.QueryAsync<Subject>(
            """
            SELECT id, name, code, display_order, is_active FROM subjects
            WHERE @includeInactive = 1 OR is_active = 1 ORDER BY display_order, name
            """, new { includeInactive });
        return rows.AsList();
    }

    public async Task<int> SaveSubjectAsync(UserContext user, Subject subject)
    {
        user.Demand(Permission.ManageSessions);
        var name = subject.Name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Subject name is required.");

        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Excluding the subject's own id lets an update keep its name; a new subject has Id 0, so
        // every existing row with the same name counts as a clash.
        var duplicate = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM subjects WHERE name = @name AND id <> @Id",
            new { name, subject.Id }, transaction);
        if (duplicate > 0) throw new InvalidOperationException($"A subject named '{name}' already exists.");

        var id = subject.Id;
        if (id == 0)
        {
            // A new subject goes to the end of the list: with a highest display_order of 5 it gets
            // 6, and in an empty table COALESCE makes it 1. Updates leave display_order alone,
            // since MoveSubjectAsync owns it.
            id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO subjects (name, code, display_order, is_active)
                VALUES (@name, @code, (SELECT COALESCE(MAX(display_order), 0) + 1 FROM subjects), @IsActive) RETURNING id
                """, new { name, code = subject.Code.Trim(), subject.IsActive }, transaction);
        }
        else
        {
            await connection.ExecuteAsync(
                "UPDATE subjects SET name = @name, code = @code, is_active = @IsActive WHERE id = @Id",
                new { name, code = subject.Code.Trim(), subject.IsActive, subject.Id }, transaction);
        }

        // The action is chosen from the incoming Id, not the returned one, so an insert is logged
        // as Create with the new id.
        await AuditRepository.WriteAsync(connection, transaction, user.Id,
            subject.Id == 0 ? "Create" : "Update", "Subject", id, name);
        transaction.Commit();
        return id;
    }

    public async Task MoveSubjectAsync(UserContext user, int id, int direction)
    {
        user.Demand(Permission.ManageSessions);
        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        var ordered = (await connection.QueryAsync<int>("SELECT id FROM subjects ORDER BY display_order, name", null, transaction)).AsList();
        var index = ordered.IndexOf(id);
        // Only the sign of direction is used, so any negative value moves one place up and any
        // positive one moves one place down; zero keeps the subject where it is.
        var target = index + Math.Sign(direction);
        // If the id is unknown or the move would pass either end, the transaction is never
        // committed and nothing changes.
        if (index >= 0 && target >= 0 && target < ordered.Count)
        {
            (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
            // Every subject is renumbered 1..n after the swap, which also removes gaps or ties
            // left in display_order. Example: order [7, 3, 9], moving id 3 with direction -5 gives
            // index 1, target 0, list [3, 7, 9], stored as orders 1, 2, 3. No audit row is written
            // for a move.
            for (var i = 0; i < ordered.Count; i++)
            {
                await connection.ExecuteAsync("UPDATE subjects SET display_order = @o WHERE id = @id",
                    new { o = i + 1, id = ordered[i] }, transaction);
            }
            transaction.Commit();
        }
    }

    // ------------------------------------ subjects offered by a class (for one session)

    public async Task<IReadOnlyList<Subject>> GetClassSubjectsAsync(int sessionId, int classId)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        return await ClassSubjectsAsync(connection, sessionId, classId);
    }

    /// <summary>
    /// Takes an already open connection so GetClassMarksAsync can reuse it; inactive subjects are
    /// still returned if the class is linked to them.
    /// </summary>
    private static async Task<List<Subject>> ClassSubjectsAsync(SqliteConnection connection, int sessionId, int classId)
    {
        var rows = await connection.QueryAsync<Subject>(
            """
            SELECT s.id, s.name, s.code, s.display_order, s.is_active
            FROM class_subjects cs JOIN subjects s ON s.id = cs.subject_id
            WHERE cs.session_id = @sessionId AND cs.class_id = @classId
            ORDER BY s.display_order, s.name
            """, new { sessionId, classId });
        return rows.AsList();
    }

    /// <summary>
    /// Replaces, rather than merges, the subject list of each given class for the session: the same
    /// subjectIds are applied to every class. An empty subjectIds clears those classes.
    /// </summary>
    public async Task SaveClassSubjectsAsync(UserContext user, int sessionId, IEnumerable<int> classIds, IReadOnlyCollection<int> subjectIds)
    {
        user.Demand(Permission.ManageSessions);
        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        var count = 0;
        foreach (var classId in classIds)
        {
            // Deleting first makes the following inserts the class's complete set.
            await connection.ExecuteAsync("DELETE FROM class_subjects WHERE session_id = @sessionId AND class_id = @classId",
                new { sessionId, classId }, transaction);
            foreach (var subjectId in subjectIds)
            {
                await connection.ExecuteAsync(
                    "INSERT INTO class_subjects (session_id, class_id, subject_id) VALUES (@sessionId, @classId, @subjectId)",
                    new { sessionId, classId, subjectId }, transaction);
            }
            count++;
        }
        // The audit entity id is the session, and the count reflects how many classes were
        // enumerated, since classIds is only walked once.
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Update", "ClassSubjects", sessionId,
            $"{subjectIds.Count} subjects for {count} class(es)");
        transaction.Commit();
    }

    // ----------------------------------------------------------------- exams

    public async Task<IReadOnlyList<Exam>> GetExamsAsync(int sessionId)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        var rows = await connection.QueryAsync<Exam>(
            "SELECT id, session_id, name, display_order, start_date FROM exams WHERE session_id = @sessionId ORDER BY display_order, id",
            new { sessionId });
        return rows.AsList();
    }

    public async Task<int> SaveExamAsync(UserContext user, Exam exam)
    {
        user.Demand(Permission.ManageSessions);
        var name = exam.Name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Exam name is required.");

        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // Exam names must be unique only inside one session; the same name can exist in another
        // session.
        var duplicate = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM exams WHERE session_id = @SessionId AND name = @name AND id <> @Id",
            new { exam.SessionId, name, exam.Id }, transaction);
        if (duplicate > 0) throw new InvalidOperationException($"An exam named '{name}' already exists in this session.");

        var id = exam.Id;
        if (id == 0)
        {
            // The new exam is placed after the session's current last exam; an update changes only
            // name and start date, never the session or order.
            id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO exams (session_id, name, display_order, start_date)
                VALUES (@SessionId, @name, (SELECT COALESCE(MAX(display_order), 0) + 1 FROM exams WHERE session_id = @SessionId), @StartDate)
                RETURNING id
                """, new { exam.SessionId, name, exam.StartDate }, transaction);
        }
        else
        {
            await connection.ExecuteAsync("UPDATE exams SET name = @name, start_date = @StartDate WHERE id = @Id",
                new { name, exam.StartDate, exam.Id }, transaction);
        }

        await AuditRepository.WriteAsync(connection, transaction, user.Id,
            exam.Id == 0 ? "Create" : "Update", "Exam", id, name);
        transaction.Commit();
        return id;
    }

    public async Task DeleteExamAsync(UserContext user, int examId)
    {
        user.Demand(Permission.ManageSessions);
        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        // An exam with any stored mark is refused, whatever class or subject the marks belong to.
        var usedInMarks = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM marks WHERE exam_id = @examId", new { examId }, transaction);
        if (usedInMarks > 0) throw new InvalidOperationException("Marks have been entered for this exam, so it cannot be deleted.");

        await connection.ExecuteAsync("DELETE FROM exams WHERE id = @examId", new { examId }, transaction);
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Delete", "Exam", examId, "Exam deleted");
        transaction.Commit();
    }

    // ------------------------------------------------------- papers and marks entry

    public async Task<ExamPaper> GetPaperAsync(int examId, int classId, int subjectId)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        // Dapper maps the two columns by position into the tuple; the stored integers are the
        // Tenths values written by SaveMarksAsync and are passed back to the Marks constructor.
        var row = (await connection.QueryAsync<(long max_marks, long pass_marks)>(
            "SELECT max_marks, pass_marks FROM exam_papers WHERE exam_id = @examId AND class_id = @classId AND subject_id = @subjectId",
            new { examId, classId, subjectId })).AsList();
        // With no saved paper the defaults are returned, so a paper exists for display before any
        // marks are entered.
        return row.Count > 0
            ? new ExamPaper(examId, classId, subjectId, new Marks((int)row[0].max_marks), new Marks((int)row[0].pass_marks))
            : new ExamPaper(examId, classId, subjectId, DefaultMax, DefaultPass);
    }

    public async Task<IReadOnlyList<MarksSheetRow>> GetMarksSheetAsync(int examId, int sessionId, int classId, int? sectionId, int subjectId)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        // The LEFT JOIN on marks lists every active student enrolled in the class, with or without
        // a mark. has_entry separates a student with no marks row from one whose row holds no
        // marks because of absence; is_absent reads 0 when there is no row.
        var rows = await connection.QueryAsync<MarksSheetRow>(
            """
            SELECT e.id AS enrollment_id, s.admission_no, s.name, e.roll_no, m.marks, COALESCE(m.is_absent, 0) AS is_absent,
                   m.exam_id IS NOT NULL AS has_entry
            FROM student_enrollments e
            JOIN students s ON s.id = e.student_id
            LEFT JOIN sections sec ON sec.id = e.section_id
            LEFT JOIN marks m ON m.enrollment_id = e.id AND m.exam_id = @examId AND m.subject_id = @subjectId
            WHERE e.session_id = @sessionId AND e.class_id = @classId AND (@sectionId IS NULL OR e.section_id = @sectionId)
              AND s.status = 'Active'
            ORDER BY sec.name, e.roll_no IS NULL, e.roll_no, s.name COLLATE NOCASE
            """, new { examId, sessionId, classId, sectionId, subjectId });
        return rows.AsList();
    }

    public async Task SaveMarksAsync(UserContext user, ExamPaper paper, IReadOnlyCollection<MarksSheetEntry> entries)
    {
        user.Demand(Permission.EnterMarks);
        // Both checks run before a connection is opened, so invalid input writes nothing, not even
        // the paper limits.
        if (paper.PassMarks > paper.MaxMarks) throw new InvalidOperationException("Pass marks cannot be more than maximum marks.");
        var overMax = entries.FirstOrDefault(e => e.Obtained is { } m && m > paper.MaxMarks);
        if (overMax is not null) throw new InvalidOperationException($"Some marks are more than the maximum of {paper.MaxMarks}.");

        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // The paper's limits are upserted on every save, so the most recent save sets max and pass
        // for that exam, class and subject.
        await connection.ExecuteAsync(
            """
            INSERT INTO exam_papers (exam_id, class_id, subject_id, max_marks, pass_marks) VALUES (@ExamId, @ClassId, @SubjectId, @max, @pass)
            ON CONFLICT (exam_id, class_id, subject_id) DO UPDATE SET max_marks = excluded.max_marks, pass_marks = excluded.pass_marks
            """, new { paper.ExamId, paper.ClassId, paper.SubjectId, max = paper.MaxMarks.Tenths, pass = paper.PassMarks.Tenths }, transaction);

        foreach (var entry in entries)
        {
            // An absent entry stores null marks even if a score was also given.
            var parameters = new
            {
                paper.ExamId,
                entry.EnrollmentId,
                paper.SubjectId,
                marks = entry.IsAbsent ? null : entry.Obtained?.Tenths,
                entry.IsAbsent,
                userId = user.Id
            };
            // An entry with no score and not absent means the cell was cleared, so any stored row
            // for it is deleted instead of saved.
            if (entry.Obtained is null && !entry.IsAbsent)
            {
                await connection.ExecuteAsync(
                    "DELETE FROM marks WHERE exam_id = @ExamId AND enrollment_id = @EnrollmentId AND subject_id = @SubjectId",
                    parameters, transaction);
                continue;
            }
            // Re-saving an existing mark overwrites the score, absence and entering user and
            // resets entered_at to the current UTC time with fractional seconds.
            await connection.ExecuteAsync(
                """
                INSERT INTO marks (exam_id, enrollment_id, subject_id, marks, is_absent, entered_by)
                VALUES (@ExamId, @EnrollmentId, @SubjectId, @marks, @IsAbsent, @userId)
                ON CONFLICT (exam_id, enrollment_id, subject_id) DO UPDATE SET marks = excluded.marks, is_absent = excluded.is_absent,
                    entered_by = excluded.entered_by, entered_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                """, parameters, transaction);
        }

        // The count covers only entries that were written. Example: entries 45, absent and blank
        // give 2, and the blank one's row is deleted.
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Enter", "Marks", paper.ExamId,
            $"Exam {paper.ExamId}, class {paper.ClassId}, subject {paper.SubjectId}: {entries.Count(e => e.Obtained is not null || e.IsAbsent)} entries");
        transaction.Commit();
    }

    // ----------------------------------------------------------------- class wall

    public async Task<ClassMarks> GetClassMarksAsync(int sessionId, int classId, int? sectionId, IReadOnlyList<Exam> exams)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        // The class's subject list for the session decides which subjects appear in the grid.
        var subjects = await ClassSubjectsAsync(connection, sessionId, classId);

        var examIds = exams.Select(e => e.Id).ToArray();
        var paperRows = await connection.QueryAsync<(long exam_id, long subject_id, long max_marks, long pass_marks)>(
            "SELECT exam_id, subject_id, max_marks, pass_marks FROM exam_papers WHERE class_id = @classId AND exam_id IN @examIds",
            new { classId, examIds });
        // Keys are (exam, subject); the query filters on the class, so each key appears once per
        // saved paper.
        var papers = paperRows.ToDictionary(
            r => ((int)r.exam_id, (int)r.subject_id),
            r => (Max: new Marks((int)r.max_marks), Pass: new Marks((int)r.pass_marks)));

        // One ExamPaper is made for each exam and subject pair, with defaults where none is saved.
        // Example: 2 exams and 3 subjects give 6 papers. Saved papers for subjects no longer
        // linked to the class are left out.
        var paperIndex = new Dictionary<(int, int), ExamPaper>();
        foreach (var exam in exams)
        foreach (var subject in subjects)
        {
            var (max, pass) = papers.TryGetValue((exam.Id, subject.Id), out var mp) ? mp : (DefaultMax, DefaultPass);
            paperIndex[(exam.Id, subject.Id)] = new ExamPaper(exam.Id, classId, subject.Id, max, pass);
        }

        var studentRows = await connection.QueryAsync<StudentRow>(
            """
            SELECT e.id AS enrollment_id, s.id AS student_id, s.name, s.admission_no, e.roll_no
            FROM student_enrollments e JOIN students s ON s.id = e.student_id
            LEFT JOIN sections sec ON sec.id = e.section_id
            WHERE e.session_id = @sessionId AND e.class_id = @classId AND (@sectionId IS NULL OR e.section_id = @sectionId)
              AND s.status = 'Active'
            ORDER BY sec.name, e.roll_no IS NULL, e.roll_no, s.name COLLATE NOCASE
            """, new { sessionId, classId, sectionId });
        // StudentRow rows are turned into ResultStudent values in the order of the query.
        var students = studentRows.Select(r => new ResultStudent(r.EnrollmentId, r.StudentId, r.Name, r.AdmissionNo, r.RollNo)).ToList();

        // Marks are fetched for the whole class and session without the section or student status
        // filters, so Entries may hold keys for students missing from Students.
        var markRows = await connection.QueryAsync<(long enrollment_id, long exam_id, long subject_id, long? marks, long is_absent)>(
            """
            SELECT m.enrollment_id, m.exam_id, m.subject_id, m.marks, m.is_absent
            FROM marks m JOIN student_enrollments e ON e.id = m.enrollment_id
            WHERE e.session_id = @sessionId AND e.class_id = @classId AND m.exam_id IN @examIds
            """, new { sessionId, classId, examIds });
        // Each key is (enrollment, exam, subject), matching the marks conflict target, so keys are
        // unique. A null stored mark becomes a null score, and any nonzero is_absent counts as
        // absent.
        var entries = markRows.ToDictionary(
            r => ((int)r.enrollment_id, (int)r.exam_id, (int)r.subject_id),
            r => new MarkEntry(r.marks is { } m ? new Marks((int)m) : null, r.is_absent != 0));

        return new ClassMarks { Exams = exams, Subjects = subjects, Papers = paperIndex, Students = students, Entries = entries };
    }

    // ------------------------------------------------------------ grades + remarks

    public async Task<GradeScale> GetGradeScaleAsync()
    {
        await using var connection = await _connectionFactory.OpenAsync();
        var rows = (await connection.QueryAsync<(double min_percent, string grade, string remark)>(
            "SELECT min_percent, grade, remark FROM grade_bands")).AsList();
        // min_percent is read as a SQLite REAL and converted to decimal for the GradeBand.
        var bands = rows.Select(b => new GradeBand((decimal)b.min_percent, b.grade, b.remark)).ToList();
        // With no saved bands the built-in GradeScale.Cbse is used, so a scale always exists.
        return bands.Count == 0 ? GradeScale.Cbse : new GradeScale(bands);
    }

    public async Task SaveGradeScaleAsync(UserContext user, IReadOnlyList<GradeBand> bands)
    {
        user.Demand(Permission.ManageSessions);
        // At least one band must start at 0% or lower. Example: bands starting at 10 and 50 are
        // rejected because all exceed 0.
        if (bands.Count == 0 || bands.All(b => b.MinPercent > 0))
            throw new InvalidOperationException("The grade scale needs a band starting at 0%.");
        // Starting percentages must be distinct: 0, 33 and 33 give two distinct values for three
        // bands and are rejected.
        if (bands.Select(b => b.MinPercent).Distinct().Count() != bands.Count)
            throw new InvalidOperationException("Two grades cannot start at the same percentage.");

        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        // The saved bands replace the whole table, so a removed band disappears.
        await connection.ExecuteAsync("DELETE FROM grade_bands", null, transaction);
        foreach (var band in bands)
        {
            await connection.ExecuteAsync(
                "INSERT INTO grade_bands (min_percent, grade, remark) VALUES (@min, @Grade, @Remark)",
                new { min = (double)band.MinPercent, Grade = band.Grade.Trim(), Remark = band.Remark.Trim() }, transaction);
        }
        // The grade scale is not tied to one entity, so the audit entity id is null.
        await AuditRepository.WriteAsync(connection, transaction, user.Id, "Update", "GradeScale", null,
            $"{bands.Count} grade bands");
        transaction.Commit();
    }

    public async Task<IReadOnlyDictionary<int, string>> GetRemarksAsync(IEnumerable<int> enrollmentIds)
    {
        await using var connection = await _connectionFactory.OpenAsync();
        // Dapper expands the array into the IN list. Enrollments without a saved remark are
        // missing from the result rather than mapped to an empty string.
        var rows = await connection.QueryAsync<(long enrollment_id, string remarks)>(
            "SELECT enrollment_id, remarks FROM result_remarks WHERE enrollment_id IN @ids",
            new { ids = enrollmentIds.ToArray() });
        return rows.ToDictionary(r => (int)r.enrollment_id, r => r.remarks);
    }

    public async Task SaveRemarksAsync(UserContext user, IReadOnlyDictionary<int, string> remarks)
    {
        user.Demand(Permission.EnterMarks);
        await using var connection = await _connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        // Each remark is upserted after trimming; an empty text is stored as an empty remark, not
        // deleted. No audit row is written here.
        foreach (var (enrollmentId, text) in remarks)
        {
            await connection.ExecuteAsync(
                """
                INSERT INTO result_remarks (enrollment_id, remarks) VALUES (@id, @text)
                ON CONFLICT (enrollment_id) DO UPDATE SET remarks = excluded.remarks
                """, new { id = enrollmentId, text = text.Trim() }, transaction);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Receives the student query rows in GetClassMarksAsync before they become ResultStudent
    /// values; RollNo is nullable because roll numbers may be unset.
    /// </summary>
    private sealed class StudentRow
    {
        public int EnrollmentId { get; set; }
        public int StudentId { get; set; }
        public string Name { get; set; } = "";
        public string AdmissionNo { get; set; } = "";
        public int? RollNo { get; set; }
    }
}
