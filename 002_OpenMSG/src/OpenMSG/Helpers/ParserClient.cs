using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using OpenMSG.Core;
using OpenMSG.Core.ParserIpc;
using OpenMSG.Interop;

namespace OpenMSG.Helpers;

// Runs each .msg extraction in an OpenMSG.Parser.exe process launched inside an
// AppContainer (CreateProcess + PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES).
//   If the sandboxed launch fails, the parser runs without isolation only when the
//   user has opted in via IAppConfig.AllowSandboxEscape; that fallback is logged as
//   a warning (event 2005). Otherwise the operation is blocked.
internal partial class ParserClient
{
    private readonly IAppContainerManager _container;
    private readonly IAuditService _audit;
    private readonly IAppConfig _config;
    private readonly TimeSpan _timeout;

    public ParserClient(
        IAppContainerManager container,
        IAuditService audit,
        IAppConfig config,
        TimeSpan? timeout = null)
    {
        _container = container;
        _audit = audit;
        _config = config;
        // A null timeout defaults to five minutes.
        _timeout = timeout ?? TimeSpan.FromMinutes(5);
    }

    // Parses the document at msgFilePath, extracting under outputDirectory, and
    // returns the parser's manifest.
    public async Task<ParseManifest> ParseAsync(
        string msgFilePath,
        string outputDirectory,
        ParserOptions options)
    {
        string exePath = LocateParserExe();
        Directory.CreateDirectory(outputDirectory);

        // The CreateProcess*/WaitForSingleObject sequence blocks; run it on a pool thread.
        return await Task.Run(() =>
        {
            // Write access is granted before any launch, including an unsandboxed one, so a failed
            // grant blocks the operation either way.
            if (!_container.GrantWriteAccess(outputDirectory))
            {
                throw new ParserLaunchException(
                    "Failed to grant the parser write access to the extraction directory. Check disk permissions.");
            }

            // Isolation is the default posture. If the AppContainer
            // profile could not be created (Sid == IntPtr.Zero) we do NOT silently
            // degrade to an unsandboxed launch: it runs only with the opt-in and is
            // audited as event 2005. The runtime-failure path below
            // mirrors: a CreateProcess failure under a non-null SID may only fall
            // back to an unsandboxed launch when the user has explicitly opted in
            // via IAppConfig.AllowSandboxEscape. If the opt-in is unset, we
            // terminate the operation instead.
            if (_container.Sid == IntPtr.Zero)
            {
                if (!_config.AllowSandboxEscape)
                {
                    throw new SecurityException(
                        "Parser sandbox isolation is mandatory but the AppContainer profile could not be created. The operation was blocked.");
                }

                _audit.LogWarning(2005,
                    "Parser AppContainer profile could not be created; the .msg parser ran WITHOUT sandbox isolation. " +
                    $"User: {Environment.UserName}.");
            }

            try
            {
                return Launch(exePath, msgFilePath, outputDirectory, options, _container.Sid);
            }
            catch (SandboxLaunchFailedException ex) when (_container.Sid != IntPtr.Zero)
            {
                if (!_config.AllowSandboxEscape)
                {
                    throw new SecurityException(
                        $"Parser sandbox isolation is mandatory and could not be established. The operation was blocked. ({ex.Message})",
                        ex);
                }

                // The warning is written before the unsandboxed launch, so it is recorded even if
                // that launch then fails.
                _audit.LogWarning(2005,
                    "Parser AppContainer sandbox was unavailable; the .msg parser ran WITHOUT sandbox isolation. " +
                    $"Detail: {ex.Message}. User: {Environment.UserName}.");
                // The retry passes IntPtr.Zero explicitly, so the second attempt never adds the
                // capabilities attribute and any failure surfaces as ParserLaunchException.
                return Launch(exePath, msgFilePath, outputDirectory, options, IntPtr.Zero);
            }
        });
    }

    // The parser reports expected failures in the manifest `error_code` field.
    // Throws the matching exception; unknown codes map to IOException.
    public static void ThrowIfFailed(ParseManifest manifest)
    {
        // Any status other than "failure", including null, returns without throwing.
        if (manifest.Status != "failure") return;
        string msg = manifest.ErrorMessage ?? "The parser reported an unknown error.";
        Exception ex = manifest.ErrorCode switch
        {
            "file_not_found" => new FileNotFoundException(msg),
            "file_truncated" => new InvalidDataException(msg),
            "invalid_format" => new MsgFormatException(msg),
            "disk_full"      => new IOException(msg, unchecked((int)0x80070070)),
            "crypto_error"   => new CryptographicException(msg),
            "access_denied"  => new UnauthorizedAccessException(msg),
            "com_error"      => new COMException(msg),
            "file_too_large" => new IOException(msg),
            _                => new IOException(msg),
        };
        throw ex;
    }

    /// <summary>
    /// The Parser subfolder is tried before the application directory itself, so a copy there wins
    /// if both exist.
    /// </summary>
    private static string LocateParserExe()
    {
        string appDir = AppContext.BaseDirectory;
        string candidate = Path.Combine(appDir, "Parser", "OpenMSG.Parser.exe");
        if (File.Exists(candidate)) return candidate;
        candidate = Path.Combine(appDir, "OpenMSG.Parser.exe");
        if (File.Exists(candidate)) return candidate;
        throw new ParserLaunchException(
            $"OpenMSG.Parser.exe was not found under {appDir}. The installation appears to be damaged.");
    }

