using SchoolMS.Core;

namespace SchoolMS.Data.Repositories;

/// <summary>One settled head on a paid fee bill.</summary>
public sealed class FeePaidItem
{
    /// <summary>
    /// Starts empty rather than null when no head is assigned.
    /// </summary>
    public string FeeHead { get; set; } = "";
    public Money Amount { get; set; }
}
