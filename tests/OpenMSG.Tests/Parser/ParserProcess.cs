/*
 * Test helper that writes .msg inputs with MsgKit into a temporary folder owned by the instance,
 * then runs the parser executable found next to the tests and captures its exit code, stdout and
 * stderr. Result deserializes stdout into the parse manifest through the source-generated JSON
 * context. Dispose deletes the folder, inputs and outputs together.
 */
using System.Diagnostics;
using System.Text.Json;
using MsgKit;
using OpenMSG.Core.ParserIpc;

namespace OpenMSG.Tests.Parser;

/// <summary>
/// Runs the built parser as its own process, as the viewer does, and writes the .msg inputs it
/// reads with MsgKit, so no binary fixture is kept.
/// </summary>
internal sealed class ParserProcess : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("openmsg-test-").FullName;

    /// <summary>
    /// Not created here; tests rely on the parser run to create it, and they delete it between
    /// runs.
    /// </summary>
    public string OutDir => Path.Combine(Dir, "out");

    public string WriteMsg(string name, Action<Email> fill)
    {
        string path = Path.Combine(Dir, name);
        // Every message gets this sender, subject and To recipient before fill runs, so fill can
        // add to them or override them.
        using var email = new Email(new Sender("alice@example.com", "Alice Example"), "Quarterly report");
        email.Recipients.AddTo("bob@example.com", "Bob");
        fill(email);
        // Saved before the using statement disposes the Email.
        email.Save(path);
        return path;
    }

    public static MemoryStream Bytes(string text) => new(System.Text.Encoding.ASCII.GetBytes(text));

    /// <summary>Runs the parser with <paramref name="args"/>; <paramref name="fd7"/> is opened as descriptor 7.</summary>
    public Result Run(string[] args, string? fd7 = null)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "OpenMSG.Parser.exe" : "OpenMSG.Parser");
        // With fd7, /bin/sh opens that file as descriptor 7 and then execs the parser, with $0 as
        // the executable and $@ as the arguments appended below.
        var start = new ProcessStartInfo(fd7 is null ? exe : "/bin/sh")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (fd7 is not null)
        {
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add("exec \"$0\" \"$@\" 7<\"$FD7\"");
            start.ArgumentList.Add(exe);
            // The path is passed through the environment, so the script needs no quoting for it.
            start.Environment["FD7"] = fd7;
        }
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot stall the child while this side waits on stdout.
        var stderr = process.StandardError.ReadToEndAsync();
        string stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return new Result(process.ExitCode, stdout, stderr.Result);
    }

    public Result Parse(string msgPath, params string[] extra) =>
        Run(["--file", msgPath, "--out", OutDir, .. extra]);

    public void Dispose() => Directory.Delete(Dir, recursive: true);

    internal sealed record Result(int ExitCode, string Stdout, string Stderr)
    {
        /// <summary>
        /// Deserialized again on each access.
        /// </summary>
        public ParseManifest Manifest => JsonSerializer.Deserialize(Stdout, ParserIpcJsonContext.Default.ParseManifest)!;

        /// <summary>
        /// Single throws unless exactly one attachment has that file name.
        /// </summary>
        public AttachmentManifest Attachment(string fileName) => Manifest.Attachments.Single(a => a.FileName == fileName);
    }
}
