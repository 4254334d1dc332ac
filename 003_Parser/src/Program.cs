/*
 * Entry point of the parser process. It enables UTF-7 and legacy code pages, parses the arguments,
 * runs the extraction, and writes one JSON manifest to standard output. Bad arguments produce only
 * a stderr message and exit code 2. Any exception from the run becomes a failure manifest with a
 * mapped error code, so stdout carries JSON whenever the arguments were accepted. The exit code is
 * 1 for failure and 0 otherwise, partial_success included.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.Json;
using OpenMcdf;
using OpenMSG.Core.ParserIpc;
using OpenMSG.Parser;
using OpenMSG.Parser.Cli;

internal class Program
{
    private static int Main(string[] args)
    {
        // Set before the providers are registered and before any message text is decoded.
        System.AppContext.SetSwitch("System.Text.Encoding.EnableUnsafeUTF7Encoding", true);
        Encoding.RegisterProvider(new Utf7FallbackEncodingProvider());
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // UTF8Encoding(false) writes no byte-order mark, so stdout begins directly with the JSON.
        Console.OutputEncoding = new UTF8Encoding(false);
        ParserArguments parsed;
        try
        {
            parsed = ParserArguments.Parse(args);
        }
        catch (ArgumentException argEx)
        {
            Console.Error.WriteLine("Error parsing arguments: " + argEx.Message);
            return 2;
        }

        // Redirect any remaining native temp file creation to the directory supplied by the caller.
        if (!string.IsNullOrEmpty(parsed.TempDirectory))
        {
            // This affects only this process and is done before Run, so temp files created during
            // extraction go to the supplied directory.
            Environment.SetEnvironmentVariable("TEMP", parsed.TempDirectory);
            Environment.SetEnvironmentVariable("TMP", parsed.TempDirectory);
        }

        ParseManifest manifest;
        try
        {
            manifest = ExtractionEngine.Run(parsed);
        }
        catch (Exception ex)
        {
            manifest = new ParseManifest
            {
                Status = "failure",
                ErrorCode = MapErrorCode(ex),
                ErrorMessage = ex.Message
            };
        }

        string jsonOutput = JsonSerializer.Serialize(manifest, ParserIpcJsonContext.Default.ParseManifest);
        Console.Out.Write(jsonOutput);
        Console.Out.Flush();

        return manifest.Status == "failure" ? 1 : 0;
    }

    /// <summary>
    /// Arms are tried in order; FileNotFoundException and EndOfStreamException derive from
    /// IOException, and the disk-full arm must precede the general IOException arm, or each would
    /// be reported as io_error.
    /// </summary>
    internal static string MapErrorCode(Exception ex) => ex switch
    {
        FileNotFoundException => "file_not_found",
        SourceFileTooLargeException => "file_too_large",
        EndOfStreamException or InvalidDataException => "file_truncated",
        OpenMcdf.FileFormatException => "invalid_format",
        System.Security.Cryptography.CryptographicException => "crypto_error",
        UnauthorizedAccessException or SecurityException => "access_denied",
        COMException => "com_error",
        // Windows error 112 (HRESULT 0x80070070) is ERROR_DISK_FULL.
        IOException io when io.HResult == unchecked((int)0x80070070) => "disk_full",
        IOException => "io_error",
        _ => "unexpected"
    };
}