    private static NativeMethods.PROCESS_INFORMATION CreateParserProcess(
        string exePath,
        StringBuilder commandLine,
        string workingDirectory,
        IntPtr appContainerSid,
        SafeFileHandle messageHandle,
        SafeFileHandle stdoutWrite,
        SafeFileHandle stderrWrite)
    {
        // A zero SID means an unsandboxed launch: only the handle-list attribute is added, so the
        // list is sized for one attribute instead of two.
        bool isolated = appContainerSid != IntPtr.Zero;
        int attributeCount = isolated ? 2 : 1;

        // Everything allocated below (the inherit-handle array, the attribute list
        // and the SECURITY_CAPABILITIES block) is unmanaged memory that is freed on
        // every path, including a failure to create the list or a CreateProcess failure.
        IntPtr attrList = IntPtr.Zero;
        IntPtr handlesPtr = IntPtr.Zero;
        IntPtr capsPtr = IntPtr.Zero;
        try
        {
            // Handle whitelist: only the message handle and the two pipe write ends
            // (PROC_THREAD_ATTRIBUTE_HANDLE_LIST) are inherited by the child.
            IntPtr[] handles =
            {
                messageHandle.DangerousGetHandle(),
                stdoutWrite.DangerousGetHandle(),
                stderrWrite.DangerousGetHandle(),
            };
            // Eight bytes per handle assumes a 64-bit process; the same 8 * handles.Length is
            // passed as the attribute size below, so both must change together.
            handlesPtr = Marshal.AllocHGlobal(8 * handles.Length);
            Marshal.Copy(handles, 0, handlesPtr, handles.Length);

            IntPtr attrSize = IntPtr.Zero;
            // The first call only asks for the buffer size: it fails by design and writes the
            // required byte count into attrSize, so its result is not checked.
            NativeMethods.InitializeProcThreadAttributeList(IntPtr.Zero, attributeCount, 0, ref attrSize);
            attrList = Marshal.AllocHGlobal(attrSize);
            if (!NativeMethods.InitializeProcThreadAttributeList(attrList, attributeCount, 0, ref attrSize))
            {
                throw new ParserLaunchException($"InitializeProcThreadAttributeList failed: {Marshal.GetLastWin32Error()}");
            }

            if (!NativeMethods.UpdateProcThreadAttribute(
                    attrList,
                    0,
                    NativeMethods.PROC_THREAD_ATTRIBUTE_HANDLE_LIST,
                    handlesPtr,
                    8 * handles.Length,
                    IntPtr.Zero,
                    IntPtr.Zero))
            {
                throw new ParserLaunchException($"UpdateProcThreadAttribute(handles) failed: {Marshal.GetLastWin32Error()}");
            }

            if (isolated)
            {
                var capabilities = new NativeMethods.SECURITY_CAPABILITIES
                {
                    AppContainerSid = appContainerSid,
                };
                capsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.SECURITY_CAPABILITIES>());
                Marshal.StructureToPtr(capabilities, capsPtr, false);
                if (!NativeMethods.UpdateProcThreadAttribute(
                        attrList,
                        0,
                        NativeMethods.PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES,
                        capsPtr,
                        Marshal.SizeOf<NativeMethods.SECURITY_CAPABILITIES>(),
                        IntPtr.Zero,
                        IntPtr.Zero))
                {
                    throw new ParserLaunchException($"UpdateProcThreadAttribute(capabilities) failed: {Marshal.GetLastWin32Error()}");
                }
            }

            var startupInfoEx = new NativeMethods.STARTUPINFOEX
            {
                StartupInfo = new NativeMethods.STARTUPINFO
                {
                    cb = Marshal.SizeOf<NativeMethods.STARTUPINFOEX>(),
                    dwFlags = NativeMethods.STARTF_USESTDHANDLES,
                    hStdInput = IntPtr.Zero,
                    hStdOutput = stdoutWrite.DangerousGetHandle(),
                    hStdError = stderrWrite.DangerousGetHandle(),
                },
                lpAttributeList = attrList,
            };

            if (!NativeMethods.CreateProcess(
                    exePath,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    bInheritHandles: true,
                    dwCreationFlags: NativeMethods.EXTENDED_STARTUPINFO_PRESENT | NativeMethods.CREATE_NO_WINDOW,
                    lpEnvironment: IntPtr.Zero,
                    lpCurrentDirectory: workingDirectory,
                    lpStartupInfo: ref startupInfoEx,
                    out NativeMethods.PROCESS_INFORMATION processInfo))
            {
                int error = Marshal.GetLastWin32Error();
                string detail = $"{error}: {new Win32Exception(error).Message}";
                // Failure under isolation should be recoverable; failure without should be fatal.
                if (isolated)
                {
                    throw new SandboxLaunchFailedException($"CreateProcess failed with error {detail}");
                }
                throw new ParserLaunchException($"Failed to launch the parser (error {detail}).");
            }
            return processInfo;
        }
        finally
        {
            // The attribute list is deleted before its memory is freed, and only if the allocation
            // happened; a failure before AllocHGlobal leaves attrList at zero and skips both
            // calls.
            if (attrList != IntPtr.Zero)
            {
                NativeMethods.DeleteProcThreadAttributeList(attrList);
                Marshal.FreeHGlobal(attrList);
            }
            // The handle array and capabilities block must outlive CreateProcess because the
            // attribute list points into them, which is why they are freed only here.
            if (handlesPtr != IntPtr.Zero) Marshal.FreeHGlobal(handlesPtr);
            if (capsPtr != IntPtr.Zero) Marshal.FreeHGlobal(capsPtr);
        }
    }
}
