/*
 * Stores and reads payroll data in SQLite through Dapper: salary components, each staff member's
 * salary structure and pay details, salary advances, and monthly payroll runs with one slip per
 * paid staff member. Every writing method first demands the ManagePayroll permission and does its
 * work inside one transaction on a freshly opened connection. Most of them also write an audit
 * entry on that same transaction before committing. The private overloads that take a connection
 * and an optional transaction let run building read components, structures, pay details and
 * advances inside its own transaction. A run is created as a draft with calculated slips, and its
 * slips can be edited while it is a draft. Finalizing fixes the slips and makes their advance
 * recoveries count against outstanding advances until the run is reopened.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using SchoolMS.Core;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Payroll;
using SchoolMS.Core.Staff;

namespace SchoolMS.Data.Repositories;

/// <summary>
/// Opens a new connection from the factory for each public call and holds nothing else between
/// calls.
/// </summary>
public sealed class PayrollRepository(SqliteConnectionFactory connectionFactory)
{
    /// <summary>
    /// One options instance with default settings is shared by every serialize and deserialize
    /// call, so slip JSON is written and read the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    /// <summary>
    /// Common slip projection: each slip is joined to its run, so month, days in month and paid
    /// date come from the run, and callers append their own WHERE and ORDER BY.
    /// </summary>
    private const string SlipSelect = """
        SELECT p.id, p.run_id, p.staff_id, r.month, r.days_in_month, r.paid_on, p.lop_tenths, p.suggested_lop_tenths, p.other_earnings,
               p.other_deductions, p.advance_recovery, p.gross, p.total_deductions, p.net, p.structure, p.earnings, p.deductions, p.staff, p.remarks
        FROM payroll_slips p JOIN payroll_runs r ON r.id = p.run_id
        """;

    // -------------------------------------------------------------------- Components
    public async Task<IReadOnlyList<SalaryComponent>> GetComponentsAsync()
    {
        await using var connection = await connectionFactory.OpenAsync();
        return await GetComponentsAsync(connection, null);
    }

    private static async Task<IReadOnlyList<SalaryComponent>> GetComponentsAsync(SqliteConnection connection, SqliteTransaction? tx)
    {
        // Earnings sort before any other kind, then by display_order and finally by name, so
        // structures and slips list their lines in a stable order.
        const string sql = """
            SELECT id, name, kind, calc, cap, is_basic, display_order, is_active FROM salary_components
            ORDER BY CASE kind WHEN 'Earning' THEN 0 ELSE 1 END, display_order, name
            """;
        var rows = await connection.QueryAsync<ComponentRow>(sql, transaction: tx);
        return rows.Select(r => r.ToComponent()).ToList();
    }

    public async Task<int> SaveComponentAsync(UserContext user, SalaryComponent component)
    {
        user.Demand(Permission.ManagePayroll);
        // The trimmed name is what gets checked, stored and audited.
        var name = component.Name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Component name is required.");
        if (component.Kind == ComponentKind.Earning && component.Calc == ComponentCalc.PercentOfGross)
            throw new InvalidOperationException("An earning cannot be a percentage of gross. Use a percentage of basic or a fixed amount.");

        await using var connection = await connectionFactory.OpenAsync();
        await using var tx = connection.BeginTransaction();

        // Uniqueness is checked inside the transaction; a new component has Id 0, so the id <> @Id
        // clause excludes no existing row.
        if (await connection.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM salary_components WHERE name = @name AND id <> @Id", new { name, component.Id }, tx) > 0)
            throw new InvalidOperationException($"A component named '{name}' already exists.");

        var args = new
        {
            component.Id,
            name,
            kind = component.Kind.ToString(),
            calc = component.Calc.ToString(),
            cap = component.Cap?.Paise,
            component.IsActive,
        };

        int id;
        // Id 0 means a new component: it goes last in display order (MAX + 1, or 1 on an empty
        // table), and this insert never marks it as basic.
        if (component.Id == 0)
        {
            id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO salary_components (name, kind, calc, cap, display_order, is_active)
                VALUES (@name, @kind, @calc, @cap, (SELECT COALESCE(MAX(display_order), 0) + 1 FROM salary_components), @IsActive)
                RETURNING id
                """, args, tx);
        }
        else
        {
            // Basic is the anchor the percentage components hang off, so it must stay an active, fixed earning.
            var isBasic = await connection.ExecuteScalarAsync<bool>("SELECT is_basic FROM salary_components WHERE id = @Id", args, tx);
            // is_basic is read from the stored row, not from the incoming component, and the
            // update below never writes is_basic, so the flag cannot be changed through this
            // method.
            if (isBasic && (component.Kind != ComponentKind.Earning || component.Calc != ComponentCalc.Fixed || !component.IsActive))
                throw new InvalidOperationException("Basic must stay an active, fixed earning.");

            await connection.ExecuteAsync(
                "UPDATE salary_components SET name = @name, kind = @kind, calc = @calc, cap = @cap, is_active = @IsActive WHERE id = @Id",
                args, tx);
            id = component.Id;
        }

        // The audit action follows the incoming Id, so inserts read Create and edits read Update,
        // each with the resulting id.
        await AuditRepository.WriteAsync(connection, tx, user.Id, component.Id == 0 ? "Create" : "Update", "SalaryComponent", id, name);
        tx.Commit();
        return id;
    }

    // -------------------------------------------------------------------- Per-staff structure
    public async Task<IReadOnlyList<StructureLine>> GetStructureAsync(int staffId)
    {
        await using var connection = await connectionFactory.OpenAsync();
        return await GetStructureAsync(connection, null, staffId);
    }

    private static async Task<IReadOnlyList<StructureLine>> GetStructureAsync(SqliteConnection connection, SqliteTransaction? tx, int staffId)
    {
        // Maps component id to this staff member's stored value; a component with no row reads as
        // 0 below.
        var values = (await connection.QueryAsync<(long ComponentId, long Value)>(
            "SELECT component_id, value FROM staff_salary WHERE staff_id = @staffId", new { staffId }, tx))
            .ToDictionary(v => (int)v.ComponentId, v => v.Value);
        // Components arrive already ordered by GetComponentsAsync, and the returned lines keep
        // that order.
        var components = await GetComponentsAsync(connection, tx);
        // Only components the school uses now, plus any legacy one this staff still carries a value for.
        return components.Where(c => c.IsActive || values.GetValueOrDefault(c.Id) > 0)
            .Select(c => new StructureLine(c.Id, c.Name, c.Kind, c.Calc, c.Cap, c.IsBasic, values.GetValueOrDefault(c.Id))).ToList();
    }

    public async Task<PayDetails> GetPayDetailsAsync(int staffId)
    {
        await using var connection = await connectionFactory.OpenAsync();
        return await GetPayDetailsAsync(connection, null, staffId);
    }

    private static async Task<PayDetails> GetPayDetailsAsync(SqliteConnection connection, SqliteTransaction? tx, int staffId)
    {
        var row = await connection.QuerySingleOrDefaultAsync<PayDetailsRow>(
            """SELECT payment_mode, bank_name, bank_account, ifsc, pan, uan FROM staff_pay_details WHERE staff_id = @staffId""",
            new { staffId }, tx);
        // Without a stored row the staff member gets a default PayDetails; a stored payment_mode
        // that names no SalaryPaymentMode member makes Enum.Parse throw.
        return row is null
            ? new PayDetails()
            : new PayDetails { PaymentMode = Enum.Parse<SalaryPaymentMode>(row.PaymentMode), BankName = row.BankName,
                BankAccount = row.BankAccount, Ifsc = row.Ifsc, Pan = row.Pan, Uan = row.Uan };
    }

    public async Task SaveStructureAsync(UserContext user, int staffId, IReadOnlyDictionary<int, long> values, PayDetails pay)
    {
        user.Demand(Permission.ManagePayroll);
        // All validation runs before the write connection is opened, so a rejected save leaves
        // nothing half written.
        if (values.Values.Any(v => v < 0)) throw new InvalidOperationException("Amounts and percentages cannot be negative.");

        // Components are read through the public overload on a separate connection. Percentage
        // values are held in hundredths of a percent, so 10000 is 100% and 12.5% is 1250. Ids that
        // match no component skip this check.
        var components = (await GetComponentsAsync()).ToDictionary(c => c.Id);
        foreach (var (componentId, value) in values)
            if (components.TryGetValue(componentId, out var c) && c.IsPercent && value > 10000)
                throw new InvalidOperationException($"{c.Name}: a percentage cannot be more than 100.");

        // IFSC and PAN are trimmed and upper-cased before matching and are stored in that form;
        // empty values are allowed. IFSC needs four letters, a zero and six letters or digits; PAN
        // needs five letters, four digits and a letter.
        var ifsc = pay.Ifsc.Trim().ToUpperInvariant();
        if (ifsc.Length > 0 && !Regex.IsMatch(ifsc, "^[A-Z]{4}0[A-Z0-9]{6}$"))
            throw new InvalidOperationException("IFSC should look like SBIN0001234 (11 characters).");
        var pan = pay.Pan.Trim().ToUpperInvariant();
        if (pan.Length > 0 && !Regex.IsMatch(pan, "^[A-Z]{5}[0-9]{4}[A-Z]$"))
            throw new InvalidOperationException("PAN should look like ABCDE1234F.");

        await using var connection = await connectionFactory.OpenAsync();
        await using var tx = connection.BeginTransaction();

        // The whole structure is replaced: old rows are deleted and only positive values are
        // inserted back, so sending 0 for a component removes it.
        await connection.ExecuteAsync("DELETE FROM staff_salary WHERE staff_id = @staffId", new { staffId }, tx);
        foreach (var (componentId, value) in values)
        {
            if (value <= 0) continue;
            await connection.ExecuteAsync("INSERT INTO staff_salary (staff_id, component_id, value) VALUES (@staffId, @componentId, @value)",
                new { staffId, componentId, value }, tx);
        }

        // Upsert keyed on staff_id: the first save inserts and later saves overwrite every
        // pay-detail column.
        await connection.ExecuteAsync(
            """
            INSERT INTO staff_pay_details (staff_id, payment_mode, bank_name, bank_account, ifsc, pan, uan)
            VALUES (@staffId, @mode, @bank, @account, @ifsc, @pan, @uan)
            ON CONFLICT (staff_id) DO UPDATE SET payment_mode = excluded.payment_mode, bank_name = excluded.bank_name,
                bank_account = excluded.bank_account, ifsc = excluded.ifsc, pan = excluded.pan, uan = excluded.uan
            """,
            new { staffId, mode = pay.PaymentMode.ToString(), bank = pay.BankName.Trim(), account = pay.BankAccount.Trim(),
                  ifsc, pan, uan = pay.Uan.Trim() }, tx);

        await AuditRepository.WriteAsync(connection, tx, user.Id, "Update", "SalaryStructure", staffId, "Salary structure and pay details saved");
        tx.Commit();
    }

    /// <summary>
    /// Produces one row per given staff member in input order, running one structure query for each
    /// on a shared connection.
    /// </summary>
    public async Task<IReadOnlyList<StaffPayOverview>> GetOverviewAsync(IEnumerable<StaffMember> staff)
    {
        await using var connection = await connectionFactory.OpenAsync();
        var result = new List<StaffPayOverview>();
        foreach (var s in staff)
        {
            var structure = await GetStructureAsync(connection, null, s.Id);
            var basic = structure.FirstOrDefault(l => l.IsBasic)?.Amount ?? Money.Zero;
            // Staff without a positive basic get a row with only Staff set, and no calculation is
            // attempted.
            if (basic.Paise == 0) { result.Add(new StaffPayOverview { Staff = s }); continue; }
            // Uses a nominal 30-day month with no loss of pay, recovery or one-off amounts, so the
            // figures show the structure's full monthly pay rather than any run's slip.
            var calc = PayrollCalculator.Calculate(new SlipInput { Structure = structure, DaysInMonth = 30 });
            result.Add(new StaffPayOverview { Staff = s, Basic = basic, Gross = calc.Gross, Net = calc.Net });
        }
        return result;
    }

    // -------------------------------------------------------------------- Advances
    public async Task<IReadOnlyList<StaffAdvance>> GetAdvancesAsync(int? staffId = null)
    {
        await using var connection = await connectionFactory.OpenAsync();
        return await GetAdvancesAsync(connection, null, staffId);
    }

    private static async Task<IReadOnlyList<StaffAdvance>> GetAdvancesAsync(SqliteConnection connection, SqliteTransaction? tx, int? staffId)
    {
        // Ordered by staff, date given and id; the loop below depends on this order to apply
        // recoveries to the oldest advance first.
        var rows = await connection.QueryAsync<AdvanceRow>(
            """
            SELECT a.id, a.staff_id, s.name AS staff_name, a.given_on, a.amount, a.monthly_recovery, a.remarks
            FROM staff_advances a JOIN staff s ON s.id = a.staff_id
            WHERE @staffId IS NULL OR a.staff_id = @staffId
            ORDER BY a.staff_id, a.given_on, a.id
            """, new { staffId }, tx);

        // Only finalized runs count as recovered, so draft slips and reopened runs do not reduce
        // what is outstanding.
        var recovered = (await connection.QueryAsync<(long StaffId, long Sum)>(
            """
            SELECT p.staff_id, SUM(p.advance_recovery) FROM payroll_slips p JOIN payroll_runs r ON r.id = p.run_id
            WHERE r.status = 'Finalized' AND (@staffId IS NULL OR p.staff_id = @staffId)
            GROUP BY p.staff_id
            """, new { staffId }, tx))
            .ToDictionary(r => (int)r.StaffId, r => r.Sum);

        var result = new List<StaffAdvance>();
        foreach (var r in rows)
        {
            // Spreads each staff member's recovered total over their advances oldest first,
            // carrying the rest forward. Example: advances of 5000 and 3000 with 6000 recovered
            // give 5000 to the first, leaving 1000 for the second.
            var already = recovered.GetValueOrDefault(r.StaffId);
            var applied = Math.Min(already, r.Amount);
            // The dictionary is updated in place so the next advance of the same staff member sees
            // only what is left.
            recovered[r.StaffId] = already - applied;
            result.Add(new StaffAdvance
            {
                Id = r.Id,
                StaffId = r.StaffId,
                StaffName = r.StaffName,
                GivenOn = r.GivenOn,
                Amount = new Money(r.Amount),
                MonthlyRecovery = new Money(r.MonthlyRecovery),
                Remarks = r.Remarks,
                Recovered = new Money(applied),
            });
        }
        return result;
    }

    public async Task<int> AddAdvanceAsync(UserContext user, int staffId, DateOnly givenOn, Money amount, Money monthlyRecovery, string remarks)
    {
        user.Demand(Permission.ManagePayroll);
        // Both amounts must be positive and the monthly recovery no more than the advance, so
        // recovery takes at least one month.
        if (amount.Paise <= 0 || monthlyRecovery.Paise <= 0) throw new InvalidOperationException("Enter the advance amount and the monthly recovery.");
        if (monthlyRecovery > amount) throw new InvalidOperationException("The monthly recovery cannot be more than the advance.");

        await using var connection = await connectionFactory.OpenAsync();
        await using var tx = connection.BeginTransaction();
        // Amounts are stored in paise, remarks are trimmed, and the creating user is recorded.
        var id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO staff_advances (staff_id, given_on, amount, monthly_recovery, remarks, created_by)
            VALUES (@staffId, @givenOn, @amount, @monthly, @remarks, @userId) RETURNING id
            """, new { staffId, givenOn, amount = amount.Paise, monthly = monthlyRecovery.Paise, remarks = remarks.Trim(), userId = user.Id }, tx);
        await AuditRepository.WriteAsync(connection, tx, user.Id, "Create", "StaffAdvance", id, $"Advance {amount} to staff {staffId}, {monthlyRecovery}/month");
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Suggests one month's recovery from the advances that are not cleared: the first of them, in
    /// the order given, sets the monthly amount, and the total outstanding caps it. Example: a
    /// first monthly recovery of 1000 with 600 outstanding overall suggests 600. With no pending
    /// advances the suggestion is zero.
    /// </summary>
    private static Money SuggestRecovery(IEnumerable<StaffAdvance> advances)
    {
        var pending = advances.Where(a => !a.IsCleared).ToList();
        if (pending.Count == 0) return Money.Zero;
        var outstanding = pending.Aggregate(Money.Zero, (s, a) => s + a.Outstanding);
        var suggested = pending[0].MonthlyRecovery; // if there are several advances, start with the first
        return suggested < outstanding ? suggested : outstanding;
    }

    // -------------------------------------------------------------------- Runs
    public async Task<IReadOnlyList<PayrollRun>> GetRunsAsync()
    {
        await using var connection = await connectionFactory.OpenAsync();
        var rows = await connection.QueryAsync<RunRow>(
            "SELECT id, month, days_in_month, status, paid_on FROM payroll_runs ORDER BY month DESC");
        return rows.Select(r => r.ToRun()).ToList();
    }

    public async Task<PayrollRun?> GetRunAsync(string month)
    {
        await using var connection = await connectionFactory.OpenAsync();
        var row = await connection.QuerySingleOrDefaultAsync<RunRow>(
            "SELECT id, month, days_in_month, status, paid_on FROM payroll_runs WHERE month = @month", new { month });
        return row?.ToRun();
    }

    public async Task<PayrollRun> CreateRunAsync(UserContext user, int year, int month)
    {
        user.Demand(Permission.ManagePayroll);
        // The key identifies the run, first and last bound the attendance and service window, and
        // days is the calendar length of the month, 28 to 31.
        var key = PayMonth.Key(year, month);
        var first = new DateOnly(year, month, 1);
        var last = first.AddMonths(1).AddDays(-1);
        var days = DateTime.DaysInMonth(year, month);

        await using var connection = await connectionFactory.OpenAsync();
        await using var tx = connection.BeginTransaction();

        // Checked inside the transaction before anything is inserted, so this method creates at
        // most one run per month.
        if (await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM payroll_runs WHERE month = @key", new { key }, tx) > 0)
            throw new InvalidOperationException($"Payroll for {PayMonth.Display(key)} already exists.");

        // Selects staff in service for part of the month: joined by its last day and not left
        // before its first. An inactive member still qualifies only when a left date is recorded.
        var staffRows = await connection.QueryAsync<StaffMember>(
            """
            SELECT id, employee_code, name, designation, department, gender, mobile, email, join_date, date_of_birth,
                   address, qualification, is_active, left_date
            FROM staff
            WHERE join_date <= @last AND (left_date IS NULL OR left_date >= @first) AND (is_active = 1 OR left_date IS NOT NULL)
            ORDER BY name
            """, new { first, last }, tx);
        var staff = staffRows.ToList();

        // Attendance is counted once per staff member and status for the whole month, then looked
        // up per staff member in the loop.
        var attendance = (await connection.QueryAsync<(long StaffId, string Status, long N)>(
            "SELECT staff_id, status, COUNT(*) FROM staff_attendance WHERE date BETWEEN @first AND @last GROUP BY staff_id, status",
            new { first, last }, tx)).ToList();
        // Advances are read on this transaction and grouped by staff; a staff member with none
        // gets an empty group.
        var advances = (await GetAdvancesAsync(connection, tx, null)).ToLookup(a => a.StaffId);

        // The run row goes in before the slips so they can reference its id; if no slip is
        // created, the exception below leaves it uncommitted.
        var runId = await connection.ExecuteScalarAsync<int>(
            "INSERT INTO payroll_runs (month, days_in_month, created_by) VALUES (@key, @days, @userId) RETURNING id",
            new { key, days, userId = user.Id }, tx);

        var count = 0;
        foreach (var s in staff)
        {
            var structure = await GetStructureAsync(connection, tx, s.Id);
            // Staff whose basic value is missing or not positive get no slip and are not counted.
            if ((structure.FirstOrDefault(l => l.IsBasic)?.Value ?? 0) <= 0) continue; // no salary set, nothing to pay

            // Local helper that sums one attendance status for this staff member, giving 0 when
            // there are none.
            int Status(string status) => (int)attendance.Where(a => a.StaffId == s.Id && a.Status == status).Sum(a => a.N);

            // Days outside service in a joining or leaving month are unpaid in full.
            var lop = Math.Min(days, PayrollCalculator.LopFromAttendance(Status("Absent"), Status("HalfDay"))
                                     + PayrollCalculator.DaysOutsideService(year, month, s.JoinDate, s.LeftDate));
            // Only advances given on or before the month's last day count toward this month's
            // suggested recovery.
            var recovery = SuggestRecovery(advances[s.Id].Where(adv => adv.GivenOn <= last));

            // Name, code, designation, department, join date and pay details are serialized into
            // the slip, so later edits to staff records do not change it.
            var slipStaff = new SlipStaff(s.Name, s.EmployeeCode, s.Designation, s.Department, s.JoinDate, await GetPayDetailsAsync(connection, tx, s.Id));
            // lop was capped at days, so absences plus days outside service never exceed the
            // month.
            var calc = PayrollCalculator.Calculate(new SlipInput { Structure = structure, DaysInMonth = days, LopDays = lop, AdvanceRecovery = recovery });

            // A slip whose deductions exceed its earnings would block finalisation; clear the advance first and let the office decide whether to re-include it.
            if (calc.Net.Paise < 0 && recovery.Paise > 0)
            {
                // Only the advance recovery is dropped; a net that is still negative without it is
                // stored, and FinalizeAsync refuses the run until it is corrected.
                recovery = Money.Zero;
                calc = PayrollCalculator.Calculate(new SlipInput { Structure = structure, DaysInMonth = days, LopDays = lop });
            }

            // lop and suggested lop start equal, and UpdateSlipAsync later changes only
            // lop_tenths, so the suggestion is kept. Days are stored in tenths, so 2.5 becomes 25.
            // The structure is serialized as used, and later recalculations use this snapshot.
            await connection.ExecuteAsync(
                """
                INSERT INTO payroll_slips (run_id, staff_id, lop_tenths, suggested_lop_tenths, advance_recovery, gross, total_deductions, net,
                                           structure, earnings, deductions, staff)
                VALUES (@runId, @staffId, @lop, @lop, @recovery, @gross, @ded, @net, @structure, @earnings, @deductions, @staff)
                """,
                new
                {
                    runId, staffId = s.Id, lop = (int)(lop * 10), recovery = recovery.Paise, gross = calc.Gross.Paise,
                    ded = calc.TotalDeductions.Paise, net = calc.Net.Paise,
                    structure = JsonSerializer.Serialize(structure, Json),
                    earnings = JsonSerializer.Serialize(calc.Earnings, Json), deductions = JsonSerializer.Serialize(calc.Deductions, Json),
                    staff = JsonSerializer.Serialize(slipStaff, Json),
                }, tx);

            count++;
        }
        // Throwing here disposes the transaction uncommitted, so the empty run row is not kept.
        if (count == 0) throw new InvalidOperationException("No staff in service this month have a salary structure. Set salaries in Salary setup first.");

        await AuditRepository.WriteAsync(connection, tx, user.Id, "Create", "Payroll", runId, $"Draft payroll for {PayMonth.Display(key)}: {count} slips");
        tx.Commit();
        // Re-read by month key on a new connection after the commit, so the returned run is the
        // stored one.
        return (await GetRunAsync(key))!;
    }

    public async Task<IReadOnlyList<PayrollSlip>> GetSlipsAsync(int runId)
    {
        await using var connection = await connectionFactory.OpenAsync();
        var rows = await connection.QueryAsync<SlipRow>($"{SlipSelect} WHERE p.run_id = @runId", new { runId });
        // Sorted in memory by the staff name in each slip's snapshot, ignoring case.
        return rows.Select(r => r.ToSlip()).OrderBy(s => s.Staff.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<IReadOnlyList<PayrollSlip>> GetStaffSlipsAsync(int staffId)
    {
        await using var connection = await connectionFactory.OpenAsync();
        var rows = await connection.QueryAsync<SlipRow>(
            $"{SlipSelect} WHERE p.staff_id = @staffId AND r.status = 'Finalized' ORDER BY r.month DESC", new { staffId });
        return rows.Select(r => r.ToSlip()).ToList();
    }

    /// <summary>Changes LOP days and the one-off amounts on a draft slip, and recalculates it.</summary>
    public async Task<PayrollSlip> UpdateSlipAsync(UserContext user, int slipId, decimal lopDays, Money otherEarnings, Money otherDeductions, Money advanceRecovery, string remarks)
    {
        user.Demand(Permission.ManagePayroll);
        await using var connection = await connectionFactory.OpenAsync();
        await using var tx = connection.BeginTransaction();

        // The slip and its run's status are read inside the transaction before anything changes.
        var row = await connection.QuerySingleOrDefaultAsync<SlipRow>($"{SlipSelect} WHERE p.id = @slipId", new { slipId }, tx)
            ?? throw new InvalidOperationException("Slip not found.");
        var status = await connection.ExecuteScalarAsync<string>("SELECT status FROM payroll_runs WHERE id = @RunId", new { row.RunId }, tx);
        if (status == "Finalized") throw new InvalidOperationException("This payroll is finalized. Reopen it to make changes.");

        var slip = row.ToSlip();
        // LOP must be between 0 and the run's days and a whole number of half days: 2.5 passes
        // since 2.5 × 2 = 5, while 2.3 fails since 4.6 is not whole.
        if (lopDays < 0 || lopDays > slip.DaysInMonth || lopDays * 2 != Math.Floor(lopDays * 2))
            throw new InvalidOperationException($"{slip.Staff.Name}: loss-of-pay days must be between 0 and {slip.DaysInMonth}, in half days.");
        if (otherEarnings.Paise < 0 || otherDeductions.Paise < 0 || advanceRecovery.Paise < 0) throw new InvalidOperationException("Amounts cannot be negative.");

        // Outstanding counts only finalized recoveries, so this slip's current draft recovery is
        // not subtracted from it.
        var outstanding = (await GetAdvancesAsync(connection, tx, slip.StaffId))
            .Aggregate(Money.Zero, (s, a) => s + a.Outstanding);
        if (advanceRecovery > outstanding) throw new InvalidOperationException($"{slip.Staff.Name}: only {outstanding} of advance is outstanding.");

        // Recalculates from the structure snapshot stored on the slip, not from the staff member's
        // current structure.
        var calc = PayrollCalculator.Calculate(new SlipInput
        {
            Structure = slip.Structure, DaysInMonth = slip.DaysInMonth, LopDays = lopDays,
            OtherEarnings = otherEarnings, OtherDeductions = otherDeductions, AdvanceRecovery = advanceRecovery,
        });
        // Unlike run creation, a negative net is rejected outright here, so an edited slip never
        // stores one.
        if (calc.Net.Paise < 0) throw new InvalidOperationException($"{slip.Staff.Name}: deductions ({calc.TotalDeductions}) are more than the pay ({calc.Gross}).");

        // The suggested LOP and the structure and staff snapshots are left as they were.
        await connection.ExecuteAsync(
            """
            UPDATE payroll_slips SET lop_tenths = @lop, other_earnings = @oe, other_deductions = @od, advance_recovery = @adv,
                gross = @gross, total_deductions = @ded, net = @net, earnings = @earnings, deductions = @deductions, remarks = @remarks
            WHERE id = @slipId
            """,
            new
            {
                slipId, lop = (int)(lopDays * 10), oe = otherEarnings.Paise, od = otherDeductions.Paise, adv = advanceRecovery.Paise,
                gross = calc.Gross.Paise, ded = calc.TotalDeductions.Paise, net = calc.Net.Paise,
                earnings = JsonSerializer.Serialize(calc.Earnings, Json), deductions = JsonSerializer.Serialize(calc.Deductions, Json),
                remarks = remarks.Trim(),
            }, tx);
        tx.Commit();

        // Re-read after the commit, outside the transaction, so the returned slip reflects what
        // was stored.
        row = (await connection.QuerySingleAsync<SlipRow>($"{SlipSelect} WHERE p.id = @slipId", new { slipId }))!;
        return row.ToSlip();
    }

    public async Task FinalizeAsync(UserContext user, int runId, DateOnly paidOn)
    {
        user.Demand(Permission.ManagePayroll);
        await using var connection = await connectionFactory.OpenAsync();
        await using var tx = connection.BeginTransaction();

        // Checked within the transaction; a missing run or one already finalized is refused.
        var run = await connection.QuerySingleOrDefaultAsync<RunRow>("SELECT id, month, days_in_month, status, paid_on FROM payroll_runs WHERE id = @runId", new { runId }, tx)
            ?? throw new InvalidOperationException("Payroll not found.");
        if (run.Status == "Finalized") throw new InvalidOperationException("This payroll is already finalized.");

        // A negative net reaching this point would be a data bug; refuse rather than record nonsense.
        var negative = await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM payroll_slips WHERE run_id = @runId AND net < 0", new { runId }, tx);
        // A single slip with a negative net blocks the whole run.
        if (negative > 0) throw new InvalidOperationException("Some slips have deductions more than the pay. Correct them before finalizing.");

        // SQLite sets finalized_at to the current UTC time as ISO-8601 text with fractional
        // seconds. From now on this run's advance recoveries count in GetAdvancesAsync.
        await connection.ExecuteAsync(
            """
            UPDATE payroll_runs SET status = 'Finalized', paid_on = @paidOn, finalized_by = @userId,
                finalized_at = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE id = @runId
            """, new { runId, paidOn, userId = user.Id }, tx);

        // The net total is summed only for the audit text; COALESCE gives 0 for a run without
        // slips.
        var total = await connection.ExecuteScalarAsync<long>("SELECT COALESCE(SUM(net), 0) FROM payroll_slips WHERE run_id = @runId", new { runId }, tx);
        await AuditRepository.WriteAsync(connection, tx, user.Id, "Finalize", "Payroll", runId,
            $"{PayMonth.Display(run.Month)} finalized, paid on {paidOn:yyyy-MM-dd}, net {new Money(total)}");
        tx.Commit();
    }

    /// <summary>Reopening is audited with the office's stated reason.</summary>
    public async Task ReopenAsync(UserContext user, int runId, string reason)
    {
        user.Demand(Permission.ManagePayroll);
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Enter the reason for reopening.");

        await using var connection = await connectionFactory.OpenAsync();
        await using var tx = connection.BeginTransaction();
        // The status condition makes the update its own check: zero rows changed means the run
        // does not exist or is not finalized. Reopening clears the payment fields, and this run's
        // recoveries stop counting against advances.
        var changed = await connection.ExecuteAsync(
            """
            UPDATE payroll_runs SET status = 'Draft', paid_on = NULL, finalized_by = NULL, finalized_at = NULL
            WHERE id = @runId AND status = 'Finalized'
            """, new { runId }, tx);
        if (changed == 0) throw new InvalidOperationException("Only a finalized payroll can be reopened.");
        await AuditRepository.WriteAsync(connection, tx, user.Id, "Reopen", "Payroll", runId, reason.Trim());
        tx.Commit();
    }

    public async Task DeleteDraftAsync(UserContext user, int runId)
    {
        user.Demand(Permission.ManagePayroll);
        await using var connection = await connectionFactory.OpenAsync();
        await using var tx = connection.BeginTransaction();
        // ExecuteScalar yields null when no run has this id, and the ?? turns that into an error.
        var status = await connection.ExecuteScalarAsync<string>("SELECT status FROM payroll_runs WHERE id = @runId", new { runId }, tx)
            ?? throw new InvalidOperationException("Payroll not found.");
        if (status == "Finalized") throw new InvalidOperationException("A finalized payroll cannot be deleted.");
        // Slips are deleted before their run row, and both deletes share the transaction.
        await connection.ExecuteAsync("DELETE FROM payroll_slips WHERE run_id = @runId", new { runId }, tx);
        await connection.ExecuteAsync("DELETE FROM payroll_runs WHERE id = @runId", new { runId }, tx);
        await AuditRepository.WriteAsync(connection, tx, user.Id, "Delete", "Payroll", runId, "Draft payroll deleted");
        tx.Commit();
    }

    /// <summary>
    /// Dapper target for salary_components rows. Kind and calc text are parsed to enums, and
    /// Enum.Parse throws if a stored value names no member; a null cap stays null.
    /// </summary>
    private sealed class ComponentRow
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Calc { get; set; } = "";
        public long? Cap { get; set; }
        public bool IsBasic { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }

        public SalaryComponent ToComponent() => new()
        {
            Id = Id, Name = Name, Kind = Enum.Parse<ComponentKind>(Kind), Calc = Enum.Parse<ComponentCalc>(Calc),
            Cap = Cap is { } c ? new Money(c) : null, IsBasic = IsBasic, DisplayOrder = DisplayOrder, IsActive = IsActive,
        };
    }

    /// <summary>
    /// Each property starts with a default, with payment mode as bank transfer, before Dapper
    /// assigns the selected columns.
    /// </summary>
    private sealed class PayDetailsRow
    {
        public string PaymentMode { get; set; } = SalaryPaymentMode.BankTransfer.ToString();
        public string BankName { get; set; } = "";
        public string BankAccount { get; set; } = "";
        public string Ifsc { get; set; } = "";
        public string Pan { get; set; } = "";
        public string Uan { get; set; } = "";
    }

    /// <summary>
    /// Amounts stay as raw long values here and are wrapped in Money when StaffAdvance items are
    /// built.
    /// </summary>
    private sealed class AdvanceRow
    {
        public int Id { get; set; }
        public int StaffId { get; set; }
        public string StaffName { get; set; } = "";
        public DateOnly GivenOn { get; set; }
        public long Amount { get; set; }
        public long MonthlyRecovery { get; set; }
        public string Remarks { get; set; } = "";
    }

    /// <summary>
    /// Status text is parsed into PayrollStatus; the other columns pass straight through.
    /// </summary>
    private sealed class RunRow
    {
        public int Id { get; set; }
        public string Month { get; set; } = "";
        public int DaysInMonth { get; set; }
        public string Status { get; set; } = "";
        public DateOnly? PaidOn { get; set; }

        public PayrollRun ToRun() => new()
        {
            Id = Id, Month = Month, DaysInMonth = DaysInMonth, Status = Enum.Parse<PayrollStatus>(Status), PaidOn = PaidOn,
        };
    }

    /// <summary>
    /// Flat result of SlipSelect. Money columns are long paise, LOP columns are tenths of a day,
    /// and the JSON columns default to an empty array or object.
    /// </summary>
    private sealed class SlipRow
    {
        public int Id { get; set; }
        public int RunId { get; set; }
        public int StaffId { get; set; }
        public string Month { get; set; } = "";
        public int DaysInMonth { get; set; }
        public DateOnly? PaidOn { get; set; }
        public int LopTenths { get; set; }
        public int SuggestedLopTenths { get; set; }
        public long OtherEarnings { get; set; }
        public long OtherDeductions { get; set; }
        public long AdvanceRecovery { get; set; }
        public long Gross { get; set; }
        public long TotalDeductions { get; set; }
        public long Net { get; set; }
        public string Structure { get; set; } = "[]";
        public string Earnings { get; set; } = "[]";
        public string Deductions { get; set; } = "[]";
        public string Staff { get; set; } = "{}";
        public string Remarks { get; set; } = "";

        /// <summary>
        /// Turns tenths back into days (25 becomes 2.5) and deserializes the snapshots; a JSON null
        /// for a list becomes an empty list.
        /// </summary>
        public PayrollSlip ToSlip() => new()
        {
            Id = Id,
            RunId = RunId,
            StaffId = StaffId,
            Month = Month,
            DaysInMonth = DaysInMonth,
            PaidOn = PaidOn,
            LopDays = LopTenths / 10m,
            SuggestedLopDays = SuggestedLopTenths / 10m,
            OtherEarnings = new Money(OtherEarnings),
            OtherDeductions = new Money(OtherDeductions),
            AdvanceRecovery = new Money(AdvanceRecovery),
            Gross = new Money(Gross),
            TotalDeductions = new Money(TotalDeductions),
            Net = new Money(Net),
            Structure = JsonSerializer.Deserialize<List<StructureLine>>(Structure, Json) ?? [],
            Earnings = JsonSerializer.Deserialize<List<PayLine>>(Earnings, Json) ?? [],
            Deductions = JsonSerializer.Deserialize<List<PayLine>>(Deductions, Json) ?? [],
            Staff = JsonSerializer.Deserialize<SlipStaff>(Staff, Json)!,
            Remarks = Remarks,
        };
    }
}
