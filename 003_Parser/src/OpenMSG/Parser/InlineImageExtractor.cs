using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace OpenMSG.Parser;

/// <summary>
/// Converts <c>data:image/...;base64,...</c> src references in the generated HTML into
/// <c>cid:</c> references by extracting the base64 payloads to disk, keeping the image sizes
/// inside the extraction budget.
/// </summary>
public static class InlineImageExtractor
{
    private static readonly Regex DataUriImageRegex = new Regex(
        @"src\s*=\s*""data:image/(?<subtype>[a-zA-Z0-9.+-]+);base64,(?<data>[A-Za-z0-9+/=\s]+)""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Dictionary<string, string> SubtypeToExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        ["png"] = ".png",
        ["jpeg"] = ".jpg",
        ["jpg"] = ".jpg",
        ["gif"] = ".gif",
        ["bmp"] = ".bmp"
    };

    /// <summary>
    /// Replaces every <c>data:image/...</c> reference in <paramref name="htmlContent"/> with
    /// a <c>cid:rtf-image-N@openmsg.local</c> reference and writes the decoded bytes to
    /// <paramref name="outputDirectory"/>. Bytes are charged to <paramref name="budget"/>;
    /// when the budget is exhausted, the offending <c>src</c> is replaced with an empty string
    /// so no leftover base64 payload reaches the sanitiser.
    /// </summary>
    public static string ExtractDataUriImages(
        string htmlContent,
        string outputDirectory,
        Dictionary<string, string> cidToFileMap,
        ExtractionBudget budget)
    {
        // Numbers the generated cids in match order, within this call only.
        int index = 0;
        return DataUriImageRegex.Replace(htmlContent, match =>
        {
            string subtype = match.Groups["subtype"].Value;
            if (!SubtypeToExtension.TryGetValue(subtype, out string? extension))
            {
                // Unknown image type: leave it untouched for the sanitiser.
                return match.Value;
            }

            string base64 = match.Groups["data"].Value;
            // Estimate of the decoded size from the encoded length, checked before decoding. For
            // example, 4,000 chars gives about 3,000 bytes. Whitespace and padding make the
            // estimate run a little high.
            long decodedClaim = (long)base64.Length * 3 / 4;
            if (!budget.WithinSingleImageLimit(decodedClaim))
            {
                // An empty src is returned, so the oversized payload is not passed on.
                return "src=\"\"";
            }

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                // If the base64 cannot be decoded, the original text is left in place for the
                // sanitiser to deal with.
                return match.Value;
            }

            if (!budget.TryChargeInlineImage(bytes.Length))
            {
                return "src=\"\"";
            }

            string cid = $"rtf-image-{index++}@openmsg.local";
            // The file name on disk uses a GUID, so it never collides with attachment names.
            string path = Path.Combine(outputDirectory, $"rtf-image-{Guid.NewGuid():N}{extension}");
            File.WriteAllBytes(path, bytes);
            cidToFileMap[cid] = path;

            return "src=\"cid:" + cid + "\"";
        });
    }
}
