namespace SchoolMS.Core.Certificates;

public static class CertificateTypes
{
    /// <summary>
    /// Declaration order of the enum, each kind once: an alias shares its kind's value.
    /// </summary>
    public static readonly CertificateType[] All = Enum.GetValues<CertificateType>().Distinct().ToArray();

    /// <summary>The letter a type's numbers begin with: TC/0001.</summary>
    public static string Prefix(CertificateType type) => type switch
    {
        CertificateType.Transfer => "TC",
        CertificateType.Bonafide => "BC",
        CertificateType.Character => "CC",
        CertificateType.Fee => "FC",
        _ => "C"
    };

    /// <summary>
    /// Any type not listed falls back to the plain title, matching the "C" prefix fallback.
    /// </summary>
    public static string Title(CertificateType type) => type switch
    {
        CertificateType.Transfer => "Transfer Certificate",
        CertificateType.Bonafide => "Bonafide Certificate",
        CertificateType.Character => "Character Certificate",
        CertificateType.Fee => "Fee Certificate",
        _ => "Certificate"
    };

    /// <summary>
    /// Serials pad to at least four digits but are not cut: 7 gives "TC/0007", 12345 gives
    /// "TC/12345".
    /// </summary>
    public static string FormatNumber(CertificateType type, int serialNo) => $"{Prefix(type)}/{serialNo:0000}";
}

/// <summary>
/// A certificate actually issued. Like a receipt it takes the next number and is never
/// renumbered; if one had to be withdrawn it is cancelled, not deleted. Everything a
/// certificate could be qualified by is kept in Fields, so a new kind of certificate is
/// a new maker and template, not a new column.
/// </summary>
public sealed class Certificate
{
    public int Id { get; set; }
    public CertificateType Type { get; set; }
    public int SerialNo { get; set; }
    public int StudentId { get; set; }

    /// <summary>The session the certificate is issued for.</summary>
    public int? SessionId { get; set; }
    public DateOnly IssuedOn { get; set; }

    /// <summary>What the certificate states, by field name.</summary>
    public IReadOnlyDictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// A cancelled certificate keeps its serial number, so the sequence has no gaps.
    /// </summary>
    public bool IsCancelled { get; set; }
    public string CancelReason { get; set; } = "";

    /// <summary>Who issued it.</summary>
    public string IssuedByName { get; set; } = "";

    /// <summary>
    /// Copied onto the certificate rather than read from the student, so it shows the details as
    /// they were when issued.
    /// </summary>
    public string StudentName { get; set; } = "";
    public string AdmissionNo { get; set; } = "";

    /// <summary>
    /// Derived on each read; changing Type after issue changes the printed prefix.
    /// </summary>
    public string Number => CertificateTypes.FormatNumber(Type, SerialNo);
    public string TypeTitle => CertificateTypes.Title(Type);

    /// <summary>A field's value, or blank if this certificate does not state it.</summary>
    public string Field(string key) => Fields.TryGetValue(key, out var v) ? v : "";
}
