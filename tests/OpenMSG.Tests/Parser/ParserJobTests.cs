/*
 * Runs the built parser executable end to end through ParserProcess, on .msg files that each test
 * writes with MsgKit, and checks the exit code, the JSON manifest on stdout and the files under
 * the output folder. Every message starts with the sender, subject and To recipient that WriteMsg
 * sets, which is why tests assert those values without setting them. Each test has its own
 * ParserProcess, so inputs and outputs stay in a per-test temporary folder that Dispose removes.
 */
using MsgKit;

namespace OpenMSG.Tests.Parser;

/// <summary>
/// The parser's jobs, each through the built program on a .msg written for the test.
/// </summary>
public sealed class ParserJobTests : IDisposable
{
    /// <summary>
    /// An HTML body with one remote image and no inline images, used for the third-party blocking
    /// test.
    /// </summary>
    private const string RemoteImageBody =
        "<html><head></head><body><p>Chart:</p><img src=\"https://images.example/chart.png\"></body></html>";

    // A 1x1 PNG, as an RTF \pict group.
    private const string RtfWithPicture =
        @"{\rtf1\ansi{\fonttbl\f0\fswiss Helvetica;}\f0\pard Hello {\b bold} world.\par" +
        @"{\pict\pngblip\picw1\pich1 89504e470d0a1a0a0000000d49484452000000010000000108060000001f15c489" +
        @"0000000d4944415478da63f8cfc0f01f0005000201a0a1a4b90000000049454e44ae426082}\par}";

    private readonly ParserProcess _parser = new();

    public void Dispose() => _parser.Dispose();

    /// <summary>
    /// A message combining Cc and Bcc recipients, hostile HTML, an inline image referenced by cid,
    /// an attachment whose name climbs folders, and a nested .msg.
    /// </summary>
    private string FullMessage() => _parser.WriteMsg("full.msg", email =>
    {
        email.Recipients.AddCc("carol@example.com", "Carol");
        email.Recipients.AddBcc("dave@example.com", "Dave");
        email.BodyHtml = "<html><head></head><body><p onclick=\"steal()\">Hi</p>" +
                         "<a href=\"javascript:steal()\">link</a><img src=\"cid:logo1\"></body></html>";
        // The last argument is the content ID logo1, which the body's cid:logo1 points at, and
        // which the manifest must report for logo.png.
        email.Attachments.Add(ParserProcess.Bytes("\x89PNG-data"), "logo.png", -1, true, "logo1");
        // The name contains parent-folder steps, and the test expects the file saved directly in
        // the output folder as notes.txt.
        email.Attachments.Add(ParserProcess.Bytes("notes"), @"..\..\notes.txt");
        // The inner message is saved to disk first and then attached, and it is looked up later by
        // its name inner.msg.
        email.Attachments.Add(_parser.WriteMsg("inner.msg", inner => inner.BodyText = "inner"));
    });

    [Fact]
    public void File_WritesSanitisedBodyAndSafelyNamedAttachments()
    {
        var result = _parser.Parse(FullMessage());

        Assert.Equal(0, result.ExitCode);
        var manifest = result.Manifest;
        Assert.Equal("success", manifest.Status);
        var email = manifest.Email!;
        // Sender and subject come from WriteMsg's defaults.
        Assert.Equal(("Alice Example", "alice@example.com", "Quarterly report"), (email.SenderDisplayName, email.SenderEmail, email.Subject));
        Assert.Equal(["bob@example.com"], email.To);
        Assert.Equal(["carol@example.com"], email.Cc);
        Assert.Equal(["dave@example.com"], email.Bcc);

        string body = File.ReadAllText(email.BodyHtmlPath);
        Assert.DoesNotContain("onclick", body);
        Assert.DoesNotContain("javascript:", body);
        // The inline image is rewritten to the asset host under its attachment's file name.
        Assert.Contains("src=\"https://msg-assets.local/logo.png\"", body);

        Assert.Equal("logo1", result.Attachment("logo.png").ContentId);
        var notes = result.Attachment("notes.txt");
        Assert.Equal(Path.Combine(_parser.OutDir, "notes.txt"), notes.Path);
        Assert.Equal("notes", File.ReadAllText(notes.Path!));
        var nested = result.Attachment("inner.msg");
        // The extracted nested message must itself parse successfully.
        Assert.Equal(0, _parser.Parse(nested.Path!).ExitCode);
    }

