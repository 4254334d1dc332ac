/*
 * Turns the parser process's argument array into one settings object: a source (a file path or a
 * numeric handle), an output directory, an optional temp directory, byte and count caps with
 * built-in defaults, and three opt-in sanitiser switches. Parse walks the array once. Each flag
 * that takes a value reads the next element through NextValue, which moves the shared loop index
 * forward by reference. After the walk, cross-field and range checks run. Every rejection surfaces
 * as an ArgumentException, so a caller only needs to catch that type.
 */
using System;
using System.Globalization;

namespace OpenMSG.Parser.Cli;

/// <summary>
/// Parsed command-line arguments for the parser process.
/// </summary>
public class ParserArguments
{
    /// <summary>
    /// Read as a 64-bit integer so a full handle value fits; it must not be combined with FilePath.
    /// </summary>
    public long? HandleId { get; private set; }
    public string? FilePath { get; private set; }
    public string OutputDirectory { get; private set; } = string.Empty;
    public string? TempDirectory { get; private set; }

    // Defense-in-depth resource caps.
    public long MaxFileBytes { get; private set; } = 3000L * 1024 * 1024; // 3000 MB
    /// <summary>
    /// Each default is computed in long arithmetic; for example 1000L * 1024 * 1024 = 1,048,576,000
    /// bytes.
    /// </summary>
    public long MaxAttachmentBytes { get; private set; } = 1000L * 1024 * 1024; // 1000 MB
    public int MaxRecipientCount { get; private set; } = 1000;
    public int MaxAttachmentCount { get; private set; } = 100;
    /// <summary>
    /// The L suffix matters here, because 2 * 1024 * 1024 * 1024 = 2,147,483,648 is one more than
    /// int.MaxValue and would overflow as int arithmetic.
    /// </summary>
    public long MaxTotalExtractedBytes { get; private set; } = 2L * 1024 * 1024 * 1024; // 2 GB
    public long MaxRtfBodyBytes { get; private set; } = 32L * 1024 * 1024; // 32 MB
    public long MaxHtmlBodyBytes { get; private set; } = 32L * 1024 * 1024; // 32 MB
    public long MaxInlineImageBytes { get; private set; } = 64L * 1024 * 1024; // 64 MB
    public long MaxTotalInlineImageBytes { get; private set; } = 256L * 1024 * 1024; // 256 MB

    // Sanitiser policy knobs.
    public bool BlockThirdPartyAssets { get; private set; }
    /// <summary>
    /// All three switches default to false and become true only when their flag appears.
    /// </summary>
    public bool AllowJavaScript { get; private set; }
    public bool AllowExecutables { get; private set; }

    /// <summary>
    /// A flag given twice keeps its last value, since each case simply assigns.
    /// </summary>
    public static ParserArguments Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var parsed = new ParserArguments();

