using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using MsgReader.Outlook;
using OpenMSG.Core;
using OpenMSG.Core.ParserIpc;
using OpenMSG.Parser.Cli;

namespace OpenMSG.Parser;

/// <summary>
/// Thrown when the input file exceeds the configured size limit before any content is parsed.
/// The caller maps this to the file_too_large error code.
/// </summary>
public sealed class SourceFileTooLargeException : Exception
{
    /// <summary>
    /// Sizes are shown in whole MB, rounded down; for example, 3,500,000,000 bytes shows as 3337
    /// MB.
    /// </summary>
    public SourceFileTooLargeException(long actualBytes, long maxBytes)
        : base($"The file is too large to open (size: {actualBytes / (1024 * 1024)} MB, limit: {maxBytes / (1024 * 1024)} MB).")
    {
    }
}

public static class ExtractionEngine
{
    private const string BodySuppressedPlaceholder = "<html><body><p>The message body is too large to display safely and has been suppressed.</p></body></html>";
    private const string NoBodySentinel = "<html><body><p>No HTML content available.</p></body></html>";

    /// <summary>
    /// Parses the supplied arguments and mail file, returning a denormalised manifest ready for serialization.
    /// </summary>
    public static ParseManifest Run(ParserArguments args)
    {
        // With --handle, the stream takes ownership of the inherited handle and closes it when
        // disposed.
        using Stream inputStream = OpenSource(args);

        // Validate minimum viable size (a .msg is at least 512 bytes of header).
        if (inputStream.Length < 512)
        {
            throw new InvalidDataException($"The file appears to be empty or truncated ({inputStream.Length} bytes). A valid .msg file must be at least 512 bytes.");
        }

        // Validate maximum size BEFORE passing to MsgReader.
        if (inputStream.Length > args.MaxFileBytes)
        {
            throw new SourceFileTooLargeException(inputStream.Length, args.MaxFileBytes);
        }

        Directory.CreateDirectory(args.OutputDirectory);

        var budget = new ExtractionBudget(args.MaxTotalExtractedBytes, args.MaxInlineImageBytes, args.MaxTotalInlineImageBytes);

        // The stream is handed to MsgReader; the leaveOpen-style flag is false.
        using var outlookMessage = new MsgReader.Outlook.Storage.Message(inputStream, FileAccess.Read, false);

        var manifest = new ParseManifest { Status = "success" };

        var emailManifest = new EmailManifest
        {
            SenderDisplayName = outlookMessage.Sender?.DisplayName ?? string.Empty,
            SenderEmail = outlookMessage.Sender?.Email ?? string.Empty,
            SentOnIso = outlookMessage.SentOn?.ToString("o"),
            Subject = outlookMessage.Subject ?? string.Empty
        };

        // Map recipients to To/Cc/Bcc.
        foreach (var recipient in outlookMessage.Recipients)
        {
            // Recipients with no address are skipped and do not count toward the cap.
            if (recipient?.Email == null || string.IsNullOrEmpty(recipient.Email))
            {
                continue;
            }

            // Cap per-recipient list memory. A single message can claim an unbounded
            // number of recipients; beyond the cap we mark the parse as partial and stop.
            if (emailManifest.To.Count + emailManifest.Cc.Count + emailManifest.Bcc.Count >= args.MaxRecipientCount)
            {
                // Counts every remaining entry, including any without an address that would have
                // been skipped. For example, with 1500 recipients and 1000 kept, this gives "+500
                // more".
                emailManifest.RecipientsTruncatedMessage = $"+{outlookMessage.Recipients.Count - (emailManifest.To.Count + emailManifest.Cc.Count + emailManifest.Bcc.Count)} more recipients omitted";
                manifest.Status = "partial_success";
                break;
            }

            switch (recipient.Type)
            {
                case RecipientType.To:
                    emailManifest.To.Add(recipient.Email);
                    break;
                case RecipientType.Cc:
                    emailManifest.Cc.Add(recipient.Email);
                    break;
                case RecipientType.Bcc:
                    emailManifest.Bcc.Add(recipient.Email);
                    break;
            }
        }

        // S/MIME info from the message's signature properties and signing certificate.
        if (outlookMessage.SignatureIsValid.HasValue || outlookMessage.SignedCertificate != null)
        {
            emailManifest.SmimeInfo = new SmimeInfo
            {
                IsSigned = true,
                SignatureIsValid = outlookMessage.SignatureIsValid,
                SignedBy = outlookMessage.SignedBy,
                SignedOnIso = outlookMessage.SignedOn?.ToString("o"),
                CertificateThumbprint = outlookMessage.SignedCertificate?.Thumbprint,
                CertificateSubject = outlookMessage.SignedCertificate?.Subject
            };
        }

        // Attachments are extracted before the body so their Content-IDs are in the map when cid:
        // links are rewritten.
        var cidToFileMap = ExtractAttachments(outlookMessage, args, manifest, budget);

        string htmlBodyContent = outlookMessage.BodyHtml ?? string.Empty;

        if (string.IsNullOrEmpty(htmlBodyContent))
        {
            if (outlookMessage.BodyRtf is not null)
            {
                // The RTF size check runs before RtfPipe converts it, so an oversized RTF body is
                // never converted.
                if (ExceedsByteBudget(outlookMessage.BodyRtf.Length, args.MaxRtfBodyBytes))
                {
                    htmlBodyContent = BodySuppressedPlaceholder;
                    manifest.Status = "partial_success";
                }
                else
                {
                    htmlBodyContent = RtfPipe.Rtf.ToHtml(outlookMessage.BodyRtf);
                    htmlBodyContent = InlineImageExtractor.ExtractDataUriImages(htmlBodyContent, args.OutputDirectory, cidToFileMap, budget);
                }
            }
            else
            {
                htmlBodyContent = NoBodySentinel;
            }
        }

        // Applies to HTML produced from RTF as well, and to the placeholder text.
        if (ExceedsByteBudget(htmlBodyContent.Length, args.MaxHtmlBodyBytes))
        {
            htmlBodyContent = BodySuppressedPlaceholder;
            manifest.Status = "partial_success";
        }

        emailManifest.ContainsExternalResources = HtmlSanitiser.ContainsExternalResources(htmlBodyContent);

        string sanitizedStandard = HtmlSanitiser.SanitiseHtml(
            htmlBodyContent,
            cidToFileMap,
            blockThirdPartyAssets: args.BlockThirdPartyAssets,
            allowJavaScript: args.AllowJavaScript);

        emailManifest.BodyHtmlPath = WriteBodyFile(args.OutputDirectory, "body.html", sanitizedStandard);

        // A second copy that allows third-party assets is written only when the body has external
        // resources.
        if (emailManifest.ContainsExternalResources)
        {
            string sanitizedExternal = HtmlSanitiser.SanitiseHtml(
                htmlBodyContent,
                cidToFileMap,
                blockThirdPartyAssets: false,
                allowJavaScript: args.AllowJavaScript);
            emailManifest.BodyHtmlExternalPath = WriteBodyFile(args.OutputDirectory, "body.external.html", sanitizedExternal);
        }

        manifest.Email = emailManifest;
        return manifest;
    }

