/*
 * Launch builds a command line for the parser executable and starts it through CreateParserProcess
 * with the .msg file handle and two pipe write ends. It then collects stdout and stderr while
 * waiting up to _timeout for the process to exit. Stdout is expected to hold the JSON manifest;
 * stderr only feeds the error message when no manifest arrives. Quote encodes every argument
 * value, including the executable path, so the child splits the line back into the same strings.
 * Every native handle and pipe end is released in the finally block, whichever way the method
 * leaves.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using OpenMSG.Core.ParserIpc;
using OpenMSG.Interop;

namespace OpenMSG.Helpers;

internal partial class ParserClient
{
    // Runs the parser once on msgFilePath and returns its manifest. The message goes to the child
    // as an inherited read handle (--handle), because a sandboxed process cannot open a path in
    // the user's folders; stdout and stderr come back through pipes.
    private ParseManifest Launch(
        string exePath,
        string msgFilePath,
        string outputDirectory,
        ParserOptions options,
        IntPtr appContainerSid)
    {
        string tempDirectory = Path.Combine(outputDirectory, "temp");
        Directory.CreateDirectory(tempDirectory);

        using SafeFileHandle msgHandle = File.OpenHandle(msgFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // An inherited handle keeps the same numeric value in the child, which is why the parent's
        // own value is what --handle carries below.
        NativeMethods.SetHandleInformation(msgHandle, NativeMethods.HANDLE_FLAG_INHERIT, NativeMethods.HANDLE_FLAG_INHERIT);

        var commandLine = new StringBuilder(Quote(exePath));
        // Flags go out bare and only values are quoted, so a switch like --allow-js stays one
        // token.
        void Add(string flag, string? value = null)
        {
            commandLine.Append(' ').Append(flag);
            if (value is not null) commandLine.Append(' ').Append(Quote(value));
        }

        // InvariantCulture keeps the numbers free of culture-specific formatting that the parser
        // might not read back.
        Add("--handle", msgHandle.DangerousGetHandle().ToInt64().ToString(CultureInfo.InvariantCulture));
        Add("--out", outputDirectory);
        Add("--temp", tempDirectory);
        Add("--max-file-bytes", options.MaxFileBytes.ToString(CultureInfo.InvariantCulture));
        Add("--max-attachment-bytes", options.MaxAttachmentBytes.ToString(CultureInfo.InvariantCulture));
        Add("--max-attachment-count", options.MaxAttachmentCount.ToString(CultureInfo.InvariantCulture));
        // Switches are passed only when on; their absence means off.
        if (options.BlockThirdPartyAssets) Add("--block-third-party");
        if (options.AllowJavaScript) Add("--allow-js");
        if (options.AllowExecutables) Add("--allow-executables");

        // These are declared null outside the try so finally disposes only the ends that were
        // actually created.
        SafeFileHandle? stdoutRead = null, stdoutWrite = null, stderrRead = null, stderrWrite = null;
        // default leaves both handles zero, which finally checks before closing them when process
        // creation fails.
        NativeMethods.PROCESS_INFORMATION process = default;
        try
        {
            PipeFactory.CreateStdioPipe(out stdoutRead, out stdoutWrite);
            PipeFactory.CreateStdioPipe(out stderrRead, out stderrWrite);
            process = CreateParserProcess(exePath, commandLine, outputDirectory, appContainerSid, msgHandle, stdoutWrite, stderrWrite);

            // The child holds its own copies now; closing ours lets the reads end when it exits.
            stdoutWrite.Dispose();
            stderrWrite.Dispose();
            using var stdoutStream = new FileStream(stdoutRead, FileAccess.Read);
            using var stderrStream = new FileStream(stderrRead, FileAccess.Read);
            // Both reads start before the wait, so a child that fills a pipe buffer is never left
            // blocked while the parent waits for it to exit.
            Task<string> stdout = new StreamReader(stdoutStream, Encoding.UTF8).ReadToEndAsync();
            Task<string> stderr = new StreamReader(stderrStream, Encoding.UTF8).ReadToEndAsync();

            // To WaitForSingleObject uint.MaxValue means wait forever, so the clamp keeps even a
            // huge timeout finite; a 30-second timeout passes 30000.
            uint wait = NativeMethods.WaitForSingleObject(process.hProcess, (uint)Math.Min(_timeout.TotalMilliseconds, uint.MaxValue - 1));
            // A timeout and a failed wait both end here.
            if (wait != NativeMethods.WAIT_OBJECT_0)
            {
                NativeMethods.TerminateProcess(process.hProcess, 1);
                throw new ParserLaunchException($"The parser did not finish within {_timeout.TotalSeconds:0} seconds and was stopped.");
            }

            // After exit the child's pipe copies are closed, so both reads reach end of stream and
            // finish.
            Task.WaitAll(stdout, stderr);
            NativeMethods.GetExitCodeProcess(process.hProcess, out uint exitCode);

            ParseManifest? manifest = null;
            try
            {
                // Empty or blank output leaves manifest null without trying to parse it.
                if (!string.IsNullOrWhiteSpace(stdout.Result))
                {
                    manifest = JsonSerializer.Deserialize(stdout.Result, ParserIpcJsonContext.Default.ParseManifest);
                }
            }
            catch (JsonException)
            {
                // Reported below with the parser's stderr.
            }

            // A null manifest covers blank output, unparseable JSON and the JSON literal null; the
            // exit code is only reported, never used to decide success.
            return manifest ?? throw new ParserLaunchException(
                $"The parser ended with exit code {exitCode} and no result. {stderr.Result.Trim()}");
        }
        finally
        {
            if (process.hThread != IntPtr.Zero) NativeMethods.CloseHandle(process.hThread);
            if (process.hProcess != IntPtr.Zero) NativeMethods.CloseHandle(process.hProcess);
            // These ends are still open here only if process creation threw before they were
            // closed above.
            stdoutWrite?.Dispose();
            stderrWrite?.Dispose();
            stdoutRead?.Dispose();
            stderrRead?.Dispose();
        }
    }

    // Quotes one command-line value by the rules CommandLineToArgvW reads back.
    private static string Quote(string value)
    {
        // Trace: a\"b becomes "a\\\"b", because backslashes before a quote are doubled plus one to
        // escape the quote; C:\dir\ becomes "C:\dir\\", because trailing backslashes sit before
        // the closing quote.
        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value)
        {
            // Backslashes are counted, not written, until the next character decides whether they
            // must be doubled.
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes before any character but a quote are literal and copied once.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }

        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
