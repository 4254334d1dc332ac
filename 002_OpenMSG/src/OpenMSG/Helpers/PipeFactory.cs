using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using OpenMSG.Interop;

namespace OpenMSG.Helpers;

// Anonymous pipes handed to the parser as its stdout/stderr capture handles.
internal static class PipeFactory
{
    // Creates a pipe: `read` stays with the caller, `write` is handed to the child
    // as a stdout/stderr capture handle. The pipe is created inheritable via
    // SECURITY_ATTRIBUTES, then the read end is made non-inheritable.
    public static void CreateStdioPipe(out SafeFileHandle read, out SafeFileHandle write)
    {
        var sa = new NativeMethods.SECURITY_ATTRIBUTES
        {
            nLength = Marshal.SizeOf<NativeMethods.SECURITY_ATTRIBUTES>(),
            bInheritHandle = 1,
        };
        // A size of 0 asks the system for its default pipe buffer size.
        if (!NativeMethods.CreatePipe(out read, out write, ref sa, 0))
        {
            throw new ParserLaunchException($"CreatePipe failed: {Marshal.GetLastWin32Error()}");
        }
        // Without clearing inherit on the read end, the child would hold its own reader and the
        // caller would not see end-of-stream when the child exits; the return value is not
        // checked.
        NativeMethods.SetHandleInformation(read, NativeMethods.HANDLE_FLAG_INHERIT, 0);
    }
}
