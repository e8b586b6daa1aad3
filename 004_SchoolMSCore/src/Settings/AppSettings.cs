using SchoolMS.Core.Fees;
using SchoolMS.Core.Reporting;

namespace SchoolMS.Core.Settings;

/// <summary>
/// Receipt page / printer format.
/// </summary>
public enum ReceiptFormat
{
    A4TwoCopies, // school copy + parent copy on one sheet
    A5,
    Thermal80mm
}

/// <summary>
/// Behaviour configuration that can change without an app update.
/// </summary>
public sealed record AppSettings
{
    // -- Fees ---------------------------------------------------------------------
    public int FeeDueDay { get; init; } = 10;
    /// <summary>
    /// These four fine fields are read together by FinePolicy below, so any fine setting added here
    /// must also be passed there.
    /// </summary>
    public FineType FineType { get; init; } = FineType.None;
    /// <summary>
    /// With FineType.None and zero amounts, a freshly created settings record describes no fine.
    /// </summary>
    public Money FineAmount { get; init; } = Money.Zero;
    public Money FineMaxPerPeriod { get; init; } = Money.Zero;
    public int FineGraceDays { get; init; }

    // -- Receipts -----------------------------------------------------------------
    public string ReceiptPrefix { get; init; } = "R-";
    /// <summary>
    /// DescribeFormat must list every ReceiptFormat value, or the combo falls back to the raw enum
    /// name.
    /// </summary>
    public ReceiptFormat ReceiptFormat { get; init; } = ReceiptFormat.A4TwoCopies;
    public string ReceiptFooter { get; init; } = "This is a computer-generated receipt.";

    // -- Admissions ---------------------------------------------------------------
    public string AdmissionNoPrefix { get; init; } = "";

    // -- Security -----------------------------------------------------------------
    /// <summary>Minutes of inactivity before the app re-locks in Admin mode. 0 = never.</summary>
    public int AutoLockMinutes { get; init; } = 10;

    // -- Operations ---------------------------------------------------------------
    /// <summary>Weekly holidays — attendance and substitute assignment skip these days.</summary>
    public IReadOnlySet<DayOfWeek> WeeklyOff { get; init; } = new HashSet<DayOfWeek> { DayOfWeek.Sunday };

    /// <summary>Folder the automatic safety backups are copied to. Empty = off.</summary>
    public string BackupFolder { get; init; } = "";

    /// <summary>Timestamp of the last successful automatic backup (shown in Settings).</summary>
    public DateTime? LastBackupAt { get; init; }

    /// <summary>Assembles the fee-module's FinePolicy from these flat settings.</summary>
    public FinePolicy FinePolicy => new(FineType, FineAmount, FineMaxPerPeriod, FineGraceDays);

    /// <summary>Human label for a receipt format (for the Settings combo).</summary>
    public static string DescribeFormat(ReceiptFormat format) => format switch
    {
        ReceiptFormat.A4TwoCopies => "A4 — two copies (school + parent)",
        ReceiptFormat.A5 => "A5 — single copy",
        ReceiptFormat.Thermal80mm => "Thermal 80 mm roll",
        _ => format.ToString()
    };
}