        for (int i = 0; i < args.Length; i++)
        {
            // Matching is exact and case-sensitive, so "--FILE" or "--out=dir" falls to the
            // default case and throws.
            switch (args[i])
            {
                case "--file":
                    // NextValue advances i past the value, and the loop's i++ then moves on to the
                    // next flag; with ["--out", "x", "--allow-js"], i goes 0 to 1 inside
                    // NextValue, then to 2.
                    parsed.FilePath = NextValue(args, ref i);
                    break;
                case "--handle":
                    parsed.HandleId = ParseLong(NextValue(args, ref i), "--handle");
                    break;
                case "--out":
                    parsed.OutputDirectory = NextValue(args, ref i);
                    break;
                case "--temp":
                    parsed.TempDirectory = NextValue(args, ref i);
                    break;
                case "--max-file-bytes":
                    parsed.MaxFileBytes = ParseLong(NextValue(args, ref i), "--max-file-bytes");
                    break;
                case "--max-attachment-bytes":
                    parsed.MaxAttachmentBytes = ParseLong(NextValue(args, ref i), "--max-attachment-bytes");
                    break;
                case "--max-recipient-count":
                    parsed.MaxRecipientCount = ParseInt(NextValue(args, ref i), "--max-recipient-count");
                    break;
                case "--max-attachment-count":
                    parsed.MaxAttachmentCount = ParseInt(NextValue(args, ref i), "--max-attachment-count");
                    break;
                case "--max-total-bytes":
                    parsed.MaxTotalExtractedBytes = ParseLong(NextValue(args, ref i), "--max-total-bytes");
                    break;
                case "--max-rtf-bytes":
                    parsed.MaxRtfBodyBytes = ParseLong(NextValue(args, ref i), "--max-rtf-bytes");
                    break;
                case "--max-html-bytes":
                    parsed.MaxHtmlBodyBytes = ParseLong(NextValue(args, ref i), "--max-html-bytes");
                    break;
                case "--max-inline-image-bytes":
                    parsed.MaxInlineImageBytes = ParseLong(NextValue(args, ref i), "--max-inline-image-bytes");
                    break;
                case "--max-total-inline-image-bytes":
                    parsed.MaxTotalInlineImageBytes = ParseLong(NextValue(args, ref i), "--max-total-inline-image-bytes");
                    break;
                case "--block-third-party":
                    parsed.BlockThirdPartyAssets = true;
                    break;
                case "--allow-js":
                    parsed.AllowJavaScript = true;
                    break;
                case "--allow-executables":
                    parsed.AllowExecutables = true;
                    break;
                default:
                    throw new ArgumentException($"Unknown argument: '{args[i]}'.");
            }
        }

        // Exactly one of --file or --handle must be supplied; both being set is a contract violation.
        if (string.IsNullOrEmpty(parsed.FilePath) == !parsed.HandleId.HasValue)
        {
            // The condition is true when both are missing (true == true) or both are present
            // (false == false); an empty "--file" value counts as missing.
            throw new ArgumentException($"Exactly one of --file or --handle must be supplied.");
        }

        // OutputDirectory starts as an empty string, so an omitted --out is caught here.
        if (string.IsNullOrEmpty(parsed.OutputDirectory))
        {
            throw new ArgumentException("--out must be supplied.");
        }

        // These checks run after the whole array is read, so a cap's final value is validated
        // regardless of flag order.
        RequirePositive(parsed.MaxTotalExtractedBytes, "--max-total-bytes");
        RequirePositive(parsed.MaxRtfBodyBytes, "--max-rtf-bytes");
        RequirePositive(parsed.MaxHtmlBodyBytes, "--max-html-bytes");
        RequirePositive(parsed.MaxInlineImageBytes, "--max-inline-image-bytes");
        // Unlike the other caps, zero is accepted here.
        if (parsed.MaxAttachmentCount < 0)
        {
            throw new ArgumentException($"'--max-attachment-count' must be a non-negative integer, got {parsed.MaxAttachmentCount}.");
        }
        // The int recipient cap widens implicitly to long for RequirePositive.
        RequirePositive(parsed.MaxRecipientCount, "--max-recipient-count");
        RequirePositive(parsed.MaxTotalInlineImageBytes, "--max-total-inline-image-bytes");
        RequirePositive(parsed.MaxFileBytes, "--max-file-bytes");
        RequirePositive(parsed.MaxAttachmentBytes, "--max-attachment-bytes");

        return parsed;
    }

    private static string NextValue(string[] args, ref int i)
    {
        // This fires when a value-taking flag is the last element.
        if (i + 1 >= args.Length)
        {
            throw new ArgumentException($"Missing value for '{args[i]}'.");
        }

        return args[++i];
    }

    private static int ParseInt(string value, string flag)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign, but not
        // separators or exponents, so "1,000" and "1e6" fail; a value out of range, such as
        // "3000000000" for an int, also fails and throws.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
        {
            throw new ArgumentException($"'{flag}' must be an integer, got '{value}'.");
        }

        return parsed;
    }

    private static long ParseLong(string value, string flag)
    {
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
        {
            throw new ArgumentException($"'{flag}' must be an integer, got '{value}'.");
        }

        return parsed;
    }

    private static void RequirePositive(long value, string flag)
    {
        // Zero and negative values are both rejected.
        if (value <= 0)
        {
            throw new ArgumentException($"'{flag}' must be a positive integer, got {value}.");
        }
    }
}
