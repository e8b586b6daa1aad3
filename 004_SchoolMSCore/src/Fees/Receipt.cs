/*
 * Holds a stored fee receipt header with its amounts, payment mode, cancellation state, the names
 * of its student, session and staff, and its lines. It also formats the printed receipt number.
 */
namespace SchoolMS.Core.Fees;

/// <summary>A receipt header.</summary>
public sealed class Receipt
{
    public int Id { get; set; }
    /// <summary>
    /// The printed form pads this to six digits: prefix BR/ and 142 give BR/000142. A number longer
    /// than six digits prints in full.
    /// </summary>
    public long ReceiptNo { get; set; }
    public DateOnly ReceiptDate { get; set; }
    public int StudentId { get; set; }
    public int SessionId { get; set; }
    /// <summary>
    /// These amounts are plain settable values, and nothing here recomputes Total from LinesTotal,
    /// Fine and Discount.
    /// </summary>
    public Money LinesTotal { get; set; }
    public Money Fine { get; set; }
    public Money Discount { get; set; }
    public Money Total { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Reference { get; set; } = "";
    public string Remarks { get; set; } = "";

    public string StudentName { get; set; } = "";
    public string AdmissionNo { get; set; } = "";
    public string FatherName { get; set; } = "";
    public string SessionName { get; set; } = "";
    public string ClassSection { get; set; } = "";
    public string CreatedByName { get; set; } = "";
    public bool IsCancelled { get; set; }
    public string CancelReason { get; set; } = "";
    public string CancelledByName { get; set; } = "";
    public List<ReceiptLine> Lines { get; set; } = [];

    /// <summary>The printed form, e.g. BR/000142.</summary>
    public string Number(string prefix) => $"{prefix}{ReceiptNo:000000}";
}