    [Fact]
    public void BlockThirdParty_AddsCspAndWritesUnblockedCopy()
    {
        string msg = _parser.WriteMsg("remote.msg", email => email.BodyHtml = RemoteImageBody);

        // Blocking writes two bodies: the main one carries a CSP, and a separate external copy has
        // no CSP and keeps the remote URL.
        var email = _parser.Parse(msg, "--block-third-party").Manifest.Email!;

        Assert.True(email.ContainsExternalResources);
        Assert.Contains("Content-Security-Policy", File.ReadAllText(email.BodyHtmlPath));
        string external = File.ReadAllText(email.BodyHtmlExternalPath!);
        Assert.DoesNotContain("Content-Security-Policy", external);
        Assert.Contains("https://images.example/chart.png", external);
    }

    [Fact]
    public void Handle_ReadsMessageFromInheritedDescriptor()
    {
        // Skipped on Windows, because Run hands over descriptor 7 through /bin/sh.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        string msg = _parser.WriteMsg("handle.msg", email => email.BodyText = "by handle");

        // Only --handle and --out are given, so a matching subject shows the message was read from
        // inherited descriptor 7.
        var result = _parser.Run(["--handle", "7", "--out", _parser.OutDir], fd7: msg);

        Assert.Equal(0, result.ExitCode);
        Assert.Equal("Quarterly report", result.Manifest.Email!.Subject);
    }

    [Fact]
    public void RtfOnlyBody_IsConvertedAndItsPicturesExtracted()
    {
        string msg = _parser.WriteMsg("rtf.msg", email => email.BodyRtf = RtfWithPicture);

        var email = _parser.Parse(msg).Manifest.Email!;

        string body = File.ReadAllText(email.BodyHtmlPath);
        Assert.Contains("<strong>bold</strong>", body);
        // Extracted RTF pictures are named rtf-image- followed by hex digits and served from the
        // asset host, and the file has to exist in the output folder.
        var image = System.Text.RegularExpressions.Regex.Match(body, @"https://msg-assets\.local/(rtf-image-[0-9a-f]+\.png)");
        Assert.True(image.Success, body);
        Assert.True(File.Exists(Path.Combine(_parser.OutDir, image.Groups[1].Value)));
    }

    [Fact]
    public void Utf7HtmlBody_IsDecoded()
    {
        string msg = _parser.WriteMsg("utf7.msg", email => email.BodyHtml = "<p>x</p>");
        // MsgKit writes the body as UTF-8; it is rewritten in UTF-7 under that codepage (65000).
        using (var root = OpenMcdf.RootStorage.Open(msg, FileMode.Open))
        {
            using (var props = root.OpenStream("__properties_version1.0"))
            {
                var bytes = new byte[props.Length];
                props.ReadExactly(bytes);
                // PR_INTERNET_CPID (0x3FDE, a long): the value follows the tag and the flags.
                props.Position = bytes.AsSpan().IndexOf([(byte)0x03, (byte)0x00, (byte)0xDE, (byte)0x3F]) + 8;
                // Overwrites the four bytes of the codepage value in place.
                props.Write(BitConverter.GetBytes(65000));
            }
            // The HTML body stream is emptied and refilled with ASCII-only UTF-7 text, which the
            // parser has to decode by the codepage.
            using var html = root.OpenStream("__substg1.0_10130102");
            html.SetLength(0);
            html.Write(System.Text.Encoding.ASCII.GetBytes("<p>Gr+APwA3w-e</p>"));
        }

        var email = _parser.Parse(msg).Manifest.Email!;

        // The expected text after UTF-7 decoding.
        Assert.Contains("<p>Grüße</p>", File.ReadAllText(email.BodyHtmlPath));
    }

    /// <summary>
    /// The base message for the limit tests has three recipients (To plus two Cc), a paragraph of
    /// 200 characters, two 10-byte text attachments and an executable-looking one, and the optional
    /// action can change it before it is saved.
    /// </summary>
    private string LimitsMessage(Action<Email>? more = null) => _parser.WriteMsg("limits.msg", email =>
    {
        email.Recipients.AddCc("carol@example.com", "Carol");
        email.Recipients.AddCc("erin@example.com", "Erin");
        email.BodyHtml = "<html><body><p>" + new string('x', 200) + "</p></body></html>";
        email.Attachments.Add(ParserProcess.Bytes("0123456789"), "a.txt");
        email.Attachments.Add(ParserProcess.Bytes("9876543210"), "b.txt");
        email.Attachments.Add(ParserProcess.Bytes("MZ\x90\0program"), "tool.exe");
        more?.Invoke(email);
    });

