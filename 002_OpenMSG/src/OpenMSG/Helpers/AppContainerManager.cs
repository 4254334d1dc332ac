using System.Security.AccessControl;
using System.Security.Principal;
using OpenMSG.Interop;

namespace OpenMSG.Helpers;

/// <summary>
/// The AppContainer profile the parser runs in. The profile is created on first use and its SID
/// derived from the name on later runs.
/// </summary>
internal sealed class AppContainerManager : IAppContainerManager
{
    private const string ContainerName = "OpenMSG.Parser";

    public AppContainerManager()
    {
        int hr = NativeMethods.CreateAppContainerProfile(
            ContainerName,
            "OpenMSG Parser",
            "Sandbox for the OpenMSG .msg parser",
            IntPtr.Zero,
            0,
            out IntPtr sid);
        if (hr == NativeMethods.E_ALREADY_EXISTS)
        {
            hr = NativeMethods.DeriveAppContainerSidFromAppContainerName(ContainerName, out sid);
        }

        Sid = hr >= 0 ? sid : IntPtr.Zero;
    }

    public IntPtr Sid { get; private set; }

    public bool GrantWriteAccess(string directoryPath)
    {
        // Without a container the parser runs as the user, who can already write there.
        if (Sid == IntPtr.Zero)
        {
            return true;
        }

        try
        {
            var directory = new DirectoryInfo(directoryPath);
            DirectorySecurity security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(Sid),
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            directory.SetAccessControl(security);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (Sid != IntPtr.Zero)
        {
            NativeMethods.FreeSid(Sid);
            Sid = IntPtr.Zero;
        }
    }
}
