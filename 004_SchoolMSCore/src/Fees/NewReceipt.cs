/*
 * Holds what a fee receipt is submitted with and derives its totals: the line amounts summed, then
 * fine added and discount taken off.
 */
namespace SchoolMS.Core.Fees;

/// <summary>
/// What the counter submits.
/// </summary>
public sealed class NewReceipt
{
    public required int StudentId { get; init; }
    public required int SessionId { get; init; }
    public required DateOnly Date { get; init; }
    public required PaymentMode Mode { get; init; }
    public Money Fine { get; init; }
    public Money Discount { get; init; }
    public string Reference { get; init; } = "";
    public string Remarks { get; init; } = "";
    public required IReadOnlyList<ReceiptLine> Lines { get; init; }

    /// <summary>
    /// Empty Lines gives Money.Zero. For lines of 500 and 300, a fine of 50 and a discount of 100,
    /// Total is 750.
    /// </summary>
    public Money LinesTotal => Lines.Aggregate(Money.Zero, (sum, l) => sum + l.Amount);
    public Money Total => LinesTotal + Fine - Discount;
}