    [Fact]
    public void Executable_IsBlockedUnlessAllowed()
    {
        string msg = LimitsMessage();

        var blocked = _parser.Parse(msg).Attachment("tool.exe");
        // A blocked executable gets reason "executable" and no path, so nothing is written for it.
        Assert.Equal((true, "executable", null), (blocked.Blocked, blocked.BlockReason, blocked.Path));

        // Clears the previous run's output, so the second run's file check looks at fresh files
        // only.
        Directory.Delete(_parser.OutDir, true);
        var allowed = _parser.Parse(msg, "--allow-executables").Attachment("tool.exe");
        Assert.True(allowed.IsExecutable);
        Assert.True(File.Exists(allowed.Path));
    }

    [Theory]
    [InlineData("--max-attachment-count", "2", "tool.exe", "count_exceeded")]
    [InlineData("--max-attachment-bytes", "5", "a.txt", "too_large")]
    [InlineData("--max-total-bytes", "15", "b.txt", "total_size_exceeded")]
    [InlineData("--max-recipient-count", "2", null, "+1 more recipients omitted")]
    [InlineData("--max-html-bytes", "100", null, "too large to display safely")]
    [InlineData("--max-rtf-bytes", "100", null, "too large to display safely")]
    public void Limits_GivePartialSuccessWithTheirReason(string flag, string value, string? attachment, string expected)
    {
        // For the RTF limit the HTML body is dropped, so the RTF path is the one that meets the
        // limit.
        string msg = LimitsMessage(flag == "--max-rtf-bytes" ? email => { email.BodyHtml = null; email.BodyRtf = RtfWithPicture; } : null);

        // Worked cases: a count of 2 blocks the third attachment, tool.exe. A 5-byte cap blocks
        // a.txt at 10 bytes. A total of 15 takes a.txt (10) but refuses b.txt (10 + 10 = 20). Two
        // of three recipients gives "+1 more". The 200-character body is over the 100-byte cap.
        var result = _parser.Parse(msg, flag, value);

        // Hitting a limit still exits 0 and yields partial_success rather than failure.
        Assert.Equal(0, result.ExitCode);
        var manifest = result.Manifest;
        Assert.Equal("partial_success", manifest.Status);
        if (attachment is not null)
        {
            Assert.Equal(expected, result.Attachment(attachment).BlockReason);
        }
        else if (flag == "--max-recipient-count")
        {
            Assert.Equal(expected, manifest.Email!.RecipientsTruncatedMessage);
        }
        else
        {
            Assert.Contains(expected, File.ReadAllText(manifest.Email!.BodyHtmlPath));
        }
    }

    [Theory]
    [InlineData("missing", "file_not_found")]
    [InlineData("short", "file_truncated")]
    [InlineData("garbage", "invalid_format")]
    [InlineData("large", "file_too_large")]
    public void Failures_GiveFailureManifestAndExitOne(string input, string errorCode)
    {
        // The "missing" input is never written, so its path does not exist.
        string path = Path.Combine(_parser.Dir, input);
        string[] extra = [];
        switch (input)
        {
            case "short":
                // "short" is 100 zero bytes and "garbage" is 4096 'x' bytes, so each fails in a
                // different way.
                File.WriteAllBytes(path, new byte[100]);
                break;
            case "garbage":
                File.WriteAllBytes(path, Enumerable.Repeat((byte)'x', 4096).ToArray());
                break;
            case "large":
                path = _parser.WriteMsg("large.msg", email => email.BodyText = "big");
                // A valid message, made too large by a 1024-byte file cap.
                extra = ["--max-file-bytes", "1024"];
                break;
        }

        var result = _parser.Parse(path, extra);

        Assert.Equal(1, result.ExitCode);
        // The error code is checked as compact JSON in raw stdout, as well as through the parsed
        // manifest.
        Assert.Contains($"\"error_code\":\"{errorCode}\"", result.Stdout);
        Assert.Equal("failure", result.Manifest.Status);
        Assert.False(string.IsNullOrEmpty(result.Manifest.ErrorMessage));
    }

    [Theory]
    [InlineData("--file", "x.msg", "--out", "o", "--bogus")]
    [InlineData("--file", "x.msg")]
    [InlineData("--file", "x.msg", "--handle", "7", "--out", "o")]
    [InlineData("--out", "o")]
    [InlineData("--file", "x.msg", "--out", "o", "--max-total-bytes", "0")]
    public void BadArguments_ExitTwoWithMessageOnStderrOnly(params string[] args)
    {
        // The cases are an unknown flag, a missing --out, both --file and --handle, no input at
        // all, and a zero total-size limit, and each must exit 2 with stdout empty.
        var result = _parser.Run(args);

        Assert.Equal(2, result.ExitCode);
        Assert.Equal(string.Empty, result.Stdout);
        Assert.StartsWith("Error parsing arguments:", result.Stderr);
    }
}
