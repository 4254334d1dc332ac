/*
 * Checks AttachmentSecurity's file-name sanitising and its content checks for executables and for
 * extensions that the content contradicts.
 */
using OpenMSG.Core;

namespace OpenMSG.Tests.Core;

public sealed class AttachmentSecurityTests
{
    /// <summary>
    /// Only the part after the last forward slash or backslash survives. A blank name, "..", or a
    /// name ending in a separator becomes UnnamedAttachment. Reserved characters and tabs turn into
    /// underscores, and trailing dots and spaces are trimmed. A device name, alone or before an
    /// extension, gains a leading underscore, while "console" does not.
    /// </summary>
    [Theory]
    [InlineData(null, "UnnamedAttachment")]
    [InlineData("   ", "UnnamedAttachment")]
    [InlineData("..", "UnnamedAttachment")]
    [InlineData(@"..\..\Windows\evil.dll", "evil.dll")]
    [InlineData("../../etc/passwd", "passwd")]
    [InlineData(@"C:\Users\a\report.pdf", "report.pdf")]
    [InlineData("dir/", "UnnamedAttachment")]
    [InlineData("a<b>c:d\"e|f?g*h.txt", "a_b_c_d_e_f_g_h.txt")]
    [InlineData("tab\there.txt", "tab_here.txt")]
    [InlineData("invoice.pdf.exe. . ", "invoice.pdf.exe")]
    [InlineData("CON", "_CON")]
    [InlineData("nul.txt", "_nul.txt")]
    [InlineData("com1.tar.gz", "_com1.tar.gz")]
    [InlineData("console.txt", "console.txt")]
    [InlineData("résumé 2026.docx", "résumé 2026.docx")]
    public void SanitiseFileName_KeepsNamesInsideTheFolder(string? input, string expected)
    {
        Assert.Equal(expected, AttachmentSecurity.SanitiseFileName(input));
    }

    /// <summary>
    /// A single byte and an empty array both give false, so a header too short to match is not
    /// executable.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x4D, 0x5A, 0x90, 0x00 }, true)]
    [InlineData(new byte[] { 0x7F, 0x45, 0x4C, 0x46, 0x02 }, true)]
    [InlineData(new byte[] { 0xCF, 0xFA, 0xED, 0xFE }, true)]
    [InlineData(new byte[] { 0xCA, 0xFE, 0xBA, 0xBE }, true)]
    [InlineData(new byte[] { 0x23, 0x21, 0x2F, 0x62 }, true)]
    [InlineData(new byte[] { 0x25, 0x50, 0x44, 0x46 }, false)]
    [InlineData(new byte[] { 0x4D }, false)]
    [InlineData(new byte[0], false)]
    public void IsExecutable_LooksAtContentOnly(byte[] header, bool expected)
    {
        Assert.Equal(expected, AttachmentSecurity.IsExecutable(header));
    }

    /// <summary>
    /// Extensions compare without regard to case. Executable content under a non-executable
    /// extension is spoofed, and so is a PDF header under .jpg; plain text under .pdf is not, and
    /// an empty extension never is.
    /// </summary>
    [Theory]
    [InlineData(".pdf", "MZ", true)]
    [InlineData(".PDF", "%PDF-1.7", false)]
    [InlineData(".jpg", "%PDF-1.7", true)]
    [InlineData(".docx", "PK\x03\x04", false)]
    [InlineData(".exe", "MZ", false)]
    [InlineData(".txt", "MZ", true)]
    [InlineData(".txt", "%PDF-1.7", false)]
    [InlineData(".pdf", "plain text", false)]
    [InlineData("", "MZ", false)]
    public void IsSpoofed_WhenContentContradictsTheExtension(string extension, string header, bool expected)
    {
        Assert.Equal(expected, AttachmentSecurity.IsSpoofed(extension, System.Text.Encoding.Latin1.GetBytes(header)));
    }
}
