/*
 * Prepares HTML message bodies for display. Inline-attachment cid: references are rewritten to
 * URLs on the local asset host, and refresh meta tags are removed. Unless JavaScript is allowed,
 * script elements, inline on* attributes and javascript: href/src values are also stripped. When
 * third-party assets are blocked, a Content-Security-Policy meta tag is added after the head tag,
 * or after the html tag, or at the very start. All matching is done with regular expressions over
 * the raw text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace OpenMSG.Core;

public static class HtmlSanitiser
{
    // Only the app's own asset host and inline data may load when third-party content is blocked.
    internal const string BlockThirdPartyCsp =
        "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data: https://msg-assets.local; style-src 'unsafe-inline';\">";

    /// <summary>
    /// Takes the leading whitespace, the on* name and its double-quoted, single-quoted or bare
    /// value, so ` onclick="go()"` disappears entirely.
    /// </summary>
    private static readonly Regex EventHandlerRegex = new Regex(
        @"\s+on[a-z][a-z0-9]*\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>""'\`=]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Catches handler names whose character after "on" is written as a numeric character
    /// reference, such as `on&amp;#99;lick=...`.
    /// </summary>
    private static readonly Regex EncodedEventHandlerRegex = new Regex(
        @"\s+on&#(?:[xX][0-9A-Fa-f]+|[0-9]+);[a-z0-9]*\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>""'\`=]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Group 1 keeps the attribute name, so the replacement can turn `href='javascript:x'` into
    /// `href="#"`.
    /// </summary>
    private static readonly Regex JavascriptHrefRegex = new Regex(
        @"(href|src)\s*=\s*(?:""javascript:[^""]*""|'javascript:[^']*'|javascript:[^\s>]*)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Singleline lets the lazy body span newlines while still stopping at the first closing tag.
    /// </summary>
    private static readonly Regex ScriptElementRegex = new Regex(
        @"<script\b[^>]*>.*?</script\s*>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    // Regex to find src attributes and css urls that load external resources
    private static readonly Regex ExternalResourceRegex = new Regex(
        @"(?<!\w)src\s*=\s*[""']?\s*https?://(?!msg-assets\.local)|url\s*\(\s*[""']?\s*https?://(?!msg-assets\.local)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex CidRegex = new Regex(
        @"cid:(?<cid>[^""'> ]+)",
        RegexOptions.Compiled);

    public static string SanitiseHtml(string content, Dictionary<string, string> cidToFileMap, bool blockThirdPartyAssets, bool allowJavaScript = false)
    {
        var c = content;
        c = CidRegex.Replace(c, match =>
                {
                    // Get the cid
                    var cidPart = match.Groups["cid"].Value;

                    // Get the file name for the cid
                    if (!cidToFileMap.TryGetValue(cidPart, out var filePath))
                    {
                        // Cid couldn't be found
                        return match.Value;
                    }
                    
                    // Replace with the file's asset-host URL
                    return "https://msg-assets.local/" + Uri.EscapeDataString(Path.GetFileName(filePath));
                });

        // Remove the refresh meta tag
        c = Regex.Replace(c, @"<meta\s+[^>]*http-equiv\s*=\s*['""]?refresh['""]?[^>]*>", "", RegexOptions.IgnoreCase);

        if (!allowJavaScript)
        {
            c = ScriptElementRegex.Replace(c, "");
            c = EventHandlerRegex.Replace(c, "");
            c = EncodedEventHandlerRegex.Replace(c, "");
            c = JavascriptHrefRegex.Replace(c, "$1=\"#\"");
        }

        if (blockThirdPartyAssets)
        {
            // The replace count of 1 inserts the policy after the first tag only, and $1 keeps
            // that tag's attributes.
            var headRegex = new Regex(@"<head(\s[^>]*)?>", RegexOptions.IgnoreCase);
            var htmlRegex = new Regex(@"<html(\s[^>]*)?>", RegexOptions.IgnoreCase);

            if (headRegex.IsMatch(c))
            {
                c = headRegex.Replace(c, "<head$1>\n" + BlockThirdPartyCsp, 1);
            }
            else if (htmlRegex.IsMatch(c))
            {
                c = htmlRegex.Replace(c, "<html$1>\n" + BlockThirdPartyCsp, 1);
            }
            else
            {
                c = BlockThirdPartyCsp + "\n" + c;
            }
        }

        return c;
    }

    public static bool ContainsExternalResources(string c)
    {
        // The lookahead skips msg-assets.local URLs, and (?<!\w) stops attributes such as datasrc
        // from counting.
        return ExternalResourceRegex.IsMatch(c);
    }
}
