namespace OpenMSG.Core.ParserIpc;

/// <summary>
/// The JSON document the parser writes to stdout: the overall status, the extracted message and
/// one entry per attachment. On failure only the status and the error fields are set.
/// </summary>
public sealed class ParseManifest
{
    /// <summary>"success", "partial_success" or "failure".</summary>
    public string? Status { get; set; }

    /// <summary>Machine-readable failure reason, e.g. "file_not_found"; null unless Status is "failure".</summary>
    public string? ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }

    public EmailManifest? Email { get; set; }

    public List<AttachmentManifest> Attachments { get; set; } = [];
}
