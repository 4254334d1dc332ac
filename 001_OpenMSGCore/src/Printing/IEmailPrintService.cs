using OpenMSG.Core.ParserIpc;

namespace OpenMSG.Core;

/// <summary>
/// Builds the HTML document that the viewer turns into a PDF when the user prints an e-mail.
/// </summary>
public interface IEmailPrintService
{
    /// <param name="inlineExternalImages">True when the screen shows the e-mail with third-party content blocked; the printout then loads none either.</param>
    /// <param name="addPrintableDocumentLabel">Adds the "Printable document" label to the header.</param>
    /// <param name="logoDataUri">The logo as base64 PNG data (or a data: URI); null for no logo.</param>
    string BuildPrintHtml(
        EmailManifest email,
        IReadOnlyList<AttachmentManifest> attachments,
        string bodyHtml,
        bool inlineExternalImages,
        bool addPrintableDocumentLabel,
        string? logoDataUri);
}

public sealed class EmailPrintService : IEmailPrintService
{
    private readonly EmailPrintDocumentBuilder _builder;

    public EmailPrintService(EmailPrintDocumentBuilder builder)
    {
        _builder = builder;
    }

    public string BuildPrintHtml(
        EmailManifest email,
        IReadOnlyList<AttachmentManifest> attachments,
        string bodyHtml,
        bool inlineExternalImages,
        bool addPrintableDocumentLabel,
        string? logoDataUri) =>
        _builder.Build(email, attachments, bodyHtml, inlineExternalImages, addPrintableDocumentLabel, logoDataUri);
}

/// <summary>
/// Used when policy disables e-mail printing; the print button is hidden then, and a call that
/// still arrives is refused.
/// </summary>
public sealed class NullEmailPrintService : IEmailPrintService
{
    public string BuildPrintHtml(
        EmailManifest email,
        IReadOnlyList<AttachmentManifest> attachments,
        string bodyHtml,
        bool inlineExternalImages,
        bool addPrintableDocumentLabel,
        string? logoDataUri) =>
        throw new InvalidOperationException("Printing e-mails has been disabled by your IT administrator.");
}
