using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using OpenMSG.Core.ParserIpc;

namespace OpenMSG.Core;

/// <summary>
/// Writes the printable HTML of an e-mail: a header with the subject, sender, sent date,
/// recipients and attachments, then the body as shown on screen. Every header value is
/// HTML-encoded.
/// </summary>
public sealed class EmailPrintDocumentBuilder
{
    // An <img> whose source is a remote http(s) address; it would print as a broken image.
    private static readonly Regex RemoteImageRegex = new(
        @"<img\b[^>]*?\bsrc\s*=\s*[""']?\s*https?://(?!msg-assets\.local)[^>]*>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns a whole HTML document. Header values are always encoded, but bodyHtml goes in as
    /// markup. When inlineExternalImages is true, a content policy goes into head and remote images
    /// are cut from the body.
    /// </summary>
    public string Build(
        EmailManifest email,
        IReadOnlyList<AttachmentManifest> attachments,
        string bodyHtml,
        bool inlineExternalImages,
        bool addPrintableDocumentLabel,
        string? logoDataUri)
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n");
        // The policy meta is written inside head, ahead of any body content, so it covers the
        // whole page.
        if (inlineExternalImages)
        {
            html.Append(HtmlSanitiser.BlockThirdPartyCsp).Append('\n');
        }

        html.Append("<title>").Append(Encode(email.Subject)).Append("</title>\n")
            .Append("<style>.print-header{font-family:'Segoe UI',sans-serif;font-size:10pt;border-bottom:1px solid #999;margin-bottom:12px;padding-bottom:8px}")
            .Append(".print-header th{text-align:left;vertical-align:top;padding-right:12px}.print-label{color:#666}.print-logo{height:24px}</style>\n")
            .Append("</head>\n<body>\n<div class=\"print-header\">\n");

        if (!string.IsNullOrEmpty(logoDataUri))
        {
            // A bare base64 string is taken to be PNG. For example "iVBORw0KGgo=" becomes
            // "data:image/png;base64,iVBORw0KGgo=". A value that already starts with "data:" in
            // any case is kept as is.
            string source = logoDataUri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                ? logoDataUri
                : "data:image/png;base64," + logoDataUri;
            // The source is encoded too, so a quote in it cannot end the src attribute.
            html.Append("<img class=\"print-logo\" alt=\"OpenMSG\" src=\"").Append(Encode(source)).Append("\">\n");
        }

        if (addPrintableDocumentLabel)
        {
            html.Append("<div class=\"print-label\">Printable document</div>\n");
        }

        html.Append("<h1>").Append(Encode(email.Subject)).Append("</h1>\n<table>\n");
        string sender = string.IsNullOrEmpty(email.SenderEmail)
            ? email.SenderDisplayName
            : $"{email.SenderDisplayName} <{email.SenderEmail}>";
        // Trim drops the leading space left as " <address>" when the display name is empty.
        Row(html, "From", sender.Trim());
        // A missing or unparsable date gives no Sent row. A parsed one is shown in local time and
        // the current culture.
        if (DateTimeOffset.TryParse(email.SentOnIso, null, DateTimeStyles.RoundtripKind, out var sent))
        {
            Row(html, "Sent", sent.LocalDateTime.ToString(CultureInfo.CurrentCulture));
        }

        // An empty list joins to "", and Row then writes nothing.
        Row(html, "To", string.Join("; ", email.To));
        Row(html, "Cc", string.Join("; ", email.Cc));
        Row(html, "Bcc", string.Join("; ", email.Bcc));
        Row(html, "Attachments", string.Join("; ", attachments.Select(a => a.Blocked ? a.FileName + " (blocked)" : a.FileName)));
        html.Append("</table>\n</div>\n");

        // The image removal matches the content policy. Blocked remote images would print as
        // broken, so they are cut, while msg-assets.local images stay.
        html.Append(inlineExternalImages ? RemoteImageRegex.Replace(bodyHtml, string.Empty) : bodyHtml);
        html.Append("\n</body>\n</html>\n");
        return html.ToString();
    }

    // Empty values get no row.
    private static void Row(StringBuilder html, string label, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // The label is not encoded. Every caller in this class passes a fixed word.
            html.Append("<tr><th>").Append(label).Append("</th><td>").Append(Encode(value)).Append("</td></tr>\n");
        }
    }

    private static string Encode(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
