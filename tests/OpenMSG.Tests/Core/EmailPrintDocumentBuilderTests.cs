/*
 * Checks the print HTML that EmailPrintService produces through EmailPrintDocumentBuilder: a
 * header table of encoded message fields placed before the body, optional branding, and the
 * handling of images from hosts other than msg-assets.local. The header check also covers how the
 * sent time is converted.
 */
using OpenMSG.Core;
using OpenMSG.Core.ParserIpc;

namespace OpenMSG.Tests.Core;

public sealed class EmailPrintDocumentBuilderTests
{
    /// <summary>
    /// One image comes from msg-assets.local and one from another host, so the blocking test can
    /// tell them apart.
    /// </summary>
    private const string Body = "<html><head></head><body><p>Figures</p><img src=\"https://msg-assets.local/chart.png\">" +
                                "<img alt=\"x\" src=\"https://tracker.example/p.gif\"></body></html>";

    /// <summary>
    /// Markup characters in the subject, the sender name and one recipient check that every header
    /// value is HTML-encoded.
    /// </summary>
    private static readonly EmailManifest Email = new()
    {
        Subject = "Q1 <results> & more",
        SenderDisplayName = "Alice \"Al\" Example",
        SenderEmail = "alice@example.com",
        SentOnIso = "2026-01-02T03:04:05.0000000+02:00",
        To = ["bob@example.com", "<script>@example.com"],
        Cc = ["carol@example.com"],
    };

    private static readonly List<AttachmentManifest> Attachments =
    [
        new() { FileName = "report.pdf" },
        new() { FileName = "tool.exe", Blocked = true, BlockReason = "executable" },
    ];

    // As App creates it when printing is allowed.
    private static string Print(bool inlineExternalImages = false, bool label = false, string? logo = null) =>
        new EmailPrintService(new EmailPrintDocumentBuilder())
            .BuildPrintHtml(Email, Attachments, Body, inlineExternalImages, label, logo);

    /// <summary>
    /// The +02:00 sent time is shifted to UTC and then to local time in the current culture. The
    /// Bcc row is left out because Email sets none, and recipients and attachment names are joined
    /// with "; ".
    /// </summary>
    [Fact]
    public void HeaderListsEncodedValuesAndMarksBlockedAttachments()
    {
        string html = Print();

        Assert.Contains("<h1>Q1 &lt;results&gt; &amp; more</h1>", html);
        Assert.Contains("Alice &quot;Al&quot; Example &lt;alice@example.com&gt;", html);
        Assert.Contains(new DateTime(2026, 1, 2, 1, 4, 5, DateTimeKind.Utc).ToLocalTime().ToString(System.Globalization.CultureInfo.CurrentCulture), html);
        Assert.Contains("bob@example.com; &lt;script&gt;@example.com", html);
        Assert.Contains("<th>Cc</th><td>carol@example.com</td>", html);
        Assert.DoesNotContain("<th>Bcc</th>", html);
        Assert.Contains("report.pdf; tool.exe (blocked)", html);
        Assert.DoesNotContain("<script>", html);
        Assert.True(html.IndexOf("print-header", StringComparison.Ordinal) < html.IndexOf("<p>Figures</p>", StringComparison.Ordinal));
    }

    [Fact]
    public void LogoAndLabelOnlyWhenAsked()
    {
        string plain = Print();
        Assert.DoesNotContain("Printable document", plain);
        Assert.DoesNotContain("print-logo\"", plain);

        // The logo string goes unchanged into a PNG data URI.
        string branded = Print(label: true, logo: "iVBORw0KGgo=");
        Assert.Contains("Printable document", branded);
        Assert.Contains("src=\"data:image/png;base64,iVBORw0KGgo=\"", branded);
    }

    /// <summary>
    /// With inlineExternalImages true, the other host's URL is removed, the msg-assets.local one is
    /// kept and a Content-Security-Policy is added; with false, both URLs stay and no policy
    /// appears.
    /// </summary>
    [Fact]
    public void BlockedThirdPartyContentIsNeitherLoadedNorShownBroken()
    {
        string shown = Print(inlineExternalImages: false);
        Assert.Contains("https://tracker.example/p.gif", shown);
        Assert.DoesNotContain("Content-Security-Policy", shown);

        string blocked = Print(inlineExternalImages: true);
        Assert.DoesNotContain("tracker.example", blocked);
        Assert.Contains("https://msg-assets.local/chart.png", blocked);
        Assert.Contains("Content-Security-Policy", blocked);
    }

    [Fact]
    public void NullServiceRefusesWhenPrintingIsDisabled()
    {
        // The service used when printing is disabled throws instead of returning HTML.
        Assert.Throws<InvalidOperationException>(() =>
            new NullEmailPrintService().BuildPrintHtml(Email, Attachments, Body, false, false, null));
    }
}
