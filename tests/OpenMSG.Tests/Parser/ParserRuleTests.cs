/*
 * Calls the parser's argument parsing, extraction budget and exception-to-error-code mapping
 * in-process, without launching the executable.
 */
using OpenMcdf;
using OpenMSG.Parser;
using OpenMSG.Parser.Cli;

namespace OpenMSG.Tests.Parser;

public sealed class ParserRuleTests
{
    [Fact]
    public void Arguments_LastRepeatedFlagWinsAndZeroAttachmentsIsAllowed()
    {
        // The repeated flag keeps its last value, and 0 is accepted as an attachment count.
        var parsed = ParserArguments.Parse(["--file", "a.msg", "--out", "o", "--max-attachment-count", "5", "--max-attachment-count", "0", "--temp", "t"]);

        Assert.Equal(0, parsed.MaxAttachmentCount);
        Assert.Equal("t", parsed.TempDirectory);
        // When --max-file-bytes is absent, the cap defaults to 3000 MiB.
        Assert.Equal(3000L * 1024 * 1024, parsed.MaxFileBytes);
    }

    [Theory]
    [InlineData("Missing value for '--out'", "--file", "a.msg", "--out")]
    [InlineData("'--max-recipient-count' must be an integer, got '1e3'", "--file", "a.msg", "--out", "o", "--max-recipient-count", "1e3")]
    [InlineData("'--handle' must be an integer, got 'seven'", "--handle", "seven", "--out", "o")]
    [InlineData("'--max-attachment-count' must be a non-negative integer, got -1", "--file", "a.msg", "--out", "o", "--max-attachment-count", "-1")]
    [InlineData("Unknown argument: '--FILE'", "--FILE", "a.msg", "--out", "o")]
    public void Arguments_RejectMalformedValues(string message, params string[] args)
    {
        // Messages are matched by Contains, and flag names are case-sensitive, so "--FILE" is
        // reported as unknown.
        var ex = Assert.Throws<ArgumentException>(() => ParserArguments.Parse(args));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void Budget_StaysExhaustedOnceAChargeIsRefused()
    {
        // From the assertions: the extracted total is 100, one inline image may be up to 10, and
        // inline images together up to 15.
        var budget = new ExtractionBudget(100, 10, 15);

        Assert.True(budget.TryChargeExtracted(60));
        // 60 + 40 = 100 fits exactly, but 60 + 41 = 101 does not, and that refusal sets Exhausted.
        Assert.False(budget.WouldExceed(40));
        Assert.False(budget.TryChargeExtracted(41));
        Assert.True(budget.Exhausted);
        // The latch refuses even a charge that would still fit.
        Assert.False(budget.TryChargeExtracted(1));
        // Once latched, even a zero-size check exceeds.
        Assert.True(budget.WouldExceed(0));
    }

    [Fact]
    public void Budget_RefusesNegativeSizes()
    {
        var budget = new ExtractionBudget(100, 10, 15);

        Assert.False(budget.WithinSingleImageLimit(-1));
        Assert.False(budget.TryChargeInlineImage(-1));
        Assert.False(budget.TryChargeExtracted(-1));
        // A negative extracted size also latches the budget.
        Assert.True(budget.Exhausted);
    }

    [Fact]
    public void Budget_InlineImagesHaveNoLatch()
    {
        var budget = new ExtractionBudget(100, 10, 15);

        Assert.True(budget.WithinSingleImageLimit(10));
        Assert.False(budget.WithinSingleImageLimit(11));
        Assert.True(budget.TryChargeInlineImage(10));
        // 10 is charged, then 10 + 6 = 16 exceeds 15 and is refused, then 10 + 5 = 15 fits, and
        // inline refusals never set Exhausted.
        Assert.False(budget.TryChargeInlineImage(6));
        Assert.True(budget.TryChargeInlineImage(5));
        Assert.False(budget.Exhausted);
    }

    /// <summary>
    /// Pairs each exception with its expected code. EndOfStream and InvalidData both give
    /// file_truncated, and an IOException carrying the given HResult gives disk_full while a plain
    /// one gives io_error.
    /// </summary>
    public static TheoryData<Exception, string> ErrorCodes => new()
    {
        { new FileNotFoundException(), "file_not_found" },
        { new SourceFileTooLargeException(2, 1), "file_too_large" },
        { new EndOfStreamException(), "file_truncated" },
        { new InvalidDataException(), "file_truncated" },
        { new FileFormatException("bad"), "invalid_format" },
        { new System.Security.Cryptography.CryptographicException(), "crypto_error" },
        { new UnauthorizedAccessException(), "access_denied" },
        { new System.Security.SecurityException(), "access_denied" },
        { new System.Runtime.InteropServices.COMException(), "com_error" },
        { new IOException("full", unchecked((int)0x80070070)), "disk_full" },
        { new IOException("locked"), "io_error" },
        { new InvalidOperationException(), "unexpected" },
    };

    [Theory]
    [MemberData(nameof(ErrorCodes))]
    public void MapErrorCode_PicksTheMostSpecificCode(Exception ex, string code)
    {
        // An exception not matched by a more specific rule, such as InvalidOperationException,
        // falls through to "unexpected".
        Assert.Equal(code, Program.MapErrorCode(ex));
    }
}