    /// <summary>
    /// Opens the input stream from either an inherited file handle or a file path.
    /// </summary>
    private static Stream OpenSource(ParserArguments args)
    {
        if (args.HandleId is { } id)
        {
            // Ownership is taken here, so the handle is closed with the stream.
            var safeHandle = new SafeFileHandle(new IntPtr(id), ownsHandle: true);
            return new FileStream(safeHandle, FileAccess.Read);
        }

        // FileShare.ReadWrite lets other processes keep the file open; FileOptions.SequentialScan hints
        // to the OS cache manager that we read front-to-back.
        if (!File.Exists(args.FilePath))
        {
            throw new FileNotFoundException("Source file does not exist: " + args.FilePath, args.FilePath);
        }

        return new FileStream(
            args.FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            bufferSize: 81920,
            options: FileOptions.SequentialScan);
    }

    /// <summary>
    /// Extracts each attachment to disk, applying per-file size gates, the global extraction
    /// budget, and per-attachment traversal checks. Returns a CID-to-file-path map so the HTML
    /// sanitiser can rewrite <c>cid:</c> src references to local paths.
    /// </summary>
    private static Dictionary<string, string> ExtractAttachments(
        MsgReader.Outlook.Storage.Message outlookMessage,
        ParserArguments args,
        ParseManifest manifest,
        ExtractionBudget budget)
    {
        var cidToFileMap = new Dictionary<string, string>();

        foreach (var attachmentObject in outlookMessage.Attachments)
        {
            // Cap attachment count per message. After the cap, remaining attachments are
            // listed as blocked but not extracted.
            if (manifest.Attachments.Count >= args.MaxAttachmentCount)
            {
                string blockedName = attachmentObject switch
                {
                    MsgReader.Outlook.Storage.Attachment blockedFile => AttachmentSecurity.SanitiseFileName(blockedFile.FileName),
                    MsgReader.Outlook.Storage.Message blockedMessage => AttachmentSecurity.SanitiseFileName(blockedMessage.FileName ?? "UnnamedMessage.msg"),
                    _ => AttachmentSecurity.SanitiseFileName(null)
                };
                manifest.Attachments.Add(new AttachmentManifest
                {
                    FileName = blockedName,
                    Blocked = true,
                    BlockReason = "count_exceeded"
                });
                manifest.Status = "partial_success";

                // Past twice the cap, add a single summary entry for the rest and stop.
                if (manifest.Attachments.Count > args.MaxAttachmentCount * 2)
                {
                    manifest.Attachments.Add(new AttachmentManifest
                    {
                        FileName = $"+{outlookMessage.Attachments.Count - manifest.Attachments.Count} more attachments blocked",
                        Blocked = true,
                        BlockReason = "count_exceeded"
                    });
                    break;
                }
                continue;
            }

            // The record is added before extraction, so an attachment that throws still shows up
            // in the manifest.
            var currentAttachmentRecord = new AttachmentManifest();
            manifest.Attachments.Add(currentAttachmentRecord);

            try
            {
                switch (attachmentObject)
                {
                    case MsgReader.Outlook.Storage.Attachment regularFile:
                    {
                        ExtractRegularAttachment(regularFile, args, currentAttachmentRecord, cidToFileMap, budget);
                        break;
                    }

                    case MsgReader.Outlook.Storage.Message nestedMessage:
                    {
                        // Centralize filename sanitization for nested .msg attachments.
                        currentAttachmentRecord.FileName = AttachmentSecurity.SanitiseFileName(nestedMessage.FileName ?? $"UnnamedMessage_{Guid.NewGuid()}.msg");
                        string nestedPath = UniquePath(args.OutputDirectory, currentAttachmentRecord.FileName);

                        // A pre-check on the declared size avoids serialising a nested message
                        // that could never fit; the real byte count is still charged after Save.
                        if (nestedMessage.Size is not null && budget.WouldExceed(nestedMessage.Size.Value))
                        {
                            currentAttachmentRecord.Blocked = true;
                            currentAttachmentRecord.BlockReason = "total_size_exceeded";
                            // Inside a switch in a foreach loop, continue moves straight on to the
                            // next attachment.
                            continue;
                        }

                        using var buffer = new MemoryStream();
                        nestedMessage.Save(buffer);
                        long bytesWritten = buffer.Length;

                        if (!budget.TryChargeExtracted(bytesWritten))
                        {
                            currentAttachmentRecord.Blocked = true;
                            currentAttachmentRecord.BlockReason = "total_size_exceeded";
                            continue;
                        }

                        buffer.Position = 0;
                        using (var fileStream = System.IO.File.OpenWrite(nestedPath))
                        {
                            buffer.CopyTo(fileStream);
                        }

                        currentAttachmentRecord.Path = nestedPath;
                        currentAttachmentRecord.SizeBytes = bytesWritten;
                        break;
                    }

                    default:
                    {
                        currentAttachmentRecord.FileName = AttachmentSecurity.SanitiseFileName(null);
                        currentAttachmentRecord.Error = $"Unsupported attachment type '{attachmentObject?.GetType().Name}'.";
                        // Unknown attachment kinds are reported as a partial success rather than a
                        // hard failure so the rest of the message is still usable.
                        manifest.Status = "partial_success";
                        break;
                    }
                }
            }
            catch (IOException ioEx) when (ioEx.HResult == unchecked((int)0x80070070))
            {
                // Disk full during attachment write - mark blocked and record disk_full as the error.
                currentAttachmentRecord.Blocked = true;
                currentAttachmentRecord.BlockReason = "extraction_failed";
                currentAttachmentRecord.Error = "disk_full";
                manifest.Status = "partial_success";
            }
            catch (Exception ex)
            {
                // Catch every remaining error individually so one bad attachment doesn't kill the batch.
                currentAttachmentRecord.Blocked = true;
                currentAttachmentRecord.BlockReason = "extraction_failed";
                currentAttachmentRecord.Error = ex.Message;
                manifest.Status = "partial_success";
            }
        }

        // An attachment held back by a size limit leaves the run a partial success.
        if (manifest.Attachments.Any(a => a.BlockReason is "too_large" or "total_size_exceeded"))
        {
            manifest.Status = "partial_success";
        }

        return cidToFileMap;
    }

