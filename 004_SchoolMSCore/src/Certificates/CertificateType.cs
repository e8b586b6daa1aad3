namespace SchoolMS.Core.Certificates;

/// <summary>The kinds of certificate; stored by name. Later names are aliases of the same kind.</summary>
public enum CertificateType
{
    Transfer,
    Bonafide,
    Character,
    Fee,
    TransferCertificate = Transfer,
    StudiedAndConduct = Character,
    FeeCompletion = Fee,
    FeePaid = Fee,
}
