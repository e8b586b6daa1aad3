namespace SchoolMS.Core.Students;

/// <summary>Stored by name; the later names are aliases of the same status.</summary>
public enum StudentStatus
{
    Active,
    Left,
    PassedOut,
    TcIssued,
    TCIssued = TcIssued,
    TransferCertificateIssued = TcIssued,
}

/// <summary>Stored by name.</summary>
public enum Gender { Male, Female, Other }