    private static void ExtractRegularAttachment(
        MsgReader.Outlook.Storage.Attachment attachment,
        ParserArguments args,
        AttachmentManifest manifest,
        Dictionary<string, string> cidToFileMap,
        ExtractionBudget budget)
    {
        // Sanitize user-controlled file names before they ever land in the manifest.
        manifest.FileName = AttachmentSecurity.SanitiseFileName(attachment.FileName);

        byte[] data = attachment.Data ?? Array.Empty<byte>();
        manifest.SizeBytes = data.Length;

        // Takes at most RequiredHeaderLength leading bytes to sniff the content; a shorter file is
        // checked whole.
        byte[] header = data.Length >= AttachmentSecurity.RequiredHeaderLength
            ? data[..AttachmentSecurity.RequiredHeaderLength]
            : data;

        manifest.IsExecutable = AttachmentSecurity.IsExecutable(header);
        manifest.IsSpoofed = AttachmentSecurity.IsSpoofed(Path.GetExtension(manifest.FileName), header);

        // Per-attachment size gate (orthogonal to the global budget below).
        if (manifest.SizeBytes > args.MaxAttachmentBytes)
        {
            manifest.Blocked = true;
            manifest.BlockReason = "too_large";
            return;
        }

        // Toggle-gated executable block.
        if (manifest.IsExecutable && !args.AllowExecutables)
        {
            manifest.Blocked = true;
            manifest.BlockReason = "executable";
            return;
        }

        // Global extraction budget - last gate so blocked items don't waste budget.
        if (!budget.TryChargeExtracted(manifest.SizeBytes))
        {
            manifest.Blocked = true;
            manifest.BlockReason = "total_size_exceeded";
            return;
        }

        string outputPath = UniquePath(args.OutputDirectory, manifest.FileName);
        System.IO.File.WriteAllBytes(outputPath, data);
        manifest.Path = outputPath;

        if (!string.IsNullOrEmpty(attachment.ContentId))
        {
            // Angle brackets are removed so the key matches the bare id used in cid: references.
            string cleanCid = attachment.ContentId.Trim('<', '>');
            manifest.ContentId = cleanCid;
            cidToFileMap[cleanCid] = outputPath;
        }
    }

