namespace OpenMSG.Core.ParserIpc;

/// <summary>
/// One attachment of the message: where it was written, or why it was blocked.
/// </summary>
public sealed class AttachmentManifest
{
    public string FileName { get; set; } = string.Empty;

    /// <summary>Full path of the extracted file; null when the attachment was not written.</summary>
    public string? Path { get; set; }

    public long SizeBytes { get; set; }

    /// <summary>Content-ID without angle brackets, for attachments referenced as cid: in the body.</summary>
    public string? ContentId { get; set; }

    public bool IsExecutable { get; set; }

    public bool IsSpoofed { get; set; }

    public bool Blocked { get; set; }

    /// <summary>"too_large", "executable", "total_size_exceeded", "count_exceeded" or "extraction_failed".</summary>
    public string? BlockReason { get; set; }

    public string? Error { get; set; }
}
