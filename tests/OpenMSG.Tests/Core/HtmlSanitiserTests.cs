/*
 * Checks the static HTML sanitiser and the external-resource detector with literal input and exact
 * expected output, so any change to attribute quoting or spacing in the output will break these
 * assertions.
 */
using OpenMSG.Core;

namespace OpenMSG.Tests.Core;

public sealed class HtmlSanitiserTests
{
    /// <summary>
    /// An empty content-ID map, for messages with no inline images.
    /// </summary>
    private static readonly Dictionary<string, string> NoCids = [];

    [Fact]
    public void RemovesScriptUnlessAllowed()
    {
        // The input mixes double-quoted, single-quoted and unquoted attributes, an event-handler
        // name spelled with a character reference, javascript: in both href and src, and a script
        // element.
        const string html = "<p onmouseover=\"x()\" on&#x63;lick='y()'>a</p><a href=\"javascript:z()\">b</a><img src='javascript:w()'><script>s()</script><a href=javascript:v()>c</a>";

        string clean = HtmlSanitiser.SanitiseHtml(html, NoCids, blockThirdPartyAssets: false);
        // Handlers and the script element are removed, javascript: URLs become "#", and the
        // attributes that remain come out double-quoted.
        Assert.Equal("<p>a</p><a href=\"#\">b</a><img src=\"#\"><a href=\"#\">c</a>", clean);

        // With allowJavaScript the input is returned unchanged.
        Assert.Equal(html, HtmlSanitiser.SanitiseHtml(html, NoCids, blockThirdPartyAssets: false, allowJavaScript: true));
    }

    [Fact]
    public void RemovesMetaRefresh()
    {
        string clean = HtmlSanitiser.SanitiseHtml("<meta http-equiv=\"refresh\" content=\"0;url=https://x.example\"><p>a</p>", NoCids, false);

        Assert.Equal("<p>a</p>", clean);
    }

    [Fact]
    public void RewritesKnownCidsToTheAssetHostAndLeavesUnknownOnes()
    {
        // Map keys are content IDs without the "cid:" prefix, and values are the paths of the
        // extracted files.
        var map = new Dictionary<string, string> { ["img1@x"] = "/tmp/out/my logo.png" };

        string clean = HtmlSanitiser.SanitiseHtml("<img src=\"cid:img1@x\"><img src=\"cid:other\">", map, false);

        // Only the file name is kept, percent-encoded under the asset host, and a content ID that
        // is not in the map is left as it is.
        Assert.Equal("<img src=\"https://msg-assets.local/my%20logo.png\"><img src=\"cid:other\">", clean);
    }

    [Theory]
    [InlineData("<html><head><title>t</title></head><body></body></html>", "<head>\n<meta http-equiv=\"Content-Security-Policy\"")]
    [InlineData("<html lang=\"en\"><body></body></html>", "<html lang=\"en\">\n<meta http-equiv=\"Content-Security-Policy\"")]
    [InlineData("<p>fragment</p>", "\">\n<p>fragment</p>")]
    public void BlockingThirdPartyAssetsInsertsCspOnce(string html, string expectedPrefix)
    {
        // The CSP meta element goes after <head> if there is one, otherwise after the <html> tag,
        // otherwise in front of a bare fragment, and each result holds exactly one.
        string clean = HtmlSanitiser.SanitiseHtml(html, NoCids, blockThirdPartyAssets: true);

        Assert.Contains(expectedPrefix, clean);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(clean, "Content-Security-Policy"));
    }

    [Theory]
    [InlineData("<img src=\"https://t.example/p.gif\">", true)]
    [InlineData("<div style=\"background:url('http://t.example/b.png')\">", true)]
    [InlineData("<img src=\"https://msg-assets.local/a.png\">", false)]
    [InlineData("<a href=\"https://t.example/\">link</a>", false)]
    public void ContainsExternalResources_CountsOnlyRemoteLoads(string html, bool expected)
    {
        // Loads through src or a CSS url() count as external, while plain link hrefs and the local
        // asset host do not.
        Assert.Equal(expected, HtmlSanitiser.ContainsExternalResources(html));
    }
}
