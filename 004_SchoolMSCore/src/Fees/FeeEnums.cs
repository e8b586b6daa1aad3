namespace SchoolMS.Core.Fees;

/// <summary>How often a head is charged in a session; stored by name.</summary>
public enum FeeFrequency
{
    OneTime,
    Monthly,
    Quarterly,
    HalfYearly,
    Yearly,
    Annual = Yearly,
    Term = HalfYearly,
}

/// <summary>How a receipt was paid; stored by name.</summary>
public enum PaymentMode
{
    Cash,
    Upi,
    Cheque,
    BankTransfer,
    Card,
    NetBanking = BankTransfer,
}

/// <summary>A concession is a share of the charge or a flat amount off each instalment; stored by name.</summary>
public enum ConcessionKind
{
    Percent,
    FlatPerInstallment,
    Percentage = Percent,
}

/// <summary>How a late fine is worked out; stored by name.</summary>
public enum FineType
{
    None,
    FlatPerPeriod,
    PerDayLate,
    FixedPerPeriod = FlatPerPeriod,
}
