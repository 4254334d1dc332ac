/*
 * Declares the Win32 entry points, constants and structures for starting the parser in an
 * AppContainer with inherited standard handles, waiting for it and releasing its handles. The
 * structs use sequential layout, so their field order and widths must match the native definitions
 * exactly, with BOOL as int and WORD as short. Functions marked SetLastError let callers read a
 * failure with Marshal.GetLastWin32Error; the userenv functions report failure through a returned
 * HRESULT instead.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace OpenMSG.Interop;

/// <summary>
/// Win32 functions, structures and constants used to start the parser in an AppContainer with
/// redirected standard handles.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Tells CreateProcess that lpStartupInfo is a STARTUPINFOEX carrying an attribute list;
    /// without it the list is ignored.
    /// </summary>
    public const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    public const uint CREATE_NO_WINDOW = 0x08000000;
    /// <summary>
    /// Goes in dwFlags so that hStdInput, hStdOutput and hStdError are used.
    /// </summary>
    public const int STARTF_USESTDHANDLES = 0x00000100;
    /// <summary>
    /// Passed as both mask and flags to SetHandleInformation to turn inheritance on.
    /// </summary>
    public const uint HANDLE_FLAG_INHERIT = 0x00000001;
    /// <summary>
    /// Limits inheritance to the handles listed in the attribute, rather than every inheritable
    /// handle.
    /// </summary>
    public const nint PROC_THREAD_ATTRIBUTE_HANDLE_LIST = 0x00020002;
    /// <summary>
    /// Its value is a SECURITY_CAPABILITIES naming the AppContainer SID the child runs in.
    /// </summary>
    public const nint PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES = 0x00020009;
    public const uint WAIT_OBJECT_0 = 0x00000000;

    // HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS), returned when the AppContainer profile exists.
    public const int E_ALREADY_EXISTS = unchecked((int)0x800700B7);

    /// <summary>
    /// A nonzero bInheritHandle makes the handles that CreatePipe returns inheritable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public int bInheritHandle;
    }

    /// <summary>
    /// Capabilities null with CapabilityCount 0 grants the container no capabilities; Reserved must
    /// stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_CAPABILITIES
    {
        public IntPtr AppContainerSid;
        public IntPtr Capabilities;
        public int CapabilityCount;
        public int Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// cb must be the struct's byte size, and that of STARTUPINFOEX when the extended flag is
        /// used.
        /// </summary>
        public int cb;
        public IntPtr lpReserved;
        public IntPtr lpDesktop;
        public IntPtr lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STARTUPINFOEX
    {
        /// <summary>
        /// Kept first so that a pointer to this struct is also a valid STARTUPINFO.
        /// </summary>
        public STARTUPINFO StartupInfo;
        public IntPtr lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        /// <summary>
        /// Both handles are owned by the caller and must be closed with CloseHandle.
        /// </summary>
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// nSize 0 asks for the default pipe buffer size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, ref SECURITY_ATTRIBUTES lpPipeAttributes, int nSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetHandleInformation(SafeHandle hObject, uint dwMask, uint dwFlags);

    /// <summary>
    /// With a zero list pointer it fails and writes the needed byte count to lpSize, so it is
    /// called once to size a buffer and again to fill it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);

    /// <summary>
    /// lpValue must stay valid until the list is deleted.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr attribute, IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);

    [DllImport("kernel32.dll")]
    public static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

    /// <summary>
    /// A StringBuilder is used because CreateProcessW may write into the command-line buffer.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CreateProcess(
        string lpApplicationName,
        StringBuilder lpCommandLine,
        IntPtr lpProcessAttributes,
        IntPtr lpThreadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool bInheritHandles,
        uint dwCreationFlags,
        IntPtr lpEnvironment,
        string lpCurrentDirectory,
        ref STARTUPINFOEX lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    /// <summary>
    /// Returns WAIT_OBJECT_0 when the object is signaled; a timeout of uint.MaxValue waits without
    /// limit.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Returns an HRESULT; E_ALREADY_EXISTS means the profile already exists, and
    /// DeriveAppContainerSidFromAppContainerName then gives its SID.
    /// </summary>
    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    public static extern int CreateAppContainerProfile(string pszAppContainerName, string pszDisplayName, string pszDescription, IntPtr pCapabilities, int dwCapabilityCount, out IntPtr ppSidAppContainerSid);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    public static extern int DeriveAppContainerSidFromAppContainerName(string pszAppContainerName, out IntPtr ppsidAppContainerSid);

    /// <summary>
    /// Releases a SID returned by either of the two userenv functions above.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern IntPtr FreeSid(IntPtr pSid);
}
