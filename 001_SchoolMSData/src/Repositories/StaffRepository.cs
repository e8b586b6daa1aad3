/*
 * Lists, numbers and saves staff records. Listing filters by active state and by a free-text
 * search over name, code, designation and mobile. Code suggestion scans existing EMP codes for the
 * next number. Saving validates the record, checks that the code is unique, inserts or updates by
 * Id, and writes an audit entry, all in one transaction.
 */
using System.Globalization;
using Dapper;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Students;
using SchoolMS.Core.Staff;

namespace SchoolMS.Data.Repositories;

public sealed class StaffRepository(SqliteConnectionFactory connectionFactory)
{
    /// <summary>
    /// The column list used by the listing SELECT; fields added to the staff table must be added
    /// here to be read.
    /// </summary>
    private const string Columns = """
        id, employee_code, name, designation, department, gender, mobile, email, join_date, date_of_birth,
        address, qualification, is_active, left_date
        """;

    public async Task<IReadOnlyList<StaffMember>> GetAllAsync(bool activeOnly = false, string? search = null)
    {
        await using var connection = await connectionFactory.OpenAsync();
        // A blank search becomes null, so the SQL's @search IS NULL branch skips text matching.
        // Otherwise the trimmed term is wrapped as %term% and matched as a substring of each
        // searched column.
        search = string.IsNullOrWhiteSpace(search) ? null : search.Trim();

        // activeOnly false returns every row. Ordering puts active staff first (is_active DESC)
        // and sorts names case-insensitively within each group.
        var staff = await connection.QueryAsync<StaffMember>(
            $"""
            SELECT {Columns} FROM staff
            WHERE (@activeOnly = 0 OR is_active = 1)
              AND (@search IS NULL OR name LIKE @like OR employee_code LIKE @like OR designation LIKE @like OR mobile LIKE @like)
            ORDER BY is_active DESC, name COLLATE NOCASE
            """,
            new { activeOnly, search, like = $"%{search}%" });
        return staff.AsList();
    }

    /// <summary>Continues the school's own numbering (EMP001, EMP002, …) so codes stay unique.</summary>
    public async Task<string> SuggestEmployeeCodeAsync()
    {
        await using var connection = await connectionFactory.OpenAsync();
        var existing = await connection.QueryAsync<string>("SELECT employee_code FROM staff WHERE employee_code LIKE 'EMP%'");
        // The text after "EMP" is parsed as a plain unsigned integer, with no sign or spaces
        // allowed, so codes like "EMP-7" or "EMP" alone count as 0. Example: EMP001 and EMP012
        // give 13, returned as "EMP013". The 000 format only pads to three digits, so 1000 becomes
        // "EMP1000".
        var next = existing
            .Select(c => long.TryParse(c[3..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;
        return $"EMP{next:000}";
    }

    public async Task<int> SaveAsync(UserContext user, StaffMember staff)
    {
        user.Demand(Permission.ManageStaff);
        if (string.IsNullOrWhiteSpace(staff.Name))
            throw new InvalidOperationException("Name is required.");
        if (string.IsNullOrWhiteSpace(staff.EmployeeCode))
            throw new InvalidOperationException("Employee code is required.");

        await using var connection = (Microsoft.Data.Sqlite.SqliteConnection)await connectionFactory.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        // The uniqueness check excludes the record's own Id, so re-saving a member with an
        // unchanged code passes. The comparison uses the trimmed code, matching what is stored.
        var duplicate = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM staff WHERE employee_code = @code AND id <> @Id",
            new { code = staff.EmployeeCode.Trim(), staff.Id }, transaction);
        if (duplicate > 0)
            throw new InvalidOperationException($"Employee code '{staff.EmployeeCode.Trim()}' is already used.");

        // All text fields are trimmed before storage, and gender is stored as its enum name.
        // LeftDate is forced to null for active staff. An inactive member without a left date gets
        // today's date.
        var args = new
        {
            staff.Id,
            Code = staff.EmployeeCode.Trim(),
            Name = staff.Name.Trim(),
            Designation = staff.Designation.Trim(),
            Department = staff.Department.Trim(),
            Gender = staff.Gender.ToString(),
            Mobile = staff.Mobile.Trim(),
            Email = staff.Email.Trim(),
            staff.JoinDate,
            staff.DateOfBirth,
            Address = staff.Address.Trim(),
            Qualification = staff.Qualification.Trim(),
            staff.IsActive,
            LeftDate = staff.IsActive ? null : (DateOnly?)(staff.LeftDate ?? DateOnly.FromDateTime(DateTime.Today)),
        };

        int id;
        // An Id of 0 means insert, and the new id comes from RETURNING. Any other Id updates that
        // row and refreshes updated_at.
        if (staff.Id == 0)
        {
            id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO staff (employee_code, name, designation, department, gender, mobile, email, join_date, date_of_birth,
                    address, qualification, is_active, left_date)
                VALUES (@Code, @Name, @Designation, @Department, @Gender, @Mobile, @Email, @JoinDate, @DateOfBirth,
                    @Address, @Qualification, @IsActive, @LeftDate)
                RETURNING id
                """, args, transaction);
        }
        else
        {
            id = staff.Id;
            await connection.ExecuteAsync(
                """
                UPDATE staff SET employee_code = @Code, name = @Name, designation = @Designation, department = @Department,
                    gender = @Gender, mobile = @Mobile, email = @Email, join_date = @JoinDate, date_of_birth = @DateOfBirth,
                    address = @Address, qualification = @Qualification, is_active = @IsActive, left_date = @LeftDate,
                    updated_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                WHERE id = @Id
                """, args, transaction);
        }

        // The audit summary reads like "EMP003: name (designation)", with ", left" added only for
        // inactive staff.
        await AuditRepository.WriteAsync(connection, transaction, user.Id,
            staff.Id == 0 ? "Create" : "Update", "Staff", id,
            $"{args.Code}: {args.Name} ({args.Designation}){(staff.IsActive ? "" : ", left")}");
        transaction.Commit();
        return id;
    }
}
