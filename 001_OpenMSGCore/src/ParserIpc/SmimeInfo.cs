namespace OpenMSG.Core.ParserIpc;

/// <summary>
/// The S/MIME signature details of a signed message.
/// </summary>
public sealed class SmimeInfo
{
    public bool IsSigned { get; set; }

    /// <summary>Null when the signature could not be checked.</summary>
    public bool? SignatureIsValid { get; set; }

    public string? SignedBy { get; set; }

    public string? SignedOnIso { get; set; }

    public string? CertificateThumbprint { get; set; }

    public string? CertificateSubject { get; set; }
}