    /// <summary>
    /// Returns a target path under <paramref name="directory"/> for <paramref name="preferredName"/>
    /// that does not already exist on disk. Appends a (n) suffix on collision, mimicking Outlook's
    /// behaviour and avoiding silent overwrites of the message body or other attachments.
    /// </summary>
    private static string UniquePath(string directory, string preferredName)
    {
        string candidate = Path.Combine(directory, preferredName);
        if (!System.IO.File.Exists(candidate))
        {
            return candidate;
        }

        string stem = Path.GetFileNameWithoutExtension(preferredName);
        string ext = Path.GetExtension(preferredName);

        // Tries "name (2).ext" up to "name (10000).ext", then falls back to a GUID suffix. This
        // check is not atomic with the write that follows.
        for (int n = 2; n <= 10000; n++)
        {
            candidate = Path.Combine(directory, $"{stem} ({n}){ext}");
            if (!System.IO.File.Exists(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine(directory, $"{stem}_{Guid.NewGuid():N}{ext}");
    }

    private static string WriteBodyFile(string outputDirectory, string fileName, string content)
    {
        string path = UniquePath(outputDirectory, fileName);
        // Explicit UTF-8 so non-ASCII content round-trips correctly on every locale.
        System.IO.File.WriteAllText(path, content, System.Text.Encoding.UTF8);
        return path;
    }

    private static bool ExceedsByteBudget(int charCount, long maxByteCount)
    {
        // Estimate the size as two bytes per UTF-16 char.
        return (long)charCount * 2 > maxByteCount;
    }
}
