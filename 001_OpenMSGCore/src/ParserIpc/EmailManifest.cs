namespace OpenMSG.Core.ParserIpc;

/// <summary>
/// The message's headers and the paths of the sanitised body files written by the parser.
/// </summary>
public sealed class EmailManifest
{
    public string SenderDisplayName { get; set; } = string.Empty;

    public string SenderEmail { get; set; } = string.Empty;

    /// <summary>Sent date in round-trip ("o") format, or null when the message has none.</summary>
    public string? SentOnIso { get; set; }

    public string Subject { get; set; } = string.Empty;

    public List<string> To { get; set; } = [];

    public List<string> Cc { get; set; } = [];

    public List<string> Bcc { get; set; } = [];

    /// <summary>Set when the recipient cap was reached, e.g. "+500 more recipients omitted".</summary>
    public string? RecipientsTruncatedMessage { get; set; }

    public SmimeInfo? SmimeInfo { get; set; }

    /// <summary>True when the body loads third-party resources (remote images, CSS urls).</summary>
    public bool ContainsExternalResources { get; set; }

    public string BodyHtmlPath { get; set; } = string.Empty;

    /// <summary>The copy that keeps third-party resources; written only when the body has any.</summary>
    public string? BodyHtmlExternalPath { get; set; }
}
