namespace SchoolMS.Core.Payroll;

/// <summary>
/// A payroll month's key and its "May 2026" label (Part 5.16.4). Keys only sort —
/// the label is RESOLVED at read time, never stored.
/// </summary>
public static class PayMonth
{
    /// <summary>
    /// Zero-padding makes keys sort as text in month order, e.g. 2026-05 before 2026-11.
    /// </summary>
    public static string Key(int year, int month) => $"{year:0000}-{month:00}";
    /// <summary>
    /// Expects the "yyyy-MM" form made by Key; any other text throws here.
    /// </summary>
    public static (int Year, int Month) Parse(string key) { var p = key.Split('-'); return (int.Parse(p[0]), int.Parse(p[1])); }
    public static string Display(string key)
    {
        var (year, month) = Parse(key);
        // The invariant culture keeps month names in English whatever the machine's locale.
        return new DateOnly(year, month, 1).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>How and where a staff member's salary is paid, with the statutory identifiers.</summary>
public sealed class PayDetails
{
    public SalaryPaymentMode PaymentMode { get; set; }
    public string BankName { get; set; } = "";
    public string BankAccount { get; set; } = "";
    public string Ifsc { get; set; } = "";
    public string Pan { get; set; } = "";
    public string Uan { get; set; } = "";
}

/// <summary>A month's payroll run.</summary>
public sealed class PayrollRun
{
    public int Id { get; set; }
    public string Month { get; set; } = "";
    public int DaysInMonth { get; set; }
    public PayrollStatus Status { get; set; }
    public DateOnly? PaidOn { get; set; }

    /// <summary>
    /// Worked out on each read from the stored key, so the label is never stored.
    /// </summary>
    public string MonthName => PayMonth.Display(Month);
    /// <summary>
    /// A Finalized run is final, and so is one that has moved on to Paid.
    /// </summary>
    public bool IsFinal => Status is PayrollStatus.Finalized or PayrollStatus.Paid;
}

/// <summary>One staff member's payroll identification and payment details. (Part 5.16.1A)</summary>
public sealed record SlipStaff(string Name, string EmployeeCode, string Designation, string Department, DateOnly JoinDate, PayDetails Pay);

/// <summary>
/// One staff member's payslip for a run. The pay inputs and the computed components are FROZEN on
/// the row — they are never recomputed from the staff's current structure (Part 5.16.1B, mirroring
/// fee invoices' snapshots). The identification and payment details are DENORMALISED for the same
/// reason: a slip must still print with its own IFSC and PAN after either changes.
/// </summary>
public sealed class PayrollSlip
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int StaffId { get; set; }
    public string Month { get; set; } = "";
    /// <summary>
    /// Stored on the slip so the pay figures can be explained without the run.
    /// </summary>
    public int DaysInMonth { get; set; }
    /// <summary>Loss-of-pay days: attendance's Absentee + Half Day × ½ plus unpaid leave (Part 5.16.6).</summary>
    public decimal LopDays { get; set; }
    /// <summary>The attendance-derived figure, kept so an edit to <see cref="LopDays"/> can be seen.</summary>
    public decimal SuggestedLopDays { get; set; }
    /// <summary>
    /// These inputs are frozen along with the results, so a slip can be checked against what
    /// produced it.
    /// </summary>
    public Money OtherEarnings { get; set; }
    public Money OtherDeductions { get; set; }
    public Money AdvanceRecovery { get; set; }
    /// <summary>
    /// Gross, deductions and net are the stored results, not worked out again on read.
    /// </summary>
    public Money Gross { get; set; }
    public Money TotalDeductions { get; set; }
    public Money Net { get; set; }
    public DateOnly? PaidOn { get; set; }

    /// <summary>
    /// An empty placeholder, so a slip without staff details loaded does not throw on access.
    /// </summary>
    public SlipStaff Staff { get; set; } = new("", "", "", "", default, new PayDetails());

    /// <summary>Days paid: days in the month less loss-of-pay days.</summary>
    public decimal PaidDays => DaysInMonth - LopDays;

    /// <summary>The snapshot of the staff's active components at generation.</summary>
    public IReadOnlyList<StructureLine> Structure { get; set; } = Array.Empty<StructureLine>();
    /// <summary>
    /// Frozen computed lines, kept alongside Structure so a later structure change cannot alter a
    /// printed slip.
    /// </summary>
    public IReadOnlyList<PayLine> Earnings { get; set; } = Array.Empty<PayLine>();
    public IReadOnlyList<PayLine> Deductions { get; set; } = Array.Empty<PayLine>();

    public string Remarks { get; set; } = "";
}
